// Stand-in for DevExpress's internal rendering helpers (DevExpress.Web.ASPxClasses.Internal): not the real product.
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace DevExpress.Web.ASPxClasses.Internal
{
    internal static class RenderUtils
    {
        /// <summary>Puts (or updates) the X-UA-Compatible meta tag first in the page head.</summary>
        public static void SetCompatibilityMeta(Control control, string content)
        {
            Page page = control as Page ?? control.Page;
            if (page == null || page.Header == null)
            {
                return;
            }

            HtmlMeta meta = page.Header.Controls.OfType<HtmlMeta>().FirstOrDefault(m => m.HttpEquiv == "X-UA-Compatible");
            try
            {
                if (meta == null)
                {
                    meta = new HtmlMeta { HttpEquiv = "X-UA-Compatible" };
                    page.Header.Controls.AddAt(0, meta);
                }

                meta.Content = content;
            }
            catch (HttpException)
            {
                // A head with <% %> code blocks takes no new controls: the page then goes without the meta tag.
            }
        }

        public static string RenderToString(Action<HtmlTextWriter> render)
        {
            using (StringWriter text = new StringWriter())
            {
                using (HtmlTextWriter writer = new HtmlTextWriter(text))
                {
                    render(writer);
                }

                return text.ToString();
            }
        }

        /// <summary>A startup script that also reaches the page in an UpdatePanel's partial update.</summary>
        public static void RegisterStartupScript(Control control, string script)
        {
            if (ScriptManager.GetCurrent(control.Page) != null)
            {
                ScriptManager.RegisterStartupScript(control, control.GetType(), control.UniqueID, script, true);
            }
            else
            {
                control.Page.ClientScript.RegisterStartupScript(control.GetType(), control.UniqueID, script, true);
            }
        }

        /// <summary>The JavaScript string literal of a value (single-quoted).</summary>
        public static string Quote(string value)
        {
            return "'" + HttpUtility.JavaScriptStringEncode(value ?? string.Empty) + "'";
        }
    }
}
