// Stand-in for AjaxControlToolkit's ModalPopupExtender: its panel shows only in a request that called Show().
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace AjaxControlToolkit
{
    public class ModalPopupExtender : Control
    {
        private bool shown;

        public string TargetControlID { get; set; }

        public string PopupControlID { get; set; }

        public void Show()
        {
            shown = true;
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            ((WebControl)NamingContainer.FindControl(PopupControlID)).Style["display"] = shown ? "block" : "none";
        }
    }
}
