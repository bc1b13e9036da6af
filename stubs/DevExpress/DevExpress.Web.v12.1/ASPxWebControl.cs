// Stand-in for DevExpress's ASPx control base and its shared classes (DevExpress.Web.ASPxClasses): not the real product.
// Every ASPx control is a plain WebControl that renders ordinary HTML; theme paths are kept as given (no theme files
// ship with the parts), and SetIECompatibilityMode writes the X-UA-Compatible meta tag into the page head.
using System;
using System.Drawing;
using System.Web.UI;
using System.Web.UI.WebControls;
using DevExpress.Web.ASPxClasses.Internal;

namespace DevExpress.Web.ASPxClasses
{
    public abstract class ASPxWebControl : WebControl
    {
        private Border border;
        private StylesBase styles;

        protected ASPxWebControl(HtmlTextWriterTag tag)
            : base(tag)
        {
        }

        public string ClientInstanceName { get; set; }

        public string CssFilePath
        {
            get { return StylesBase.CssFilePath; }
            set { StylesBase.CssFilePath = value; }
        }

        public string CssPostfix
        {
            get { return StylesBase.CssPostfix; }
            set { StylesBase.CssPostfix = value; }
        }

        public Border Border
        {
            get { return border ?? (border = new Border()); }
        }

        internal StylesBase StylesBase
        {
            get { return styles ?? (styles = CreateStyles()); }
        }

        public static void SetIECompatibilityMode(int ieVersion, Control control)
        {
            RenderUtils.SetCompatibilityMeta(control, "IE=" + ieVersion);
        }

        public static void SetIECompatibilityMode(ASPxIECompatibilityMode mode, Control control)
        {
            RenderUtils.SetCompatibilityMeta(control, "IE=edge");
        }

        protected virtual StylesBase CreateStyles()
        {
            return new StylesBase();
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            if (border != null)
            {
                border.AddAttributesToRender(writer);
            }
        }
    }

    public enum ASPxIECompatibilityMode
    {
        Edge
    }

    /// <summary>How a control writes its HTML; every mode writes the same HTML here.</summary>
    public enum ControlRenderMode
    {
        Classic,
        Lightweight,
        PlainText
    }

    public class Border
    {
        public Unit BorderWidth { get; set; }

        public Color BorderColor { get; set; }

        public BorderStyle BorderStyle { get; set; }

        internal void AddAttributesToRender(HtmlTextWriter writer)
        {
            if (!BorderWidth.IsEmpty)
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, BorderWidth.ToString());
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, BorderStyle == BorderStyle.NotSet ? "solid" : BorderStyle.ToString().ToLowerInvariant());
            }

            if (!BorderColor.IsEmpty)
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderColor, ColorTranslator.ToHtml(BorderColor));
            }
        }
    }

    public class Paddings
    {
        public Unit Padding { get; set; }
    }

    /// <summary>A control's styles: the theme's stylesheet path and class postfix.</summary>
    public class StylesBase
    {
        public string CssFilePath { get; set; }

        public string CssPostfix { get; set; }
    }

    public class ImageProperties
    {
        public string Url { get; set; }
    }

    public class ImagesBase
    {
        public ImagesBase()
        {
            LoadingPanel = new ImageProperties();
        }

        public string SpriteCssFilePath { get; set; }

        public ImageProperties LoadingPanel { get; }
    }

    public class CallbackEventArgsBase : EventArgs
    {
        public CallbackEventArgsBase(string parameter)
        {
            Parameter = parameter;
        }

        public string Parameter { get; }
    }

    public delegate void CallbackEventHandlerBase(object sender, CallbackEventArgsBase e);
}
