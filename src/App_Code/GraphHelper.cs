/*
 * Downloads a PDF shared by link through Microsoft Graph into the site's DocuSign folder, rebuilds
 * it in the DocuSigned folder with a review page listing reviewers and dates, and uploads the
 * result over the same shared item. GetFilesAsync has to run first, because AddCommentsToFileAsync
 * reads the local copy it saved under the item's name. Both Graph methods encode the link the same
 * way, build a new app-only client on each call and return null on any failure. MapPathInFolder
 * builds every local path.
 */
using Azure.Identity;
using Microsoft.Graph;
using System;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace ValtaTor.App_Code
{
    public class GraphHelper
    {
        /// <summary>
        /// Resolves fileName inside the mapped folder and refuses anything that leaves it. The base
        /// path ends in exactly one separator, so the prefix check cannot match a sibling folder
        /// such as DocuSignX. A name like ../web.config resolves outside the folder and throws, and
        /// a null or empty name resolves to the folder itself, which the length check rejects.
        /// </summary>
        private static string MapPathInFolder(string folder, string fileName)
        {
            string baseDir = Path.GetFullPath(HttpContext.Current.Server.MapPath(folder)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(baseDir, fileName ?? string.Empty));
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) || fullPath.Length == baseDir.Length)
            {
                throw new ArgumentException("Invalid file name.");
            }
            return fullPath;
        }
        /// <summary>
        /// Fetches the item's metadata, then its raw bytes through a separate request, saves the
        /// bytes under the item's name and returns the metadata. Any exception, including a
        /// rejected name or a failed status, gives null instead of a throw.
        /// </summary>
        public static async Task<DriveItem> GetFilesAsync(string sharingUrl)
        {
            try
            {
                // Encode sharing url
                var base64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sharingUrl));
                // Graph addresses a sharing link as "u!" plus its unpadded base64url form: padding
                // is dropped and / and + become _ and -, so the token fits in a URL path.
                var encodedUrl = "u!" + base64.TrimEnd('=').Replace('/', '_').Replace('+', '-');

                // The client credentials flow requires that you request the
                // /.default scope, and pre-configure your permissions on the
                // app registration in Azure. An administrator must grant consent
                // to those permissions beforehand.
                var scopes = new[] { "https://graph.microsoft.com/.default" };

                //// Multi-tenant apps can use "common",
                //// single-tenant apps must use the tenant ID from the Azure portal
                var tenantId = "YOUR_TENANT_ID";

                //// Values from app registration
                var clientId = "YOUR_CLIENT_ID";
                var clientSecret = "YOUR_CLIENT_SECRET";

                //// For client credentials flows, must use a credential that
                //// implements TokenCredential, such as ClientSecretCredential
                var clientSecretCredential = new ClientSecretCredential(tenantId, clientId, clientSecret);
                var graphClient = new GraphServiceClient(clientSecretCredential, scopes);

                DriveItem driveItem = await graphClient.Shares[encodedUrl].DriveItem.Request().GetAsync();
                // The content endpoint is called by hand so the body can be read as bytes; the
                // request has no token until AuthenticateRequestAsync adds one.
                var request = new HttpRequestMessage(HttpMethod.Get, graphClient.BaseUrl + "/shares/" + encodedUrl + "/driveitem/content");
                await graphClient.AuthenticationProvider.AuthenticateRequestAsync(request);
                var response = await graphClient.HttpProvider.SendAsync(request);
                // Throws on a failed status so an error body is never saved as the PDF; the catch
                // then returns null.
                response.EnsureSuccessStatusCode();
                System.IO.File.WriteAllBytes(MapPathInFolder("DocuSign/", driveItem.Name), await response.Content.ReadAsByteArrayAsync());

                return driveItem;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Replaces the content of the shared item with the local file at filepath and returns the
        /// updated item. A missing file or a rejected upload returns null. The stream stays open
        /// until the upload completes.
        /// </summary>
        public static async Task<DriveItem> PutFilesAsync(string sharingUrl, string filepath)
        {
            try
            {
                // Encode sharing url
                DriveItem driveItem = null;
                var base64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sharingUrl));
                var encodedUrl = "u!" + base64.TrimEnd('=').Replace('/', '_').Replace('+', '-');

                // The client credentials flow requires that you request the
                // /.default scope, and pre-configure your permissions on the
                // app registration in Azure. An administrator must grant consent
                // to those permissions beforehand.
                var scopes = new[] { "https://graph.microsoft.com/.default" };

                //// Multi-tenant apps can use "common",
                //// single-tenant apps must use the tenant ID from the Azure portal
                var tenantId = "YOUR_TENANT_ID";

                //// Values from app registration
                var clientId = "YOUR_CLIENT_ID";
                var clientSecret = "YOUR_CLIENT_SECRET";

                //// For client credentials flows, must use a credential that
                //// implements TokenCredential, such as ClientSecretCredential
                var clientSecretCredential = new ClientSecretCredential(tenantId, clientId, clientSecret);
                var graphClient = new GraphServiceClient(clientSecretCredential, scopes);

                using (FileStream fs = System.IO.File.Open(filepath, System.IO.FileMode.Open))
                {
                    driveItem = await graphClient.Shares[encodedUrl]
                    .DriveItem
                    .Content
                    .Request()
                    .PutAsync<DriveItem>(fs);
                }

                return driveItem;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes a new PDF to the DocuSigned folder from the copy in DocuSign, adds a review page
        /// with a two-column table built from dv, uploads the result over the shared item and
        /// returns an empty string. Running it again replaces the earlier review page, because
        /// source pages that contain its title are not copied.
        /// </summary>
        public static async Task<string> AddCommentsToFileAsync(string sharingUrl, string fileName, DataView dv)
        {
            string DocuSignedFile = MapPathInFolder("~/DocuSigned/", fileName);

            Document document = new Document();
            PdfReader reader = null;

            try
            {
                FileStream output = new FileStream(DocuSignedFile, FileMode.Create);
                PdfWriter writer = PdfWriter.GetInstance(document, output);
                document.Open();
                PdfContentByte cb = writer.DirectContent;
                string aPdfFile = MapPathInFolder("~/DocuSign/", fileName);
                reader = new PdfReader(aPdfFile);

                for (int i = 1; i < reader.NumberOfPages + 1; i++)
                {
                    document.SetPageSize(reader.GetPageSizeWithRotation(i));
                    document.NewPage();

                    if (i == 1)
                    {
                        Chunk c = new Chunk(" ");
                        c.SetLocalDestination(aPdfFile);
                        document.Add(c);
                    }

                    PdfImportedPage page = writer.GetImportedPage(reader, i);
                    int rotation = reader.GetPageRotation(i);
                    iTextSharp.text.pdf.parser.ITextExtractionStrategy Strategy = new iTextSharp.text.pdf.parser.SimpleTextExtractionStrategy();
                    string text = iTextSharp.text.pdf.parser.PdfTextExtractor.GetTextFromPage(reader, i, Strategy);
                    // This text test drops the review page from an earlier run, so the page added
                    // below is the only one; a source page that happens to contain that title is
                    // dropped too.
                    if (!text.Contains("Backup Document Review"))
                    {
                        // For a quarter-turned page, the matrix (0, -1, 1, 0) turns the imported
                        // content and the y offset of the rotated height moves it back into the
                        // page box. Other pages are drawn unchanged at the origin.
                        if (rotation == 90 || rotation == 270)
                        {
                            cb.AddTemplate(page, 0, -1.0F, 1.0F, 0, 0, reader.GetPageSizeWithRotation(i).Height);
                        }
                        else
                        {
                            cb.AddTemplate(page, 1.0F, 0, 0, 1.0F, 0, 0);
                        }
                    }
                }

                document.NewPage();
                Paragraph phrase = new Paragraph();
                Font titleFont = new Font(Font.FontFamily.HELVETICA, 15, Font.BOLD, BaseColor.BLACK);
                Chunk titleChunk = new Chunk("Backup Document Review", titleFont);
                phrase.Alignment = Element.ALIGN_CENTER;
                phrase.Add(titleChunk);
                document.Add(phrase);

                phrase = new Paragraph();
                Font DescriptionFont = new Font(Font.FontFamily.HELVETICA, 12, Font.NORMAL, BaseColor.BLACK);
                Chunk blankChunk = new Chunk(" ", DescriptionFont);
                phrase.Add(blankChunk);
                document.Add(phrase);

                // The same paragraph is added again, now holding two blank chunks, which adds more
                // space above the table.
                phrase.Add(blankChunk);
                document.Add(phrase);

                var table = new PdfPTable(2);
                table.AddCell("REVIEWED BY");
                table.AddCell("DATE");
                // Each row gives its first two columns from the underlying table; with the page's
                // query, these are the user name and the latest signing date.
                for (int i = 0; i < dv.Count; i++)
                {
                    for (int j = 0; j < 2; j++)
                    {
                        PdfPCell cell = new PdfPCell(new Phrase(dv.Table.Rows[i][j].ToString()));
                        cell.VerticalAlignment = Element.ALIGN_TOP;
                        table.AddCell(cell);
                    }
                }

                document.Add(table);
                // The document must close before the output stream so iText writes the final
                // structure, and both must close before the upload opens the file.
                document.Close();
                output.Close();

                var file = await PutFilesAsync(sharingUrl, DocuSignedFile);
                if (file == null)
                {
                    // PutFilesAsync reports failure only as null, so it becomes an exception here
                    // and the caller shows its message.
                    throw new Exception("Signed document could not be uploaded");
                }
                return "";
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                document.Close();
                reader?.Close();
            }
        }
    }
}
