// Stand-in for SharePoint's themes (Microsoft.SharePoint.Utilities.ThmxTheme): the webs here have no theme.
// Not the real product.
using System.Drawing;

namespace Microsoft.SharePoint.Utilities
{
    public class ThmxTheme
    {
        private ThmxTheme()
        {
        }

        public ThemeColor LightColor1 { get; private set; }

        public ThemeColor LightColor2 { get; private set; }

        public ThemeColor DarkColor2 { get; private set; }

        public ThemeColor AccentColor1 { get; private set; }

        /// <summary>The URL of the web's theme: none.</summary>
        public static string GetThemeUrlForWeb(SPWeb web)
        {
            return null;
        }

        public static ThmxTheme Open(SPSite site, string themeUrl)
        {
            throw new System.IO.FileNotFoundException(string.Format("The theme {0} does not exist.", themeUrl));
        }
    }

    public class ThemeColor
    {
        internal ThemeColor(Color color)
        {
            DefaultColor = color;
        }

        public Color DefaultColor { get; private set; }
    }
}
