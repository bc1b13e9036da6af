// Stand-in for SharePoint's web part zone: a plain container the page's web part manager places web parts in.
// Not the real product.
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPartZone : WebControl
    {
        /// <summary>The zone shows its web parts only, without a tag of its own.</summary>
        protected override void Render(HtmlTextWriter writer)
        {
            RenderContents(writer);
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>Stand-in for SharePoint's web part base: an ASP.NET web part that knows its zone, with its tool parts.</summary>
    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        public string ZoneID { get; set; }

        /// <summary>The zone the web part is in, or null (Mono's web part has no zone of its own).</summary>
        public new WebPartZone Zone
        {
            get
            {
                Control parent = Parent;
                while (parent != null && !(parent is WebPartZone))
                {
                    parent = parent.Parent;
                }

                return (WebPartZone)parent;
            }
        }

        /// <summary>SharePoint's web part gives its height as text ("300px"; empty when not set).</summary>
        public new string Height
        {
            get { return base.Height.IsEmpty ? string.Empty : base.Height.ToString(); }
            set { base.Height = string.IsNullOrEmpty(value) ? System.Web.UI.WebControls.Unit.Empty : new System.Web.UI.WebControls.Unit(value); }
        }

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
