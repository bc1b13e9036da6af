/*
 * Points a tree view's sprite sheet, loading image and stylesheet at files in the named theme
 * folder, and uses the theme name as the CSS postfix.
 */
using System;
using DevExpress.Web.ASPxClasses;
using DevExpress.Web.ASPxTreeView;

namespace HarePoint.KnowledgeBase.WebControls.Themes
{
    public static class ASPxTreeViewTheme
    {
        public static void ApplyThemeInternal(ASPxTreeView treeView, string themeName)
        {
            // The doubled braces come out of formatting as a literal {0}, so only the theme
            // segment is filled in: with themeName "Aqua" the path becomes
            // .../App_Themes/Aqua/{0}/sprite.css.
            treeView.Images.SpriteCssFilePath =
                String.Format("~/_layouts" + Globals.NewHivePrefix + "/FenmeBex/KnowledgeBase/App_Themes/{0}/{{0}}/sprite.css",
                themeName);

            treeView.Images.LoadingPanel.Url =
                String.Format("~/_layouts" + Globals.NewHivePrefix + "/FenmeBex/KnowledgeBase/App_Themes/{0}/Web/Loading.gif", themeName);

            treeView.Styles.CssPostfix = themeName;
            treeView.Styles.CssFilePath = String.Format("~/_layouts" + Globals.NewHivePrefix + "/FenmeBex/KnowledgeBase/App_Themes/{0}/{{0}}/styles.css", themeName);
        }
    }
}
