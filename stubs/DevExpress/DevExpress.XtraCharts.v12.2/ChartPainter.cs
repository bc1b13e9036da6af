// Stand-in for DevExpress XtraCharts' drawing: not the real product. It draws a chart model with System.Drawing: titles,
// the pane (its colours and hatch), the axes with grid lines, tick marks and labels (dates by the axis' grid unit and
// format; a logarithmic value axis by powers of its base), each visible series from its points (line, spline, step
// line, area, points, side-by-side bars) in its view's colour or the palette's, and the legend. (PaletteName and
// AppearanceName are kept; one palette serves.)
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;

namespace DevExpress.XtraCharts
{
    internal static class ChartPainter
    {
        private static readonly Color[] Palette =
        {
            Color.FromArgb(0x4F, 0x81, 0xBD), Color.FromArgb(0xC0, 0x50, 0x4D), Color.FromArgb(0x9B, 0xBB, 0x59),
            Color.FromArgb(0x80, 0x64, 0xA2), Color.FromArgb(0x4B, 0xAC, 0xC6), Color.FromArgb(0xF7, 0x96, 0x46)
        };

        public static Bitmap Draw(ChartModel model, Color backColor, int width, int height)
        {
            Bitmap bitmap = new Bitmap(Math.Max(width, 60), Math.Max(height, 60));
            using (Graphics g = Graphics.FromImage(bitmap))
            using (Font font = new Font(FontFamily.GenericSansSerif, 8f))
            using (Font titleFont = new Font(FontFamily.GenericSansSerif, 12f, FontStyle.Bold))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                g.Clear(backColor.IsEmpty ? Color.White : backColor);
                if (model.BorderOptions.Visible)
                {
                    g.DrawRectangle(Pens.Gray, 0, 0, bitmap.Width - 1, bitmap.Height - 1);
                }

                float top = 8;
                foreach (ChartTitle title in model.Titles.Where(t => !string.IsNullOrEmpty(t.Text)))
                {
                    SizeF size = g.MeasureString(title.Text, titleFont);
                    g.DrawString(title.Text, titleFont, Brushes.Black, (bitmap.Width - size.Width) / 2, top);
                    top += size.Height + 4;
                }

                List<Series> shown = model.Series.Where(s => s.Visible).ToList();
                float right = bitmap.Width - 8;
                if (model.Legend.Visible && shown.Count > 0)
                {
                    right = DrawLegend(g, font, model, shown, right, top) - 8;
                }

                XYDiagram diagram = model.Diagram as XYDiagram;
                if (diagram != null)
                {
                    DrawDiagram(g, font, diagram, shown, model.Series, new RectangleF(8, top, right - 8, bitmap.Height - 8 - top));
                }
            }

            return bitmap;
        }

