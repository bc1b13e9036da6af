// Stand-in for SharePoint's themes (Microsoft.SharePoint.Utilities.ThmxTheme): the webs here have no theme, and the
// farm's theme gallery is empty. Not the real product.
using System.Collections.ObjectModel;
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

        public ThemeColor AccentColor6 { get; private set; }

        public string Name { get; private set; }

        public string ServerRelativeUrl { get; private set; }

        /// <summary>The themes of the site's theme gallery: none.</summary>
        public static ReadOnlyCollection<ThmxTheme> GetManagedThemes(SPSite site)
        {
            return new ReadOnlyCollection<ThmxTheme>(new ThmxTheme[0]);
        }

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

        public ReadOnlyCollection<Color> Shades
        {
            get { return new ReadOnlyCollection<Color>(new[] { DefaultColor, Shade(DefaultColor, 0.5), Shade(DefaultColor, -0.5) }); }
        }

        /// <summary>The colour moved toward white (a positive part) or black (a negative part).</summary>
        private static Color Shade(Color color, double part)
        {
            System.Func<int, int> move = c => (int)(part > 0 ? c + (255 - c) * part : c * (1 + part));
            return Color.FromArgb(move(color.R), move(color.G), move(color.B));
        }
    }
}
