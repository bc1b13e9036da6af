// Stand-in for DevExpress's ASPxHtmlEditor (DevExpress.Web.ASPxHtmlEditor): not the real product. It edits the HTML
// source in a textarea and takes the posted value; its settings, styles and images are kept as set.
using System.Collections.Specialized;
using System.Drawing;
using System.Web.UI;
using System.Web.UI.WebControls;
using DevExpress.Web.ASPxClasses;

namespace DevExpress.Web.ASPxHtmlEditor
{
    public class ASPxHtmlEditor : ASPxWebControl, IPostBackDataHandler
    {
        public ASPxHtmlEditor()
            : base(HtmlTextWriterTag.Div)
        {
            SettingsImageUpload = new HtmlEditorImageUploadSettings();
            SettingsResize = new HtmlEditorResizeSettings();
            StylesEditors = new HtmlEditorEditorsStyles();
            StylesStatusBar = new HtmlEditorStatusBarStyles();
            Images = new ImagesBase();
            ImagesFileManager = new HtmlEditorFileManagerImages();
        }

        public string Html { get; set; }

        public HtmlEditorImageUploadSettings SettingsImageUpload { get; }

        public HtmlEditorResizeSettings SettingsResize { get; }

        public HtmlEditorEditorsStyles StylesEditors { get; }

        public HtmlEditorStatusBarStyles StylesStatusBar { get; }

        public ImagesBase Images { get; }

        public HtmlEditorFileManagerImages ImagesFileManager { get; }

        public HtmlEditorStyles Styles
        {
            get { return (HtmlEditorStyles)StylesBase; }
        }

        bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            Html = postCollection[postDataKey];
            return false;
        }

        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
        }

        protected override StylesBase CreateStyles()
        {
            return new HtmlEditorStyles();
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            writer.AddAttribute(HtmlTextWriterAttribute.Rows, "12");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "100%");
            if (!Height.IsEmpty)
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.Height, "100%");
            }

            writer.AddStyleAttribute("resize", SettingsResize.AllowResize ? "both" : "none");
            if (Styles.ViewArea.Border.BorderColor != Color.Empty)
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderColor, ColorTranslator.ToHtml(Styles.ViewArea.Border.BorderColor));
            }

            writer.RenderBeginTag(HtmlTextWriterTag.Textarea);
            writer.WriteEncodedText(Html ?? string.Empty);
            writer.RenderEndTag();
        }
    }

    public class HtmlEditorImageUploadSettings
    {
        public string UploadImageFolder { get; set; }
    }

    public class HtmlEditorResizeSettings
    {
        public bool AllowResize { get; set; }

        public int MinWidth { get; set; }

        public int MinHeight { get; set; }

        public int MaxHeight { get; set; }
    }

    public class HtmlEditorEditorsStyles
    {
        public Unit ButtonEditCellSpacing { get; set; }
    }

    public class HtmlEditorStatusBarStyles
    {
        public HtmlEditorStatusBarStyles()
        {
            StatusBar = new HtmlEditorStatusBarStyle();
        }

        public HtmlEditorStatusBarStyle StatusBar { get; }
    }

    public class HtmlEditorStatusBarStyle
    {
        public HtmlEditorStatusBarStyle()
        {
            Paddings = new Paddings();
        }

        public Unit TabSpacing { get; set; }

        public Paddings Paddings { get; }
    }

    public class HtmlEditorFileManagerImages : ImagesBase
    {
        public HtmlEditorFileManagerImages()
        {
            FolderContainerNodeLoadingPanel = new ImageProperties();
        }

        public ImageProperties FolderContainerNodeLoadingPanel { get; }
    }

    public class HtmlEditorStyles : StylesBase
    {
        public HtmlEditorStyles()
        {
            ViewArea = new HtmlEditorViewAreaStyle();
        }

        public HtmlEditorViewAreaStyle ViewArea { get; }
    }

    public class HtmlEditorViewAreaStyle
    {
        public HtmlEditorViewAreaStyle()
        {
            Border = new Border();
        }

        public Border Border { get; }
    }
}
