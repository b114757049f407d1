/*
 * Shows a client's backup PDF in an embedded viewer and records named reviews of it. On first
 * load, the client's stored sharing link is read from the database, the file is downloaded through
 * GraphHelper and the viewer is pointed at it; the link and file name go into ViewState for later
 * postbacks. Saving a name inserts a review row, stamps the PDF with each reviewer's latest date,
 * uploads it and reloads the viewer. Errors are shown in lblErrMsg rather than thrown.
 */
using ValtaTor.App_Code;
using System;
using System.Data;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace ValtaTor
{
    public class frmeSign : System.Web.UI.Page
    {
        protected HtmlForm form1;
        protected SqlDataSource sqlDSPDF;
        protected SqlDataSource sqlDSDocuSign;
        protected System.Web.UI.ScriptManager ScriptManager1;
        protected HiddenField hdnImgData;
        protected HiddenField hdnUserId;
        protected HiddenField hdnFileName;
        protected HiddenField hdnUrl;
        protected HiddenField hdnClientId;
        protected HiddenField address;
        protected Label lblErrMsg;
        protected HtmlIframe pdfviewer;
        protected Panel Panel1;
        protected Button btnSaveeSign;
        protected LinkButton lbtnBNote;
        protected AjaxControlToolkit.ModalPopupExtender mpeBillingNote;
        protected Panel pnlBillingNote;
        protected Label lblHeader;
        protected TextBox txtName;
        protected Button btnSave;
        protected Button btnClose;

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                // Every request needs clientid in the query string; without it, the page shows an
                // error and loads nothing.
                if (Request.QueryString["clientid"] == null)
                {
                    lblErrMsg.Text = "Client ID is missing";
                    return;
                }

                hdnClientId.Value = Request.QueryString["clientid"];

                // Only the first GET loads the document; postbacks rely on the values Bind_PDF
                // stored in ViewState.
                if (!IsPostBack)
                {
                    Bind_PDF();
                }
            }
            catch (Exception ex)
            {
                lblErrMsg.Text = ex.Message;
            }
        }

        /// <summary>
        /// Uses the first BackupInfo row for the client as the sharing link, downloads that file
        /// and sets the viewer source. No rows, or a null from GetFilesAsync, sets an error message
        /// instead.
        /// </summary>
        private async void Bind_PDF()
        {
            try
            {
                sqlDSPDF.SelectParameters.Clear();
                sqlDSPDF.SelectParameters.Add("ClientID", hdnClientId.Value);
                sqlDSPDF.SelectCommand = "SELECT BackupInfo FROM tblTickets_ClientActivity WHERE ClientID = @ClientID";
                sqlDSPDF.SelectCommandType = SqlDataSourceCommandType.Text;
                DataView dv = (DataView)sqlDSPDF.Select(DataSourceSelectArguments.Empty);
                if (dv != null && dv.Count > 0)
                {
                    ViewState["Url"] = hdnUrl.Value = dv.Table.Rows[0][0].ToString();
                    var file = await GraphHelper.GetFilesAsync(hdnUrl.Value);
                    if (file != null)
                    {
                        ViewState["FileName"] = hdnFileName.Value = file.Name;
                        // The viewer's item id comes from the ETag: the part before the first
                        // comma, with quotes and backslashes removed and trimmed. For example,
                        // "{A1B2},4" with its quotes becomes {A1B2}.
                        string graphId = file.ETag.Split(',')[0].Replace('"', ' ').Replace(@"\", "").Trim();
                        pdfviewer.Src = "https://tenant-my.sharepoint.example/personal/helpdesk_tenant_example/_layouts/15/embed.aspx?UniqueId=" + graphId;
                    }
                    else
                    {
                        lblErrMsg.Text = "Backup Document could not be downloaded";
                    }
                }
                else
                {
                    lblErrMsg.Text = "Backup Document is missing";
                }

            }
            catch (Exception ex)
            {
                lblErrMsg.Text = ex.Message;
            }
            finally
            {
                sqlDSPDF.Dispose();
            }
        }

        protected void btnSaveeSign_Click(object sender, EventArgs e)
        {
            // Only opens the name popup; the save happens in btnSave_Click.
            mpeBillingNote.Show();
        }

        protected async void btnSave_Click(object sender, EventArgs e)
        {
            try
            {
                // A blank or whitespace-only name puts a prompt in the popup header and saves
                // nothing.
                if (txtName.Text.Trim() == "")
                {
                    lblHeader.Text = "Please enter your name.";
                    return;
                }

                sqlDSPDF.InsertParameters.Clear();
                sqlDSPDF.InsertParameters.Add("ClientID", hdnClientId.Value);
                sqlDSPDF.InsertParameters.Add("UserName", txtName.Text.Trim());
                sqlDSPDF.InsertParameters.Add("DocumentType", "Backup");
                sqlDSPDF.InsertCommand = "INSERT INTO [dbo].[tblDocuSign] ([ClientID], [UserName], [DocumentType], [eSignedDate]) VALUES(@ClientID, @UserName, @DocumentType, GETDATE())";
                sqlDSPDF.InsertCommandType = SqlDataSourceCommandType.Text;
                sqlDSPDF.Insert();

                sqlDSDocuSign.SelectParameters.Clear();
                sqlDSDocuSign.SelectParameters.Add("ClientID", hdnClientId.Value);
                // Returns one row per user name with that user's latest signing date, so a user
                // who signs twice appears once in the review table.
                sqlDSDocuSign.SelectCommand = "SELECT [UserName], MAX([eSignedDate]) as SignedDate FROM [dbo].[tblDocuSign] WHERE [ClientID] = @ClientID GROUP BY [UserName]";
                sqlDSDocuSign.SelectCommandType = SqlDataSourceCommandType.Text;
                DataView dv = (DataView)sqlDSDocuSign.Select(DataSourceSelectArguments.Empty);

                if (dv != null && dv.Count > 0)
                {
                    // Uses the link and file name kept from the first load; the PDF it reads is
                    // the local copy that GetFilesAsync saved.
                    await GraphHelper.AddCommentsToFileAsync((string)ViewState["Url"], (string)ViewState["FileName"], dv);
                    // Downloads the uploaded file again so the viewer and ViewState show the
                    // stamped version.
                    Bind_PDF();
                }
                else
                {
                    lblErrMsg.Text = "Sign is missing";
                }
            }
            catch (Exception ex)
            {
                lblErrMsg.Text = ex.Message;
            }
            finally
            {
                sqlDSPDF.Dispose();
                sqlDSDocuSign.Dispose();
            }
        }
    }
}
