// Stand-in for DevExpress's ASPxLoadingPanel v9.2 (DevExpress.Web.ASPxLoadingPanel): not the real product. A hidden div
// with the panel's text; its client object window[ClientInstanceName or ClientID] has Show() and Hide().
using System;
using System.Web.UI;
using DevExpress.Web.ASPxClasses;
using DevExpress.Web.ASPxClasses.Internal;

namespace DevExpress.Web.ASPxLoadingPanel
{
    [ParseChildren(true)]
    [PersistChildren(false)]
    public class ASPxLoadingPanel : ASPxWebControl
    {
        public ASPxLoadingPanel()
            : base(HtmlTextWriterTag.Div)
        {
        }

        /// <summary>The text the panel shows ("Loading&amp;hellip;" by default).</summary>
        public string Text
        {
            get { return (string)ViewState["Text"] ?? "Loading&hellip;"; }
            set { ViewState["Text"] = value; }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            RenderUtils.RegisterStartupScript(this,
                "(function () {\n" +
                "  var id = " + RenderUtils.Quote(ClientID) + ";\n" +
                "  window[" + RenderUtils.Quote(ClientObjectName) + "] = {\n" +
                "    Show: function () { var panel = document.getElementById(id); if (panel) { panel.style.display = ''; } },\n" +
                "    Hide: function () { var panel = document.getElementById(id); if (panel) { panel.style.display = 'none'; } }\n" +
                "  };\n" +
                "})();");
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            if (ID == null)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            }

            base.AddAttributesToRender(writer);
            writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "none");
        }

        /// <summary>The text as markup (the default holds an entity, as DevExpress's does).</summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write(Text);
        }
    }
}
