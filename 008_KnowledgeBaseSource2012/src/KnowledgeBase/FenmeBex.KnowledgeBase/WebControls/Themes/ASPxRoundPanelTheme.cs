/*
 * Turns off a round panel's default images and gives it a solid, one-pixel, dark gray border,
 * whatever theme name is passed in.
 */
using DevExpress.Web.ASPxRoundPanel;
using System.Drawing;
using System.Web.UI.WebControls;

namespace HarePoint.KnowledgeBase.WebControls.Themes
{
    public static class ASPxRoundPanelTheme
    {
        public static void ApplyThemeInternal(ASPxRoundPanel roundPanel, string themeName)
        {
            roundPanel.ShowDefaultImages = false;
            roundPanel.Border.BorderWidth = new Unit("1px");
            roundPanel.Border.BorderColor = Color.DarkGray;
            roundPanel.Border.BorderStyle = BorderStyle.Solid;
        }
    }
}
