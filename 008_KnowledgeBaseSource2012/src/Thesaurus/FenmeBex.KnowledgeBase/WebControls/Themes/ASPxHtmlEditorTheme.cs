/*
 * Gives an HTML editor a fixed layout and sets its theme files. The editor is 300 pixels high and
 * full width, with zero button-cell and status bar spacing, and resizing limited by minimum and
 * maximum sizes. Its sprite sheet, loading images, stylesheet and CSS postfix are taken from the
 * named theme folder. Only those paths and the postfix depend on the theme name, and the view area
 * border color is the same for every theme.
 */
using System;
using DevExpress.Web.ASPxClasses;
using DevExpress.Web.ASPxEditors;
using DevExpress.Web.ASPxHtmlEditor;
using System.Drawing;
using System.Web.UI.WebControls;

namespace HarePoint.KnowledgeBase.WebControls.Themes
{
    public static class ASPxHtmlEditorTheme
    {
        public static void ApplyThemeInternal(ASPxHtmlEditor htmlEditor, string themeName)
        {

            htmlEditor.Height = Unit.Pixel(300);
            htmlEditor.Width = Unit.Percentage(100);
            htmlEditor.StylesEditors.ButtonEditCellSpacing = 0;
            htmlEditor.StylesStatusBar.StatusBar.TabSpacing = Unit.Pixel(0);
            htmlEditor.StylesStatusBar.StatusBar.Paddings.Padding = Unit.Pixel(0);
            htmlEditor.SettingsResize.AllowResize = true;
            htmlEditor.SettingsResize.MinWidth = 400;
            htmlEditor.SettingsResize.MinHeight = 500;
            htmlEditor.SettingsResize.MaxHeight = 700;
            // As in the other themes, {{0}} stays a literal {0} folder placeholder after
            // formatting.
            htmlEditor.Images.SpriteCssFilePath =
                String.Format("~/_layouts" + Globals.NewHivePrefix + "/FenmeBex/KnowledgeBase/App_Themes/{0}/{{0}}/sprite.css", themeName);
            
            htmlEditor.Images.LoadingPanel.Url =
                String.Format("~/_layouts" + Globals.NewHivePrefix + "/FenmeBex/KnowledgeBase/App_Themes/{0}/Web/Loading.gif", themeName);

            // The file manager's loading panel uses the same Loading.gif, while its folder-node
            // panel uses a separate tvNodeLoading.gif.
            htmlEditor.ImagesFileManager.LoadingPanel.Url =
                String.Format("~/_layouts" + Globals.NewHivePrefix + "/FenmeBex/KnowledgeBase/App_Themes/{0}/Web/Loading.gif", themeName);

            htmlEditor.ImagesFileManager.FolderContainerNodeLoadingPanel.Url =
                String.Format("~/_layouts" + Globals.NewHivePrefix + "/FenmeBex/KnowledgeBase/App_Themes/{0}/Web/tvNodeLoading.gif", themeName);

            htmlEditor.Styles.CssPostfix = themeName;
            htmlEditor.Styles.CssFilePath = String.Format("~/_layouts" + Globals.NewHivePrefix + "/FenmeBex/KnowledgeBase/App_Themes/{0}/{{0}}/styles.css", themeName);
            htmlEditor.Styles.ViewArea.Border.BorderColor = ColorTranslator.FromHtml("#868b91");

        }
    }
}
