// Stand-in for the AjaxControlToolkit's ModalPopupExtender (AjaxControlToolkit.ModalPopupExtender): not the real
// product. The popup control (PopupControlID) is shown centred over a background (BackgroundCssClass) or hidden; a
// click on the target shows it, on the OK or Cancel control hides it, in the browser; Show() and Hide() set it for the
// response. Whether it is shown is kept across postbacks.
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace AjaxControlToolkit
{
    public class ModalPopupExtender : ExtenderControlBase
    {
        public string PopupControlID { get; set; }

        public string OkControlID { get; set; }

        public string CancelControlID { get; set; }

        public string BackgroundCssClass { get; set; }

        private bool Shown
        {
            get { return ClientState == "true"; }
        }

        public void Show()
        {
            ClientState = "true";
        }

        public void Hide()
        {
            ClientState = "false";
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            Control popup = FindTarget(PopupControlID);
            CssStyleCollection style = popup is WebControl ? ((WebControl)popup).Style : popup is HtmlControl ? ((HtmlControl)popup).Style : null;
            if (style != null)
            {
                style["display"] = Shown ? "block" : "none";
                style["position"] = "fixed";
                style["left"] = "50%";
                style["top"] = "50%";
                style["transform"] = "translate(-50%, -50%)";
                style["z-index"] = "10001";
            }

            string show = "function(v) { var h = document.getElementById(" + Quote(ClientID) + "), p = document.getElementById(" + Quote(ClientIDOf(PopupControlID))
                + "), b = document.getElementById(" + Quote(ClientID + "_bg") + "); h.value = v ? 'true' : 'false';"
                + " if (p) { p.style.display = v ? 'block' : 'none'; } b.style.display = v ? 'block' : 'none'; }";
            RegisterScript(ClientID, "(function() { var set = " + show + "; function on(id, v) { var e = id ? document.getElementById(id) : null;"
                + " if (e) { e.onclick = function() { set(v); return false; }; } }"
                + " on(" + Quote(ClientIDOf(TargetControlID)) + ", true); on(" + Quote(ClientIDOf(OkControlID)) + ", false); on(" + Quote(ClientIDOf(CancelControlID)) + ", false); })();");
        }

        /// <summary>The state input and the background that covers the page while the popup is shown.</summary>
        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);
            writer.Write("<div id=\"" + ClientID + "_bg\" class=\"" + HttpUtility.HtmlAttributeEncode(BackgroundCssClass ?? string.Empty) + "\" style=\"position:fixed;left:0;top:0;width:100%;height:100%;z-index:10000;display:"
                + (Shown ? "block" : "none") + "\"></div>");
        }
    }
}
