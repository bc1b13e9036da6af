// Stand-in for SharePoint's tool parts (the sections of a web part's tool pane) and the content editor and image
// web parts. Not the real product.
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml;

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>A section of a web part's tool pane: it shows the selected web part's settings and applies them.</summary>
    public abstract class ToolPart : Panel
    {
        public string Title { get; set; }

        /// <summary>The tool pane the part is shown in.</summary>
        public ToolPane ParentToolPane { get; internal set; }

        /// <summary>The tool pane creates its parts' controls at once, so that they take the posted values.</summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            EnsureChildControls();
        }

        /// <summary>Writes the part's values to the selected web part.</summary>
        public virtual void ApplyChanges()
        {
        }

        /// <summary>Reads the part's values from the selected web part.</summary>
        public virtual void SyncChanges()
        {
        }

        public virtual void CancelChanges()
        {
        }
    }

    public class ToolPane : Panel
    {
        internal ToolPane(System.Web.UI.WebControls.WebParts.WebPart selectedWebPart)
        {
            SelectedWebPart = selectedWebPart;
            Cancel = new Button { ID = "MSOTlPn_Cancel", Text = "Cancel" };
        }

        /// <summary>The pane's Cancel button: the parts' changes are dropped and the pane closes.</summary>
        public Button Cancel { get; private set; }

        /// <summary>The web part whose settings the pane shows.</summary>
        public System.Web.UI.WebControls.WebParts.WebPart SelectedWebPart { get; private set; }
    }

    /// <summary>The standard settings of every web part (its title).</summary>
    public sealed class WebPartToolPart : ToolPart
    {
        private TextBox title;

        public WebPartToolPart()
        {
            Title = "Appearance";
        }

        protected override void CreateChildControls()
        {
            title = new TextBox { ID = "Title" };
            Controls.Add(new LiteralControl("Title "));
            Controls.Add(title);
        }

        public override void SyncChanges()
        {
            EnsureChildControls();
            title.Text = ParentToolPane.SelectedWebPart.Title;
        }

        public override void ApplyChanges()
        {
            EnsureChildControls();
            ParentToolPane.SelectedWebPart.Title = title.Text;
        }
    }

    /// <summary>The web part's own settings: its properties marked WebBrowsable.</summary>
    public sealed class CustomPropertyToolPart : ToolPart
    {
        public CustomPropertyToolPart()
        {
            Title = "Miscellaneous";
        }
    }

    /// <summary>A web part that shows the HTML of its content.</summary>
    public class ContentEditorWebPart : WebPart
    {
        /// <summary>The HTML, as the element's text.</summary>
        public XmlElement Content { get; set; }

        /// <summary>The content as it is kept with the page.</summary>
        [Personalizable]
        public string ContentText
        {
            get { return Content == null ? null : Content.InnerText; }
            set { Content = new XmlDocument().CreateElement("Content"); Content.InnerText = value; }
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write(ContentText);
        }
    }

    /// <summary>A web part that shows an image.</summary>
    public class ImageWebPart : WebPart
    {
        [Personalizable]
        public string ImageLink { get; set; }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write(string.Format("<img src=\"{0}\" alt=\"\" />", HttpUtility.HtmlAttributeEncode(ImageLink)));
        }
    }
}
