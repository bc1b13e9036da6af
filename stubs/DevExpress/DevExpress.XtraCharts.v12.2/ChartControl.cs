// Stand-in for DevExpress XtraCharts' WinForms ChartControl (DevExpress.XtraCharts): not the real product. It is no
// window here (a timer job builds it with no desktop): it holds the chart and exports it as a picture drawn with
// System.Drawing.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace DevExpress.XtraCharts
{
    public class ChartControl
    {
        private readonly ChartModel model = new ChartModel();

        public ChartControl()
        {
            Width = 300;
            Height = 200;
        }

        public int Width { get; set; }

        public int Height { get; set; }

        public Color BackColor { get; set; }

        public SeriesCollection Series
        {
            get { return model.Series; }
        }

        /// <summary>The chart's XY diagram.</summary>
        public Diagram Diagram
        {
            get { return model.Diagram; }
        }

        public Legend Legend
        {
            get { return model.Legend; }
        }

        public ChartTitleCollection Titles
        {
            get { return model.Titles; }
        }

        public BorderOptions BorderOptions
        {
            get { return model.BorderOptions; }
        }

        public string AppearanceName
        {
            get { return model.AppearanceName; }
            set { model.AppearanceName = value; }
        }

        public string PaletteName
        {
            get { return model.PaletteName; }
            set { model.PaletteName = value; }
        }

        /// <summary>Draws the chart at Width x Height and writes it in the format; a seekable stream is left at its start.</summary>
        public void ExportToImage(Stream stream, ImageFormat format)
        {
            long start = stream.CanSeek ? stream.Position : 0;
            using (Bitmap bitmap = ChartPainter.Draw(model, BackColor, Width, Height))
            {
                bitmap.Save(stream, format);
            }

            if (stream.CanSeek)
            {
                stream.Position = start;
            }
        }
    }
}
