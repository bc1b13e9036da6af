// Stand-in for SharePoint's web part zone: a plain container the page's web part manager places web parts in.
// Not the real product.
using System.Web.UI;

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPartZone : Control
    {
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>Stand-in for SharePoint's web part base: an ASP.NET web part that knows its zone, with its tool parts.</summary>
    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        public string ZoneID { get; set; }

        /// <summary>A web part takes the page's direction (Mono's web part does not implement it).</summary>
        public override System.Web.UI.WebControls.ContentDirection Direction
        {
            get { return System.Web.UI.WebControls.ContentDirection.NotSet; }
            set { }
        }

        /// <summary>The tool parts of the web part's tool pane: SharePoint's standard ones.</summary>
        public virtual ToolPart[] GetToolParts()
        {
            return new ToolPart[] { new WebPartToolPart(), new CustomPropertyToolPart() };
        }
    }
}