        private static void DrawDiagram(Graphics g, Font font, XYDiagram diagram, List<Series> shown, IList<Series> all, RectangleF area)
        {
            List<SeriesPoint> points = shown.SelectMany(s => s.Points).ToList();
            Scale x = Scale.ForArguments(diagram.AxisX, points);
            Scale y = Scale.ForValues(diagram.AxisY, points.Where(p => p.Values.Length > 0).Select(p => p.Values[0]).ToList());
            float lineHeight = g.MeasureString("0", font).Height;
            float yLabelWidth = y.Ticks.Select(t => g.MeasureString(t.Value, font).Width).DefaultIfEmpty(0).Max();
            double angle = diagram.AxisX.Label.Angle * Math.PI / 180;
            float xLabelExtent = x.Ticks.Select(t => g.MeasureString(t.Value, font))
                .Select(s => (float)(Math.Abs(s.Width * Math.Sin(angle)) + Math.Abs(s.Height * Math.Cos(angle)))).DefaultIfEmpty(0).Max();
            bool yTitle = diagram.AxisY.Title.Visible && !string.IsNullOrEmpty(diagram.AxisY.Title.Text);
            bool xTitle = diagram.AxisX.Title.Visible && !string.IsNullOrEmpty(diagram.AxisX.Title.Text);
            float left = area.Left + (yTitle ? lineHeight + 6 : 0) + yLabelWidth + 8;
            float bottom = area.Bottom - (xTitle ? lineHeight + 6 : 0) - xLabelExtent - 8;
            RectangleF plot = new RectangleF(left, area.Top + lineHeight / 2, Math.Max(10, area.Right - left), Math.Max(10, bottom - area.Top - lineHeight / 2));
            float labelRoom = diagram.AxisX.Label.Angle == 0 ? x.Ticks.Select(t => g.MeasureString(t.Value, font).Width).DefaultIfEmpty(0).Max() + 6 : lineHeight + 2;
            int every = (int)Math.Ceiling(x.Ticks.Count / Math.Max(1, plot.Width / labelRoom));
            if (every > 1 && x.Ordered)
            {
                List<KeyValuePair<double, string>> kept = x.Ticks.Where((t, i) => i % every == 0).ToList();
                x.Ticks.Clear();
                x.Ticks.AddRange(kept);
            }

            XYDiagramDefaultPane pane = diagram.DefaultPane;
            Color paneBack = Or(pane.BackColor, Color.White);
            Color paneBorder = Or(pane.BorderColor, Color.Gray);
            using (Brush fill = pane.FillStyle.FillMode == FillMode.Hatch
                ? (Brush)new HatchBrush(HatchStyle.LightUpwardDiagonal, Color.FromArgb(60, paneBorder), paneBack)
                : new SolidBrush(paneBack))
            {
                g.FillRectangle(fill, plot);
            }

            using (Pen grid = new Pen(Color.FromArgb(217, 217, 217)))
            using (Pen axisPen = new Pen(Color.DimGray))
            using (Brush text = new SolidBrush(Color.Black))
            {
                foreach (KeyValuePair<double, string> tick in y.Ticks)
                {
                    float ty = y.Map(tick.Key, plot.Bottom, plot.Top);
                    g.DrawLine(grid, plot.Left, ty, plot.Right, ty);
                    SizeF size = g.MeasureString(tick.Value, font);
                    g.DrawString(tick.Value, font, text, plot.Left - 6 - size.Width, ty - size.Height / 2);
                }

                g.DrawRectangle(new Pen(paneBorder), plot.X, plot.Y, plot.Width, plot.Height);
                float axisY = diagram.AxisX.Alignment == AxisAlignment.Zero && !y.Log && y.Min < 0 && y.Max > 0 ? y.Map(0, plot.Bottom, plot.Top) : plot.Bottom;
                g.DrawLine(axisPen, plot.Left, axisY, plot.Right, axisY);
                g.DrawLine(axisPen, plot.Left, plot.Top, plot.Left, plot.Bottom);
                Tickmarks marks = diagram.AxisX.Tickmarks;
                float up = marks.CrossAxis ? 4 : 0;
                List<double> majors = x.Ticks.Select(t => t.Key).ToList();
                for (int i = 0; i < majors.Count; i++)
                {
                    float tx = x.Map(majors[i], plot.Left, plot.Right);
                    g.DrawLine(axisPen, tx, axisY - up, tx, axisY + 5);
                    if (marks.MinorVisible && i + 1 < majors.Count)
                    {
                        float mx = x.Map((majors[i] + majors[i + 1]) / 2, plot.Left, plot.Right);
                        g.DrawLine(axisPen, mx, axisY - up / 2, mx, axisY + 3);
                    }

                    DrawLabel(g, font, text, x.Ticks[i].Value, tx, plot.Bottom + 6, diagram.AxisX.Label.Angle);
                }

                if (yTitle)
                {
                    GraphicsState state = g.Save();
                    SizeF size = g.MeasureString(diagram.AxisY.Title.Text, font);
                    g.TranslateTransform(area.Left, plot.Top + (plot.Height + size.Width) / 2);
                    g.RotateTransform(-90);
                    g.DrawString(diagram.AxisY.Title.Text, font, text, 0, 0);
                    g.Restore(state);
                }

                if (xTitle)
                {
                    SizeF size = g.MeasureString(diagram.AxisX.Title.Text, font);
                    g.DrawString(diagram.AxisX.Title.Text, font, text, plot.Left + (plot.Width - size.Width) / 2, area.Bottom - size.Height);
                }
            }

            g.SetClip(plot);
            List<Series> bars = shown.Where(s => s.View.Type == ViewType.Bar).ToList();
            List<float> columns = points.Select(p => x.Map(x.Position(p.Argument), plot.Left, plot.Right)).Distinct().OrderBy(v => v).ToList();
            float gap = Enumerable.Range(1, Math.Max(0, columns.Count - 1)).Select(i => columns[i] - columns[i - 1]).DefaultIfEmpty(plot.Width / 2).Min();
            float barWidth = Math.Max(2, gap * 0.8f / Math.Max(1, bars.Count));
            float baseline = y.Map(y.Log ? y.Min : Math.Max(y.Min, Math.Min(0, y.Max)), plot.Bottom, plot.Top);
            foreach (Series series in shown)
            {
                Color color = Or(series.View.Color, Palette[all.IndexOf(series) % Palette.Length]);
                PointF[] line = series.Points.Where(p => p.Values.Length > 0)
                    .Select(p => new PointF(x.Map(x.Position(p.Argument), plot.Left, plot.Right), y.Map(p.Values[0], plot.Bottom, plot.Top)))
                    .OrderBy(p => x.Ordered ? p.X : 0).ToArray();
                DrawSeries(g, series.View.Type, color, line, baseline, barWidth, bars.IndexOf(series) - (bars.Count - 1) / 2f);
            }

            g.ResetClip();
        }

