// Stand-in for DevExpress XtraCharts' ASP.NET WebChartControl (DevExpress.XtraCharts.Web): not the real product. It
// renders an <img> whose src is the chart drawn with System.Drawing as a data: URI PNG, at the control's pixel size;
// its series, points, diagram and legend are kept in view state across postbacks.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DevExpress.XtraCharts.Web
{
    public class WebChartControl : WebControl
    {
        private ChartModel model = new ChartModel();

        public WebChartControl()
            : base(HtmlTextWriterTag.Img)
        {
        }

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

        /// <summary>The chart as PNG bytes, drawn at the control's pixel size (300 x 200 when unset).</summary>
        internal byte[] DrawPng()
        {
            int width = Width.Type == UnitType.Pixel && Width.Value > 0 ? (int)Width.Value : 300;
            int height = Height.Type == UnitType.Pixel && Height.Value > 0 ? (int)Height.Value : 200;
            using (Bitmap bitmap = ChartPainter.Draw(model, BackColor, width, height))
            using (MemoryStream png = new MemoryStream())
            {
                bitmap.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        protected override object SaveViewState()
        {
            return new Pair(base.SaveViewState(), model);
        }

        protected override void LoadViewState(object savedState)
        {
            Pair state = savedState as Pair;
            if (state == null)
            {
                base.LoadViewState(savedState);
                return;
            }

            base.LoadViewState(state.First);
            model = state.Second as ChartModel ?? model;
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Src, "data:image/png;base64," + Convert.ToBase64String(DrawPng()));
            writer.AddAttribute(HtmlTextWriterAttribute.Alt, string.Empty);
            if (ID == null)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            }

            base.AddAttributesToRender(writer);
        }
    }
}
