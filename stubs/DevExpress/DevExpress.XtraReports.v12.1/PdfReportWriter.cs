// Stand-in for DevExpress XtraPrinting's PDF export: not the real product. It hands the report on to PDFsharp 6 (MIT):
// the bands' labels and rich text (HTML reduced to its text paragraphs and data: images) top to bottom, with a new
// page whenever the next line or image does not fit. Fonts come from this machine's TrueType files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DevExpress.XtraReports.UI;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace DevExpress.XtraPrinting
{
    internal sealed class PdfReportWriter
    {
        /// <summary>Report units are hundredths of an inch.</summary>
        private const double PointsPerUnit = 0.72;

        private readonly XtraReport report;
        private readonly PdfDocument document = new PdfDocument();
        private XGraphics graphics;
        private double top;
        private double bottom;
        private double left;
        private double contentWidth;
        private double pageHeight;
        private double y;

        private PdfReportWriter(XtraReport report)
        {
            this.report = report;
        }

        public static void Write(XtraReport report, Stream stream)
        {
            SystemFontResolver.EnsureRegistered();
            new PdfReportWriter(report).Run(stream);
        }

        private void Run(Stream stream)
        {
            Band topBand = report.Bands.OfType<TopMarginBand>().FirstOrDefault();
            Band bottomBand = report.Bands.OfType<BottomMarginBand>().FirstOrDefault();
            top = (topBand != null ? topBand.HeightF : report.Margins.Top) * PointsPerUnit;
            bottom = (bottomBand != null ? bottomBand.HeightF : report.Margins.Bottom) * PointsPerUnit;
            left = report.Margins.Left * PointsPerUnit;
            contentWidth = (report.PageWidth - report.Margins.Left - report.Margins.Right) * PointsPerUnit;
            pageHeight = XtraReport.PageHeight * PointsPerUnit;

            NewPage();
            foreach (Band band in report.Bands.Where(b => !(b is TopMarginBand || b is BottomMarginBand)).OrderBy(b => b is DetailBand))
            {
                int pageCount = document.PageCount;
                double start = y;
                foreach (XRControl control in band.Controls)
                {
                    Print(control);
                }

                if (document.PageCount == pageCount)
                {
                    y = Math.Max(y, start + band.HeightF * PointsPerUnit);
                }
            }

            graphics.Dispose();
            document.Save(stream, false);
        }

        private void Print(XRControl control)
        {
            double width = control.Size.Width > 0 ? control.Size.Width * PointsPerUnit : contentWidth;
            double start = y;
            XRLabel label = control as XRLabel;
            if (label != null)
            {
                PrintText(label.Text, ToXFont(label.Font, 9.75), label.TextAlignment, width, label.WordWrap);
            }

            XRRichText richText = control as XRRichText;
            if (richText != null)
            {
                foreach (HtmlBlock block in HtmlBlock.Read(richText.Html))
                {
                    if (block.Image != null)
                    {
                        PrintImage(block.Image, width);
                    }
                    else
                    {
                        XFont font = block.Heading ? ToXFont(null, 14, true) : ToXFont(richText.Font, 10);
                        PrintText(block.Text, font, richText.TextAlignment, width, true);
                        y += font.GetHeight() * 0.4;
                    }
                }
            }

            y = Math.Max(y, start + control.Size.Height * PointsPerUnit);
        }

        private void PrintText(string text, XFont font, TextAlignment alignment, double width, bool wordWrap)
        {
            double lineHeight = font.GetHeight();
            foreach (string line in wordWrap ? Wrap(text ?? string.Empty, font, width) : (text ?? string.Empty).Split('\n'))
            {
                if (y + lineHeight > pageHeight - bottom)
                {
                    NewPage();
                }

                double x = left;
                string name = alignment.ToString();
                if (name.EndsWith("Center", StringComparison.Ordinal) || name.EndsWith("Right", StringComparison.Ordinal))
                {
                    double free = width - graphics.MeasureString(line, font).Width;
                    x += name.EndsWith("Center", StringComparison.Ordinal) ? free / 2 : free;
                }

                graphics.DrawString(line, font, XBrushes.Black, x, y, XStringFormats.TopLeft);
                y += lineHeight;
            }
        }

        private IEnumerable<string> Wrap(string text, XFont font, double width)
        {
            foreach (string paragraph in text.Replace("\r", string.Empty).Split('\n'))
            {
                StringBuilder line = new StringBuilder();
                foreach (string word in paragraph.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && graphics.MeasureString(candidate, font).Width > width)
                    {
                        yield return line.ToString();
                        line.Clear().Append(word);
                    }
                    else
                    {
                        line.Clear().Append(candidate);
                    }
                }

                yield return line.ToString();
            }
        }

        private void PrintImage(byte[] data, double width)
        {
            XImage image;
            try
            {
                image = XImage.FromStream(new MemoryStream(data));
            }
            catch (Exception)
            {
                return;
            }

            using (image)
            {
                double w = image.PointWidth;
                double h = image.PointHeight;
                double scale = Math.Min(1, Math.Min(width / w, (pageHeight - top - bottom) / h));
                w *= scale;
                h *= scale;
                if (y + h > pageHeight - bottom)
                {
                    NewPage();
                }

                graphics.DrawImage(image, left, y, w, h);
                y += h;
            }
        }

        private void NewPage()
        {
            if (graphics != null)
            {
                graphics.Dispose();
            }

            PdfPage page = document.AddPage();
            page.Width = XUnit.FromPoint(report.PageWidth * PointsPerUnit);
            page.Height = XUnit.FromPoint(pageHeight);
            graphics = XGraphics.FromPdfPage(page);
            y = top;
        }

        private static XFont ToXFont(System.Drawing.Font font, double defaultSize, bool bold = false)
        {
            if (font == null)
            {
                return new XFont("Arial", defaultSize, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
            }

            XFontStyleEx style = (font.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular) | (font.Italic ? XFontStyleEx.Italic : XFontStyleEx.Regular);
            return new XFont(font.Name, font.SizeInPoints, style);
        }
    }

    /// <summary>One paragraph of text or one image of an HTML fragment.</summary>
    internal sealed class HtmlBlock
    {
        private static readonly Regex Hidden = new Regex(@"<(script|style)\b[^>]*>.*?</\1\s*>|<!--.*?-->", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        private static readonly Regex Token = new Regex(@"<(?<close>/?)(?<name>[a-zA-Z][a-zA-Z0-9]*)(?<attributes>[^>]*)>|(?<text>[^<]+)", RegexOptions.Singleline);
        private static readonly Regex DataSource = new Regex(@"src\s*=\s*[""']?data:image/[a-z+.-]+;base64,(?<data>[A-Za-z0-9+/=\s]+)", RegexOptions.IgnoreCase);
        private static readonly HashSet<string> BlockTags = new HashSet<string>
        {
            "p", "div", "br", "h1", "h2", "h3", "h4", "h5", "h6", "li", "tr", "table", "ul", "ol", "blockquote", "pre", "hr"
        };

        public string Text { get; private set; }

        public bool Heading { get; private set; }

        public byte[] Image { get; private set; }

        public static List<HtmlBlock> Read(string html)
        {
            List<HtmlBlock> blocks = new List<HtmlBlock>();
            StringBuilder text = new StringBuilder();
            bool heading = false;
            Action flush = () =>
            {
                string paragraph = Regex.Replace(text.ToString(), @"\s+", " ").Trim();
                if (paragraph.Length > 0)
                {
                    blocks.Add(new HtmlBlock { Text = paragraph, Heading = heading });
                }

                text.Clear();
            };

            foreach (Match token in Token.Matches(Hidden.Replace(html ?? string.Empty, string.Empty)))
            {
                if (token.Groups["text"].Success)
                {
                    text.Append(WebUtility.HtmlDecode(token.Groups["text"].Value));
                    continue;
                }

                string name = token.Groups["name"].Value.ToLowerInvariant();
                bool closing = token.Groups["close"].Length > 0;
                if (name == "img")
                {
                    flush();
                    Match source = DataSource.Match(token.Groups["attributes"].Value);
                    if (source.Success)
                    {
                        try
                        {
                            blocks.Add(new HtmlBlock { Image = Convert.FromBase64String(source.Groups["data"].Value) });
                        }
                        catch (FormatException)
                        {
                        }
                    }
                }
                else if (name == "td" || name == "th")
                {
                    text.Append(' ');
                }
                else if (BlockTags.Contains(name))
                {
                    flush();
                    if (name.Length == 2 && name[0] == 'h' && char.IsDigit(name[1]))
                    {
                        heading = !closing;
                    }
                    else if (name == "li" && !closing)
                    {
                        text.Append("\u2022 ");
                    }
                }
            }

            flush();
            return blocks;
        }
    }

    /// <summary>
    /// Gives PDFsharp the TrueType files of this machine (DejaVu Sans, else Liberation Sans, else Arial) for every
    /// family a report names; a style without its own file is simulated from the regular face.
    /// </summary>
    internal sealed class SystemFontResolver : IFontResolver
    {
        private const string FacePrefix = "XtraReportsFace";
        private static readonly object Gate = new object();
        private static readonly string[][] Families =
        {
            new[] { "DejaVuSans.ttf", "DejaVuSans-Bold.ttf", "DejaVuSans-Oblique.ttf", "DejaVuSans-BoldOblique.ttf" },
            new[] { "LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf", "LiberationSans-Italic.ttf", "LiberationSans-BoldItalic.ttf" },
            new[] { "arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf" }
        };

        private readonly string[] files;

        private SystemFontResolver()
        {
            Dictionary<string, string> found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[] folders = { "/usr/share/fonts", "/usr/local/share/fonts", Environment.GetFolderPath(Environment.SpecialFolder.Fonts) };
            foreach (string folder in folders.Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f)))
            {
                foreach (string file in Directory.GetFiles(folder, "*.ttf", SearchOption.AllDirectories))
                {
                    if (!found.ContainsKey(Path.GetFileName(file)))
                    {
                        found.Add(Path.GetFileName(file), file);
                    }
                }
            }

            string[] family = Families.FirstOrDefault(f => found.ContainsKey(f[0]));
            if (family == null)
            {
                throw new InvalidOperationException("No TrueType font for the PDF export: install fonts-dejavu-core.");
            }

            files = family.Select(name => found.ContainsKey(name) ? found[name] : null).ToArray();
        }

        public static void EnsureRegistered()
        {
            lock (Gate)
            {
                if (GlobalFontSettings.FontResolver == null)
                {
                    GlobalFontSettings.FontResolver = new SystemFontResolver();
                }
            }
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            int style = (bold ? 1 : 0) + (italic ? 2 : 0);
            return files[style] != null
                ? new FontResolverInfo(FacePrefix + style)
                : new FontResolverInfo(FacePrefix + "0", bold, italic);
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes(files[faceName[faceName.Length - 1] - '0']);
        }
    }
}
