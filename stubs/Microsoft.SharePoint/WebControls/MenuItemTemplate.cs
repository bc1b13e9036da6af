// Stand-in for SharePoint's menu item template (an item of a menu such as the personal actions menu, which a
// CustomAction's ControlClass adds). Not the real product.
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>An item of a menu: a link to ClientOnClickNavigateUrl with its image, text and description.</summary>
    public class MenuItemTemplate : WebControl
    {
        public MenuItemTemplate()
            : base(HtmlTextWriterTag.Div)
        {
        }

        public string Title { get; set; }

        public string Text { get; set; }

        public string Description { get; set; }

        public string ImageUrl { get; set; }

        /// <summary>The item's place in its menu (lower first).</summary>
        public int Sequence { get; set; }

        /// <summary>The URL the item opens.</summary>
        public string ClientOnClickNavigateUrl { get; set; }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            if (string.IsNullOrEmpty(CssClass))
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-menuitem");
            }
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Href, ClientOnClickNavigateUrl ?? "#");
            writer.AddAttribute(HtmlTextWriterAttribute.Title, Title ?? Text ?? string.Empty);
            writer.RenderBeginTag(HtmlTextWriterTag.A);
            if (!string.IsNullOrEmpty(ImageUrl))
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Src, ImageUrl);
                writer.AddAttribute(HtmlTextWriterAttribute.Alt, string.Empty);
                writer.RenderBeginTag(HtmlTextWriterTag.Img);
                writer.RenderEndTag();
            }

            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.Write(HttpUtility.HtmlEncode(Text ?? string.Empty));
            writer.RenderEndTag();
            if (!string.IsNullOrEmpty(Description))
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-menuitemdescription");
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                writer.Write(HttpUtility.HtmlEncode(Description));
                writer.RenderEndTag();
            }

            writer.RenderEndTag();
        }
    }
}
