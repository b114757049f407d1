// Stand-in for System.Web's HtmlIframe, which Mono lacks; Web.config maps <iframe runat="server"> to it.
namespace System.Web.UI.HtmlControls
{
    public class HtmlIframe : HtmlGenericControl
    {
        public HtmlIframe(string tag) : base(tag)
        {
        }

        public string Src
        {
            get { return Attributes["src"]; }
            set { Attributes["src"] = value; }
        }
    }
}
