// Stand-in for SharePoint's themes (Microsoft.SharePoint.Utilities.ThmxTheme): the .thmx files of the site's theme
// gallery (_catalogs/theme of its root web), each an Office theme package whose colour scheme (theme/theme/theme1.xml)
// gives the theme's colours; the webs here have no theme applied. Not the real product.
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Utilities
{
    public class ThmxTheme
    {
        /// <summary>The site's theme gallery, relative to its root web.</summary>
        internal const string Gallery = "_catalogs/theme";

        private static readonly XNamespace DrawingML = "http://schemas.openxmlformats.org/drawingml/2006/main";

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

        /// <summary>The themes of the site's theme gallery: its .thmx files, by name.</summary>
        public static ReadOnlyCollection<ThmxTheme> GetManagedThemes(SPSite site)
        {
            return new ReadOnlyCollection<ThmxTheme>(site.RootWeb.GetFolder(Gallery).Files.Cast<SPFile>()
                .Where(f => f.Name.EndsWith(".thmx", StringComparison.OrdinalIgnoreCase)).Select(f => Open(site, f.ServerRelativeUrl)).ToList());
        }

        /// <summary>The URL of the web's theme: none.</summary>
        public static string GetThemeUrlForWeb(SPWeb web)
        {
            return null;
        }

        /// <summary>The theme of the site's .thmx file at the URL: its name and its colour scheme's colours.</summary>
        public static ThmxTheme Open(SPSite site, string themeUrl)
        {
            SPFile file = site.RootWeb.GetFile(themeUrl);
            if (!file.Exists)
            {
                throw new FileNotFoundException(string.Format("The theme {0} does not exist.", themeUrl));
            }

            XElement theme;
            using (ZipArchive package = new ZipArchive(new MemoryStream(file.OpenBinary())))
            using (Stream part = package.GetEntry("theme/theme/theme1.xml").Open())
            {
                theme = XElement.Load(part);
            }

            XElement colors = theme.Descendants(DrawingML + "clrScheme").First();
            Func<string, ThemeColor> color = name =>
            {
                XElement value = colors.Element(DrawingML + name).Elements().First();
                string rgb = (string)value.Attribute("lastClr") ?? (string)value.Attribute("val");
                return new ThemeColor(Color.FromArgb(int.Parse(rgb, NumberStyles.HexNumber) | unchecked((int)0xFF000000)));
            };
            return new ThmxTheme
            {
                Name = (string)theme.Attribute("name"),
                ServerRelativeUrl = file.ServerRelativeUrl,
                LightColor1 = color("lt1"),
                LightColor2 = color("lt2"),
                DarkColor2 = color("dk2"),
                AccentColor1 = color("accent1"),
                AccentColor6 = color("accent6"),
            };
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