        private static void DrawSeries(Graphics g, ViewType type, Color color, PointF[] line, float baseline, float barWidth, float barSlot)
        {
            using (Pen pen = new Pen(color, 2))
            using (Brush brush = new SolidBrush(color))
            {
                if (type == ViewType.Bar)
                {
                    foreach (PointF p in line)
                    {
                        float left = p.X + barSlot * barWidth - barWidth / 2;
                        g.FillRectangle(brush, left, Math.Min(p.Y, baseline), barWidth, Math.Max(1, Math.Abs(baseline - p.Y)));
                    }

                    return;
                }

                if (type == ViewType.Area && line.Length > 1)
                {
                    List<PointF> polygon = new List<PointF>(line) { new PointF(line[line.Length - 1].X, baseline), new PointF(line[0].X, baseline) };
                    g.FillPolygon(new SolidBrush(Color.FromArgb(120, color)), polygon.ToArray());
                }

                if (type == ViewType.StepLine && line.Length > 1)
                {
                    line = line.SelectMany((p, i) => i == 0 ? new[] { p } : new[] { new PointF(p.X, line[i - 1].Y), p }).ToArray();
                }

                if (type == ViewType.Spline && line.Length > 2)
                {
                    g.DrawCurve(pen, line, 0.5f);
                }
                else if (type != ViewType.Point && line.Length > 1)
                {
                    g.DrawLines(pen, line);
                }

                if (type == ViewType.Point || line.Length <= 100)
                {
                    foreach (PointF p in line)
                    {
                        g.FillEllipse(brush, p.X - 3, p.Y - 3, 6, 6);
                    }
                }
            }
        }

        /// <summary>Text at a point: centred below it, or turned by the angle and ending at it.</summary>
        private static void DrawLabel(Graphics g, Font font, Brush brush, string text, float x, float y, int angle)
        {
            SizeF size = g.MeasureString(text, font);
            if (angle == 0)
            {
                g.DrawString(text, font, brush, x - size.Width / 2, y);
                return;
            }

            GraphicsState state = g.Save();
            g.TranslateTransform(x, y);
            g.RotateTransform(-angle);
            g.DrawString(text, font, brush, -size.Width, -size.Height / 2);
            g.Restore(state);
        }

        private static float DrawLegend(Graphics g, Font font, ChartModel model, List<Series> shown, float right, float top)
        {
            float lineHeight = g.MeasureString("0", font).Height + 2;
            float width = shown.Select(s => g.MeasureString(s.Name ?? string.Empty, font).Width).Max() + 30;
            RectangleF box = new RectangleF(right - width, top, width, lineHeight * shown.Count + 8);
            g.FillRectangle(new SolidBrush(Or(model.Legend.BackColor, Color.White)), box);
            g.DrawRectangle(new Pen(Or(model.Legend.Border.Color, Color.Gray)), box.X, box.Y, box.Width, box.Height);

            for (int i = 0; i < shown.Count; i++)
            {
                float y = box.Top + 4 + i * lineHeight;
                Color color = Or(shown[i].View.Color, Palette[model.Series.IndexOf(shown[i]) % Palette.Length]);
                g.FillRectangle(new SolidBrush(color), box.Left + 6, y + lineHeight / 2 - 4, 14, 8);
                g.DrawString(shown[i].Name ?? string.Empty, font, Brushes.Black, box.Left + 24, y);
            }

            return box.Left;
        }

