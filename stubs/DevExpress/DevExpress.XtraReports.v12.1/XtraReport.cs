// Stand-in for DevExpress XtraReports' report, bands and controls (DevExpress.XtraReports.UI): not the real product.
// A report is its bands in print order; ExportToPdf lays their controls out top to bottom through PDFsharp.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using DevExpress.XtraPrinting;

namespace DevExpress.XtraReports.UI
{
    /// <summary>A report in hundredths of an inch on a Letter page (850 x 1100); the report header prints before the detail.</summary>
    public class XtraReport : Component, ISupportInitialize
    {
        internal const int PageHeight = 1100;

        public XtraReport()
        {
            Margins = new Margins(100, 100, 100, 100);
            PageWidth = 850;
            Bands = new BandCollection();
        }

        public Margins Margins { get; set; }

        public int PageWidth { get; set; }

        public BandCollection Bands { get; private set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void ExportToPdf(Stream stream)
        {
            PdfReportWriter.Write(this, stream);
        }
    }

    public class BandCollection : Collection<Band>
    {
        public void AddRange(Band[] bands)
        {
            foreach (Band band in bands)
            {
                Add(band);
            }
        }
    }

    public abstract class Band
    {
        protected Band()
        {
            Controls = new XRControlCollection();
        }

        public string Name { get; set; }

        public float HeightF { get; set; }

        public TextAlignment TextAlignment { get; set; }

        public XRControlCollection Controls { get; private set; }
    }

    public class TopMarginBand : Band
    {
    }

    public class ReportHeaderBand : Band
    {
    }

    public class DetailBand : Band
    {
        public DetailBand()
        {
            MultiColumn = new MultiColumn();
        }

        public MultiColumn MultiColumn { get; private set; }
    }

    public class BottomMarginBand : Band
    {
    }

    public class MultiColumn
    {
        public MultiColumnMode Mode { get; set; }

        public ColumnLayout Layout { get; set; }
    }

    public enum MultiColumnMode
    {
        None,
        UseColumnCount
    }

    public class XRControlCollection : Collection<XRControl>
    {
    }

    public abstract class XRControl
    {
        public string Name { get; set; }

        /// <summary>Width and least height; a height of 0 grows to the content.</summary>
        public Size Size { get; set; }

        public Font Font { get; set; }

        public TextAlignment TextAlignment { get; set; }
    }

    public class XRLabel : XRControl
    {
        public XRLabel()
        {
            WordWrap = true;
        }

        public string Text { get; set; }

        public bool WordWrap { get; set; }
    }

    /// <summary>Rich text given as HTML; it prints as the HTML's text paragraphs and inline (data:) images.</summary>
    public class XRRichText : XRControl
    {
        public string Html { get; set; }
    }
}
