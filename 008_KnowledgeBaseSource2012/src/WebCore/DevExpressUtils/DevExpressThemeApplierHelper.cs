/*
 * Sets a DevExpress control's CSS postfix and stylesheet path for a theme, then looks up a
 * matching theme class by reflection and runs it on the control.
 */
using System;
using System.Reflection;
using System.Web.UI;
using DevExpress.Web.ASPxClasses;

namespace HarePoint.KnowledgeBase.DevExpressUtils
{
    public static class DevExpressThemeApplierHelper
    {
        public static void ApplyThemeToControl(this ASPxWebControl aspxWebControl, string themeName)
        {
            aspxWebControl.CssPostfix = themeName;
            // The escaped {{0}} stays in the path as a literal {0}. For example, "Office2010Blue"
            // gives ".../App_Themes/Office2010Blue/{0}/styles.css".
            aspxWebControl.CssFilePath = string.Format("~/_layouts" + Globals.NewHivePrefix + @"/FenmeBex/KnowledgeBase/App_Themes/{0}/{{0}}/styles.css", themeName);
            ApplyTheme(aspxWebControl, themeName);
        }
        private static void ApplyTheme(ASPxWebControl aspxWebControl, string themeName)
        {
            // The class name comes from the control's runtime type. For example, ASPxSplitter maps
            // to "HarePoint.KnowledgeBase.WebControls.Themes.ASPxSplitterTheme".
            string themeClassName = string.Format("HarePoint.KnowledgeBase.WebControls.Themes.{0}Theme", aspxWebControl.GetType().Name);
            try
            {
                Type type = Type.GetType(themeClassName);
                MethodInfo methodInfo = type.GetMethod("ApplyThemeInternal");
                // A null target means ApplyThemeInternal is called as a static method.
                methodInfo.Invoke(null, new object[] { aspxWebControl, themeName });
            }
            catch { }
        }
    }
}
