// Stand-in for DevExpress's ASPx panels (DevExpress.Web.ASPxPanel, .ASPxRoundPanel, .ASPxCallbackPanel): not the real
// product. Panels are divs around their controls; a round panel adds a header; a callback panel answers the client's
// PerformCallback(parameter) (an ASP.NET client callback) by raising Callback and sending back its rendered content.
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using DevExpress.Web.ASPxClasses;
using DevExpress.Web.ASPxClasses.Internal;

namespace DevExpress.Web.ASPxPanel
{
    public class ASPxPanel : ASPxWebControl
    {
        public ASPxPanel()
            : base(HtmlTextWriterTag.Div)
        {
        }
    }
}

namespace DevExpress.Web.ASPxRoundPanel
{
    public class ASPxRoundPanel : DevExpress.Web.ASPxPanel.ASPxPanel
    {
        public ASPxRoundPanel()
        {
            HeaderImage = new ImageProperties();
            HeaderStyle = new TableItemStyle();
            ShowDefaultImages = true;
        }

        public string HeaderText { get; set; }

        public ImageProperties HeaderImage { get; }

        public TableItemStyle HeaderStyle { get; }

        public bool ShowDefaultImages { get; set; }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            HeaderStyle.AddAttributesToRender(writer);
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            if (!string.IsNullOrEmpty(HeaderImage.Url))
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Src, ResolveUrl(HeaderImage.Url));
                writer.AddAttribute(HtmlTextWriterAttribute.Alt, string.Empty);
                writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
                writer.RenderBeginTag(HtmlTextWriterTag.Img);
                writer.RenderEndTag();
                writer.Write("&nbsp;");
            }

            writer.WriteEncodedText(HeaderText ?? string.Empty);
            writer.RenderEndTag();

            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            base.RenderContents(writer);
            writer.RenderEndTag();
        }
    }
}

namespace DevExpress.Web.ASPxCallbackPanel
{
    public class ASPxCallbackPanel : DevExpress.Web.ASPxPanel.ASPxPanel, ICallbackEventHandler
    {
        private string callbackResult;

        public event CallbackEventHandlerBase Callback;

        public string LoadingPanelText { get; set; }

        void ICallbackEventHandler.RaiseCallbackEvent(string eventArgument)
        {
            if (Callback != null)
            {
                Callback(this, new CallbackEventArgsBase(eventArgument));
            }

            callbackResult = RenderUtils.RenderToString(RenderContents);
        }

        string ICallbackEventHandler.GetCallbackResult()
        {
            return callbackResult;
        }

        /// <summary>Declares the client object window[ClientInstanceName] with PerformCallback(parameter).</summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            string update = "function(html) { document.getElementById(" + RenderUtils.Quote(ClientID) + ").innerHTML = html; }";
            string callback = Page.ClientScript.GetCallbackEventReference(this, "parameter", update, "null");
            Page.ClientScript.RegisterStartupScript(GetType(), ClientID,
                "window[" + RenderUtils.Quote(ClientInstanceName ?? ClientID) + "] = { PerformCallback: function(parameter) { " + callback + "; } };", true);
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            if (ID == null)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            }

            base.AddAttributesToRender(writer);
        }
    }
}
