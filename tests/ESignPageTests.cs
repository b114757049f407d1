// Drives the site that ./run.sh test serves, as a browser does.
using MySqlConnector;
using System.Net;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

/// <summary>
/// Each test drives the served site over HTTP and reads and writes its files under Site and its
/// MySQL tables directly; the seeded client IDs differ between tests, so one test's rows and drive
/// files are not reseeded by another.
/// </summary>
public class ESignPageTests
{
    private const string PageUrl = "http://127.0.0.1:8080/frmeSign.aspx";
    /// <summary>
    /// Captures the display value in the billing-note panel's style: block while the dialog shows,
    /// none while it is hidden.
    /// </summary>
    private const string Dialog = "id=\"pnlBillingNote\"[^>]*display:(\\w+)";
    /// <summary>
    /// Captures the braced GUID of the viewer link, which the tests compare across clients.
    /// </summary>
    private const string Viewer = "embed\\.aspx\\?UniqueId=(\\{[0-9A-F-]{36}\\})\"";
    /// <summary>
    /// Root folder of the served site; if SITE is unset this is null, and Path.Combine throws
    /// ArgumentNullException in every test that touches files.
    /// </summary>
    private static readonly string Site = Environment.GetEnvironmentVariable("SITE");
    private static readonly HttpClient Http = new HttpClient();

    [Fact]
    public void ShowsWhyThereIsNoDocument()
    {
        Assert.Contains(">Client ID is missing<", Http.GetStringAsync(PageUrl).Result);
        Assert.Contains(">Backup Document is missing<", Open(9001));
    }

    [Fact]
    public void ESignOpensTheNameDialogAndCloseHidesIt()
    {
        string page = PostBack(9001, Open(9001), "btnSaveeSign");
        Assert.Equal("block", Find(page, Dialog));
        Assert.Equal("none", Find(PostBack(9001, page, "btnClose"), Dialog));
    }

    [Fact]
    public void OpensEachClientsOwnDocument()
    {
        var guids = new List<string>();
        foreach (int clientId in new[] { 7001, 7002, 7001 })
        {
            // Seed rewrites the client's rows and drive file before every open, the second visit
            // of 7001 included.
            string link = Seed(clientId), page = Open(clientId);
            Assert.Contains("<span id=\"lblErrMsg\"></span>", page);
            Assert.Equal(link, Find(page, "id=\"hdnUrl\" [^>]*value=\"([^\"]*)"));
            Assert.Equal("backup-" + clientId + ".pdf", Find(page, "id=\"hdnFileName\" [^>]*value=\"([^\"]*)"));
            // The page must leave a byte-for-byte copy of the drive file in the site's DocuSign
            // folder.
            Assert.Equal(File.ReadAllBytes(Drive(clientId)), File.ReadAllBytes(Path.Combine(Site, "DocuSign/backup-" + clientId + ".pdf")));
            guids.Add(Find(page, Viewer));
        }
        // Opening 7001 twice must give the same viewer GUID, and 7002 must give a different one.
        Assert.Equal(guids[0], guids[2]);
        Assert.NotEqual(guids[0], guids[1]);

        // The link row exists but its file is gone, so no viewer link may be rendered.
        Seed(7003);
        File.Delete(Drive(7003));
        Assert.DoesNotContain("embed.aspx", Open(7003));
    }

    [Fact]
    public void SignsTheDocumentWithOneReviewPageOfEverySigner()
    {
        Seed(7010);
        // A name of one space must be refused like an empty one, and no row may be stored.
        string page = PostBack(7010, PostBack(7010, Open(7010), "btnSaveeSign"), "btnSave", " ");
        Assert.Contains(">Please enter your name.<", page);
        Assert.Equal("0", Query("SELECT COUNT(*) FROM tblDocuSign WHERE ClientID = @ClientID", 7010));

        Page[] pages = Sign(7010, "Ann Example");
        // TIMESTAMPDIFF in minutes is 0 only when eSignedDate lies less than a minute before
        // NOW().
        Assert.Equal("Ann Example/Backup/0", Query("SELECT CONCAT(UserName, '/', DocumentType, '/', TIMESTAMPDIFF(MINUTE, eSignedDate, NOW())) FROM tblDocuSign WHERE ClientID = @ClientID", 7010));
        Assert.Equal(File.ReadAllBytes(Drive(7010)), File.ReadAllBytes(Path.Combine(Site, "DocuSigned/backup-7010.pdf")));
        // The review page comes third, after the two seeded pages; in PdfPig's extracted text the
        // date follows the name with no separator.
        Assert.Matches("Backup Document Review.*REVIEWED BY.*DATE.*Ann Example\\d+/\\d+/\\d{4}", pages[2].Text);
        // 842 points is the width of a landscape A4 page, so signing must keep the seeded page 2
        // turned.
        Assert.Equal(842, pages[1].Width);

        // A second signer must not add another review page: index 1 still holds the original page
        // 2, and the single review page lists both names.
        pages = Sign(7010, "Bob Example");
        Assert.Contains("Original page 2", pages[1].Text);
        Assert.Single(pages, p => p.Text.Contains("Backup Document Review"));
        Assert.Matches("Ann Example.*Bob Example|Bob Example.*Ann Example", pages[2].Text);

        // The dialog is opened before the drive file is deleted, so the save, not the open, meets
        // the missing file.
        page = PostBack(7010, Open(7010), "btnSaveeSign");
        File.Delete(Drive(7010));
        Assert.Contains(">Signed document could not be uploaded<", PostBack(7010, page, "btnSave", "Cy Example"));
    }

