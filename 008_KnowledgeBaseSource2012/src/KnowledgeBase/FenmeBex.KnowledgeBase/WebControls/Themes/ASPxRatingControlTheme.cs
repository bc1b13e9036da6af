/*
 * Points a rating control's image map at the rcMapImage.png file in the named theme's Web folder,
 * under the layouts path plus the hive prefix.
 */
using System;
using DevExpress.Web.ASPxRatingControl;
using System.Web;

namespace HarePoint.KnowledgeBase.WebControls.Themes
{
    public static class ASPxRatingControlTheme
    {
        public static void ApplyThemeInternal(ASPxRatingControl ratingControl, string themeName)
        {
            ratingControl.ImageMapUrl =
               String.Format("~/_layouts" + Globals.NewHivePrefix + "/FenmeBex/KnowledgeBase/App_Themes/{0}/Web/rcMapImage.png", themeName);
        }
    }
}
