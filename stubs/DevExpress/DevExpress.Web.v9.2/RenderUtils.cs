// Stand-in for DevExpress's internal rendering helpers v9.2 (DevExpress.Web.ASPxClasses.Internal): not the real product.
using System;
using System.Web;
using System.Web.UI;

namespace DevExpress.Web.ASPxClasses.Internal
{
    internal static class RenderUtils
    {
        /// <summary>A script block that also reaches the page in an UpdatePanel's partial update.</summary>
        public static void RegisterClientScriptBlock(Control control, Type type, string key, string script)
        {
            if (ScriptManager.GetCurrent(control.Page) != null)
            {
                ScriptManager.RegisterClientScriptBlock(control, type, key, script, true);
            }
            else
            {
                control.Page.ClientScript.RegisterClientScriptBlock(type, key, script, true);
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

        /// <summary>A client-side event handler as given in markup ("function(s, e) { ... }"), or null.</summary>
        public static string Handler(string handler)
        {
            return string.IsNullOrWhiteSpace(handler) ? "null" : "(" + handler + ")";
        }
    }
}