        private static Color Or(Color color, Color fallback)
        {
            return color.IsEmpty ? fallback : color;
        }

        /// <summary>An axis' scale: its range, ticks (position and label) and the mapping of positions to pixels.</summary>
        private sealed class Scale
        {
            private readonly List<object> categories = new List<object>();

            public double Min { get; private set; }

            public double Max { get; private set; }

            public bool Log { get; private set; }

            public bool Ordered { get; private set; }

            public List<KeyValuePair<double, string>> Ticks { get; private set; }

            private double LogBase { get; set; }

            public static Scale ForArguments(AxisBase axis, List<SeriesPoint> points)
            {
                Scale scale = new Scale { Ticks = new List<KeyValuePair<double, string>>(), Ordered = true };
                object sample = points.Select(p => p.Argument).FirstOrDefault(a => a != null) ?? axis.Range.MinValue;
                if (sample is DateTime)
                {
                    List<double> ticks = points.Select(p => p.Argument).OfType<DateTime>().Select(d => (double)d.Ticks).ToList();
                    scale.SetRange(axis, ticks, v => (double)((DateTime)v).Ticks, TimeSpan.TicksPerDay);
                    scale.DateTicks(axis);
                }
                else if (sample != null && !(sample is string) && sample is IConvertible)
                {
                    scale.SetRange(axis, points.Select(p => Convert.ToDouble(p.Argument, CultureInfo.InvariantCulture)).ToList(), v => Convert.ToDouble(v, CultureInfo.InvariantCulture), 1);
                    scale.NumberTicks();
                }
                else
                {
                    scale.Ordered = false;
                    scale.categories.AddRange(points.Select(p => p.Argument).Distinct());
                    scale.Min = -0.5;
                    scale.Max = Math.Max(0.5, scale.categories.Count - 0.5);
                    scale.Ticks.AddRange(scale.categories.Select((c, i) => new KeyValuePair<double, string>(i, Convert.ToString(c, CultureInfo.CurrentCulture))));
                }

                return scale;
            }

            public static Scale ForValues(AxisBase axis, List<double> values)
            {
                Scale scale = new Scale { Ticks = new List<KeyValuePair<double, string>>(), Log = axis.Logarithmic, LogBase = axis.LogarithmicBase > 1 ? axis.LogarithmicBase : 10 };
                if (scale.Log)
                {
                    List<double> positive = values.Where(v => v > 0).DefaultIfEmpty(1).ToList();
                    int low = (int)Math.Floor(Math.Log(positive.Min(), scale.LogBase));
                    int high = Math.Max(low + 1, (int)Math.Ceiling(Math.Log(positive.Max(), scale.LogBase)));
                    scale.Min = Math.Pow(scale.LogBase, low);
                    scale.Max = Math.Pow(scale.LogBase, high);
                    for (int power = low; power <= high; power++)
                    {
                        double tick = Math.Pow(scale.LogBase, power);
                        scale.Ticks.Add(new KeyValuePair<double, string>(tick, tick.ToString("G6", CultureInfo.CurrentCulture)));
                    }

                    return scale;
                }

                scale.SetRange(axis, values.Concat(new[] { 0d }).ToList(), v => Convert.ToDouble(v, CultureInfo.InvariantCulture), 1);
                scale.NumberTicks();
                return scale;
            }

            /// <summary>The position of an argument on this axis.</summary>
            public double Position(object argument)
            {
                if (argument is DateTime)
                {
                    return ((DateTime)argument).Ticks;
                }

                return Ordered ? Convert.ToDouble(argument, CultureInfo.InvariantCulture) : categories.IndexOf(argument);
            }

            public float Map(double value, float from, float to)
            {
                double low = Transform(Min);
                double span = Transform(Max) - low;
                double share = span > 0 ? (Transform(value) - low) / span : 0.5;
                return from + (float)(Math.Max(-1, Math.Min(2, share)) * (to - from));
            }

            private static double Nice(double range)
            {
                double power = Math.Pow(10, Math.Floor(Math.Log10(range)));
                double fraction = range / power;
                return (fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 5 ? 5 : 10) * power;
            }

