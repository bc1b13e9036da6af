// Stand-in for Visio Services' web part control (Microsoft.Office.Visio.Server.WebControls.VisioWebAccess), a part of
// SharePoint Server: it shows a link to the diagram file. Not the real product.
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.Office.Visio.Server.WebControls
{
    public class VisioWebAccess : WebControl
    {
        public string DiagramPath { get; set; }

        public string Qualifier { get; set; }

        public bool ShowOpenInVisio { get; set; }

        public bool ShowPageNavigation { get; set; }

        public bool ShowRefresh { get; set; }

        public bool ShowZoomControl { get; set; }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write(string.Format("<a href=\"{0}\">{1}</a>", HttpUtility.HtmlAttributeEncode(DiagramPath), HttpUtility.HtmlEncode(Qualifier ?? DiagramPath)));
        }
    }
}
