// Stand-in for SharePoint's tool bar user controls (_controltemplates/ToolBar.ascx and ToolBarButton.ascx).
// Not the real product.
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>A tool bar: its buttons, on the right.</summary>
    public class ToolBar : UserControl
    {
        private readonly PlaceHolder rightButtons = new PlaceHolder();

        public Control RightButtons
        {
            get { return rightButtons; }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Controls.Add(rightButtons);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<div class=\"ms-toolbar\">");
            base.Render(writer);
            writer.Write("</div>");
        }
    }

    /// <summary>A button of a tool bar: a link to its URL, or a postback that raises Click; ToggleOn shows it pressed.</summary>
    public class ToolBarButton : UserControl, IPostBackEventHandler
    {
        public event EventHandler Click;

        public string Text { get; set; }

        public string ImageUrl { get; set; }

        public string ToolTip { get; set; }

        public string NavigateUrl { get; set; }

        public bool ToggleOn
        {
            get { return ViewState["ToggleOn"] != null && (bool)ViewState["ToggleOn"]; }
            set { ViewState["ToggleOn"] = value; }
        }

        public void RaisePostBackEvent(string eventArgument)
        {
            if (Click != null)
            {
                Click(this, EventArgs.Empty);
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            string href = string.IsNullOrEmpty(NavigateUrl) ? Page.ClientScript.GetPostBackClientHyperlink(this, string.Empty) : NavigateUrl;
            writer.Write(string.Format(
                "<a id=\"{0}\" class=\"ms-toolbar{1}\" href=\"{2}\" title=\"{3}\"><img src=\"{4}\" alt=\"\" />{5}</a> ",
                ClientID,
                ToggleOn ? " ms-toolbar-on" : string.Empty,
                HttpUtility.HtmlAttributeEncode(href),
                HttpUtility.HtmlAttributeEncode(ToolTip),
                HttpUtility.HtmlAttributeEncode(ImageUrl),
                HttpUtility.HtmlEncode(Text)));
        }
    }
}