            private static DateTime Floor(DateTime date, DateTimeMeasurementUnit unit)
            {
                switch (unit)
                {
                    case DateTimeMeasurementUnit.Millisecond:
                        return new DateTime(date.Ticks - date.Ticks % TimeSpan.TicksPerMillisecond);
                    case DateTimeMeasurementUnit.Second:
                        return new DateTime(date.Ticks - date.Ticks % TimeSpan.TicksPerSecond);
                    case DateTimeMeasurementUnit.Minute:
                        return new DateTime(date.Ticks - date.Ticks % TimeSpan.TicksPerMinute);
                    case DateTimeMeasurementUnit.Hour:
                        return new DateTime(date.Ticks - date.Ticks % TimeSpan.TicksPerHour);
                    case DateTimeMeasurementUnit.Day:
                    case DateTimeMeasurementUnit.Week:
                        return date.Date;
                    case DateTimeMeasurementUnit.Year:
                        return new DateTime(date.Year, 1, 1);
                    default:
                        return new DateTime(date.Year, date.Month, 1);
                }
            }

            private static DateTime Add(DateTime date, DateTimeMeasurementUnit unit, int count)
            {
                switch (unit)
                {
                    case DateTimeMeasurementUnit.Millisecond:
                        return date.AddMilliseconds(count);
                    case DateTimeMeasurementUnit.Second:
                        return date.AddSeconds(count);
                    case DateTimeMeasurementUnit.Minute:
                        return date.AddMinutes(count);
                    case DateTimeMeasurementUnit.Hour:
                        return date.AddHours(count);
                    case DateTimeMeasurementUnit.Day:
                        return date.AddDays(count);
                    case DateTimeMeasurementUnit.Week:
                        return date.AddDays(7 * count);
                    case DateTimeMeasurementUnit.Month:
                        return date.AddMonths(count);
                    case DateTimeMeasurementUnit.Quarter:
                        return date.AddMonths(3 * count);
                    default:
                        return date.AddYears(count);
                }
            }

            private static string Format(DateTime date, DateTimeOptions options)
            {
                string[] formats = { "d", "D", "t", "T", "g", "M", "Y" };
                return date.ToString(formats[(int)options.Format], CultureInfo.CurrentCulture);
            }

            /// <summary>The axis' range when set, else the data's (a single value widened by a unit).</summary>
            private void SetRange(AxisBase axis, List<double> data, Func<object, double> convert, double unit)
            {
                if (axis.Range.MinValue != null && axis.Range.MaxValue != null)
                {
                    Min = convert(axis.Range.MinValue);
                    Max = convert(axis.Range.MaxValue);
                }
                else
                {
                    Min = data.DefaultIfEmpty(0).Min();
                    Max = data.DefaultIfEmpty(unit).Max();
                }

                if (Max <= Min)
                {
                    Max = Min + unit;
                }
            }

            private void NumberTicks()
            {
                double step = Nice((Max - Min) / 6);
                for (double tick = Math.Ceiling(Min / step) * step; tick <= Max + step / 1000; tick += step)
                {
                    Ticks.Add(new KeyValuePair<double, string>(tick, tick.ToString("G6", CultureInfo.CurrentCulture)));
                }
            }

            /// <summary>Ticks every GridSpacing grid units from the range's start, thinned to at most 40.</summary>
            private void DateTicks(AxisBase axis)
            {
                DateTimeMeasurementUnit unit = axis.DateTimeGridAlignment;
                DateTime min = new DateTime((long)Min);
                DateTime max = new DateTime((long)Max);
                double unitTicks = Add(min, unit, 1).Ticks - min.Ticks;
                int spacing = Math.Max(1, (int)axis.GridSpacing);
                spacing *= Math.Max(1, (int)Math.Ceiling((max.Ticks - min.Ticks) / unitTicks / spacing / 40));
                for (DateTime tick = Floor(min, unit); tick <= max; tick = Add(tick, unit, spacing))
                {
                    if (tick >= min)
                    {
                        Ticks.Add(new KeyValuePair<double, string>(tick.Ticks, Format(tick, axis.DateTimeOptions)));
                    }
                }
            }

            private double Transform(double value)
            {
                return Log ? Math.Log(Math.Max(value, Min), LogBase) : value;
            }
        }
    }
}