    /// <summary>
    /// Runs the whole signing flow for one name, asserts that the error label is empty and returns
    /// the pages of the drive file as uploaded.
    /// </summary>
    private static Page[] Sign(int clientId, string name)
    {
        Assert.Contains("<span id=\"lblErrMsg\"></span>", PostBack(clientId, PostBack(clientId, Open(clientId), "btnSaveeSign"), "btnSave", name));
        return PdfDocument.Open(File.ReadAllBytes(Drive(clientId))).GetPages().ToArray();
    }

    private static string Drive(int clientId)
    {
        return Path.Combine(Site, "App_Data/Drive/backup-" + clientId + ".pdf");
    }

    // A client whose sharing link names a new backup-N.pdf in the drive, page 2 landscape.
    private static string Seed(int clientId)
    {
        // Only the last segment of the link, backup-N.pdf, picks the drive file.
        string link = "https://tenant-my.sharepoint.example/personal/helpdesk/Documents/backup-" + clientId + ".pdf";
        // Deleting first lets a reseeded client start over, with no earlier signatures in
        // tblDocuSign.
        Query("DELETE FROM tblTickets_ClientActivity WHERE ClientID = @ClientID; DELETE FROM tblDocuSign WHERE ClientID = @ClientID; "
            + "INSERT INTO tblTickets_ClientActivity (ClientID, BackupInfo) VALUES (@ClientID, @Link)", clientId, link);
        var builder = new PdfDocumentBuilder();
        builder.AddPage(PageSize.A4);
        // The false argument makes page 2 landscape, which the width check after signing relies
        // on.
        builder.AddPage(PageSize.A4, false).AddText("Original page 2", 12, new PdfPoint(50, 500), builder.AddStandard14Font(Standard14Font.Helvetica));
        File.WriteAllBytes(Drive(clientId), builder.Build());
        return link;
    }

    private static string Query(string sql, int clientId, string link = null)
    {
        using (var connection = new MySqlConnection("Server=127.0.0.1;Port=3307;Database=dbo;User ID=esign;Password=esign"))
        using (var command = new MySqlCommand(sql, connection))
        {
            connection.Open();
            command.Parameters.AddWithValue("@ClientID", clientId);
            command.Parameters.AddWithValue("@Link", link);
            return Convert.ToString(command.ExecuteScalar());
        }
    }

    private static string Open(int clientId)
    {
        return Http.GetStringAsync(PageUrl + "?clientid=" + clientId).Result;
    }

    // Posts the form back as a browser does: its hidden fields, the button pressed, the name typed.
    private static string PostBack(int clientId, string page, string button, string name = null)
    {
        // The button's name and value post as a clicked submit button would; txtName is always
        // sent, empty when no name is given.
        var form = new Dictionary<string, string> { { button, button }, { "txtName", name ?? "" } };
        foreach (Match input in Regex.Matches(page, "<input type=\"hidden\"[^>]*>"))
        {
            // Hidden fields such as hdnUrl and hdnFileName go back with HTML-decoded values, which
            // FormUrlEncodedContent encodes again.
            form[Find(input.Value, " name=\"([^\"]*)")] = Find(input.Value, " value=\"([^\"]*)");
        }
        // A non-success status throws HttpRequestException instead of returning the error page.
        return Http.PostAsync(PageUrl + "?clientid=" + clientId, new FormUrlEncodedContent(form)).Result.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
    }

    private static string Find(string text, string pattern)
    {
        // With no match, Groups[1] is empty, so the result is an empty string rather than an
        // exception.
        return WebUtility.HtmlDecode(Regex.Match(text, pattern).Groups[1].Value);
    }
}
