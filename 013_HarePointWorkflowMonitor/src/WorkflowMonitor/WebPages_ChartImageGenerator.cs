/*
 * Builds a JPEG chart of workflow event counts for the previous full Monday-to-Monday week in the
 * server's time zone, and exposes it through the public image field. The constructor fixes the
 * week window, sets up the axes, loads event rows from a SharePoint report list and plots them, in
 * that order. The list is chosen from three report lists (minutely, hourly, daily) by how much of
 * the window each one covers. Rows are summed into daily buckets, and zero rows are added at gaps
 * and at the window edges.
 */
using System;
using System.Data;

using System.IO;

using System.Drawing;
using DevExpress.XtraCharts;
using System.Linq;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

using System.Drawing.Imaging;

namespace HarePoint.WorkflowMonitor
{
    /// <summary>
    /// Represent class for crate image of graph controller 
    /// - collect information for graph about events in system
    /// - preper settings for plotter
    /// - genetated info about theme of site
    /// - return image of graph 
    /// </summary>
    partial class ChartImageGenerator
    {
        /// <summary>
        /// Chart contoroller
        /// </summary>
        private ChartControl chart; 
        /// <summary>
        /// Timezone of svr
        /// </summary>
        private SPTimeZone zone;
        /// <summary>
        /// Output image
        /// </summary>
        public Image image;
        /// <summary>
        /// Svr start time 
        /// </summary>
        public DateTime After { get; private set; }
        /// <summary>
        /// Server upper limit time
        /// </summary>
        public DateTime Before { get; private set; }
        /// <summary>
        /// The name of the web application
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Convert svr start time from local to utc
        /// </summary>
        private DateTime AfterUtc { get { return zone.LocalTimeToUTC(After); } }
        /// <summary>
        /// Convert svr stop time from local to utc
        /// </summary>
        private DateTime BeforeUtc { get { return zone.LocalTimeToUTC(Before); } }
        /// <summary>
        /// Construct of chart
        /// </summary>
        /// <param name="name"></param>
        public ChartImageGenerator(string name)
        {
            // Construction does all of the work, so the image is ready as soon as the constructor
            // returns; the chart size set here is the pixel size of the exported image.
            Name = name;
            chart = new ChartControl();
            chart.Width = 1024;
            chart.Height = 768;
            zone = new PropertyCollectionConst().GetSaveProperty().TimeZone;

            // FillChartData later looks up the series named Error, Canceled, Succeeded and Total,
            // so those series must exist on the chart before data is added.
            SeriesCreate();
            
            // Return now date time in server timezone
            DateTime today = zone.UTCToLocalTime(DateTime.UtcNow).Date;

            // Return last monday
            while (today.DayOfWeek != DayOfWeek.Monday)
            {
                // Steps back one day at a time to the most recent Monday, staying on today if
                // today is already Monday; for a Wednesday it steps back two days.
                today = today.AddDays(-1);
            }

            // The window is the full week that ends at the latest Monday midnight, so for a
            // Wednesday run it runs from the Monday nine days back to the Monday two days back.
            DateTime before = today.AddDays(-7);
            After = before;
            Before = today;
            TimeSpanRound interval;
            
            // After and Before must already be set here, because InitAxis and GetGraphData both
            // read them.
            InitAxis(out interval);
            DataTable grf = GetGraphData(interval);
             
            FillChartData(grf);

            // Create image
            using (MemoryStream strm = new MemoryStream())
            {
                chart.ExportToImage(strm, ImageFormat.Jpeg);
                // The stream is rewound so that the image decoder reads the JPEG from its first
                // byte.
                strm.Position = 0;
                using (Image tmp = Bitmap.FromStream(strm))
                {
                    // GDI+ needs the source stream to stay open for a bitmap loaded from it, so
                    // the pixels are copied into a new Bitmap before the stream and the temporary
                    // image are disposed.
                    image = new Bitmap(tmp);
                }
            }
        }

        private DataTable GetGraphData(TimeSpanRound interval)
        {
            // The report lists are read from the first site collection of the Central
            // Administration web application, and the site is disposed once the data table is
            // built.
            using (SPSite site = SPAdministrationWebApplication.Local.Sites[0])
            {
                SPList listM = WebHelper.GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Minutely");
                SPList listH = WebHelper.GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Hourly");
                SPList listD = WebHelper.GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Daily");
                // The result may be null when no list overlaps the window; GetDataFromPlotList
                // then returns an empty table.
                SPList listForPlot = GetListForPlot(listM, listH, listD);
                return GetDataFromPlotList(interval, listForPlot);
            }
        }
        private void InitAxis(out TimeSpanRound interval)
        {
            AxisX axX = (chart.Diagram as XYDiagram).AxisX;
            AxisY axY = (chart.Diagram as XYDiagram).AxisY;

            axX.Label.Angle = 90;

            axX.DateTimeMeasureUnit = DateTimeMeasurementUnit.Minute;
            DateTimeMeasurementUnit dtmu = DateTimeMeasurementUnit.Minute;
            DateTimeFormat format = DateTimeFormat.General;
            // The unit is chosen from the window length: up to 2 hours uses minutes, up to 4 days
            // uses hours, up to 100 days uses days, and anything longer uses months. The fixed
            // 7-day window takes the Day branch with short dates.
            TimeSpan result = Before.Subtract(After);
            if (result <= TimeSpan.FromHours(2))
            {
                dtmu = DateTimeMeasurementUnit.Minute;
                format = DateTimeFormat.ShortTime;
            }
            else
                if (result <= TimeSpan.FromDays(4))
                {
                    dtmu = DateTimeMeasurementUnit.Hour;
                    format = DateTimeFormat.ShortTime;
                }
                else
                    if (result <= TimeSpan.FromDays(100))
                    {
                        dtmu = DateTimeMeasurementUnit.Day;
                        format = DateTimeFormat.ShortDate;
                    }
                    else
                    {
                        dtmu = DateTimeMeasurementUnit.Month;
                        format = DateTimeFormat.ShortDate;
                    }

            // Bucketing is daily whatever grid unit was chosen above, which matches the per-day Y
            // axis title.
            interval = TimeSpanRound.dayly;

            axY.Title.Text = "Number of events per day";

            // Both ends of the axis are floored to the bucket interval so the range lines up with
            // the bucket times.
            axX.Range.SetMinMaxValues(WebHelper.Floor(After, interval), WebHelper.Floor(Before, interval));
            axX.DateTimeGridAlignment = dtmu;
            axX.DateTimeOptions.Format = format;
            axX.DateTimeScaleMode = DateTimeScaleMode.Manual;

            axX.GridSpacing = 1;
            axX.Alignment = AxisAlignment.Zero;
            axX.Tickmarks.CrossAxis = true;
            axX.Tickmarks.MinorVisible = true;
            axY.Title.Visible = true;
        }

        /// <summary>
        /// Theme lookup runs with elevated privileges, so reading the theme file does not depend on
        /// the current user's rights. Colours are applied only when the web has a theme URL and the
        /// theme opens; otherwise the chart keeps its defaults.
        /// </summary>
        private void SetStyleChartForWeb(SPWeb web)
        {
            ThmxTheme webThmxTheme = null;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                string themeUrl = ThmxTheme.GetThemeUrlForWeb(web);
                if (!string.IsNullOrEmpty(themeUrl))
                {
                    webThmxTheme = ThmxTheme.Open(web.Site, themeUrl);
                }
            });

            if (webThmxTheme != null)
            {
                ((XYDiagram)chart.Diagram).DefaultPane.BackColor = webThmxTheme.LightColor2.DefaultColor;
                ((XYDiagram)chart.Diagram).DefaultPane.BorderColor = webThmxTheme.AccentColor1.DefaultColor;
                ((XYDiagram)chart.Diagram).DefaultPane.FillStyle.FillMode = FillMode.Hatch;
                chart.Legend.BackColor = webThmxTheme.LightColor2.DefaultColor;
                chart.Legend.Border.Color = webThmxTheme.DarkColor2.DefaultColor;
                chart.BackColor = webThmxTheme.LightColor1.DefaultColor;
            }
        }
        private SPList GetListForPlot(SPList listM, SPList listH, SPList listD)
        {
            // Each span is the overlap between a list's stored time range and the UTC window, and
            // it is negative when the two do not overlap.
            TimeSpan spanD = SpanOfList(listD, this.AfterUtc, this.BeforeUtc);
            TimeSpan spanH = SpanOfList(listH, this.AfterUtc, this.BeforeUtc);
            TimeSpan spanM = SpanOfList(listM, this.AfterUtc, this.BeforeUtc);
            TimeSpan spanMax = new TimeSpan[] { spanM, spanH, spanD }.Max();
            // A list that is empty or lies wholly outside the window scores TimeSpan.MinValue or a
            // negative span, so null is returned when no list overlaps. When spans tie, the
            // minutely list wins over the hourly list, and the hourly list wins over the daily
            // one.
            if(spanMax >= TimeSpan.Zero)
            {
                if (spanMax == spanM)
                {
                    return listM;
                }
                if(spanMax == spanH)
                {
                    return listH;
                }
                if(spanMax == spanD)
                {
                    return listD;
                }
            }
            return null;
        }

        private static TimeSpan SpanOfList(SPList listD, DateTime afterTime, DateTime beforeTime)
        {
            // MinValue marks an empty list, so it always loses the comparison in GetListForPlot.
            TimeSpan dSpan = TimeSpan.MinValue;
            if (listD.ItemCount > 0)
            {
                // The first item of the default view and the last item returned by GetLastItemView
                // give the list's stored range. Their Time values are treated as UTC.
                DateTime firstItem = DateTime.SpecifyKind((DateTime)listD.GetItems(listD.DefaultView)[0]["Time"], DateTimeKind.Utc);
                DateTime lastItem = DateTime.SpecifyKind((DateTime)WebHelper.GetLastItemView(listD, listD.DefaultView)["Time"], DateTimeKind.Utc);
                DateTime maxDate = new DateTime[] { lastItem, beforeTime }.Min();
                // Overlap is the earlier end minus the later start. For example, a list covering
                // day 3 to day 10 and a window from day 1 to day 8 give 8 − 3 = 5 days.
                dSpan = maxDate.Subtract(new DateTime[] { firstItem, afterTime }.Max());
            }
            return dSpan;
        }

        private DataTable GetDataFromPlotList(TimeSpanRound interval, SPList list)
        {
            DataTable table = CreateDBGraph();
            if (list != null && list.ItemCount > 0)
            {
                // The filter keeps rows whose Time lies inside the UTC window; both bounds are
                // inclusive.
                var events = from record in list.Items.GetDataTable().AsEnumerable()
                             where (record.Field<DateTime>("Time") >= AfterUtc &&
                             record.Field<DateTime>("Time") <= BeforeUtc)
                             select record;

                // Rows are grouped by their time rounded through the server zone to the interval,
                // and the groups are ordered by that key. Each column is summed per group, and the
                // total is the sum of the three sums.
                var group = from record in events
                            group record by WebHelper.RoundUtcLocal((DateTime)record.Field<DateTime>("Time"), zone, interval) into g
                            orderby g.Key
                            select new
                            {
                                time = g.Key,
                                errors = g.Sum(record => record.Field<double>("ErrorOccurred")),
                                cancelled = g.Sum(record => record.Field<double>("Canceled")),
                                succeded = g.Sum(record => record.Field<double>("Completed")),                                                        
                                total = g.Sum(record => record.Field<double>("ErrorOccurred")) + g.Sum(record => record.Field<double>("Canceled")) + g.Sum(record => record.Field<double>("Completed"))
                            };

                foreach (var type in group)
                {
                    table.Rows.Add(type.time, type.errors, type.cancelled, type.succeded, type.total);
                }

                // These are the bucket keys that the first and last buckets would have if data
                // reached both edges of the window.
                DateTime floorAfter = WebHelper.RoundUtcLocal(AfterUtc, zone, interval);
                DateTime floorBefore = WebHelper.RoundUtcLocal(BeforeUtc, zone, interval);

                int num = table.Rows.Count;
                if (num > 0)
                {
                    DataTable temp = CreateDBGraph();
                    // If data starts after the window start, a zero row is added one interval
                    // before the first bucket.
                    if (table.Rows[0].Field<DateTime>("Time") != floorAfter)
                    {
                        temp.Rows.Add(WebHelper.Subtract(group.ElementAt(0).time, interval), 0, 0, 0, 0);
                    }

                    if (num > 1)
                    {
                        for (int i = 1; i < num; i++)
                        {
                            // A gap between neighbouring buckets gets a zero row just after the
                            // earlier bucket and, if different, one just before the later bucket.
                            // Mon and Thu add Tue and Wed; Mon and Wed add only Tue, because Mon+1
                            // equals Wed−1.
                            if (WebHelper.Add(table.Rows[i - 1].Field<DateTime>("Time"), interval) != table.Rows[i].Field<DateTime>("Time"))
                            {
                                temp.Rows.Add(WebHelper.Add(table.Rows[i - 1].Field<DateTime>("Time"), interval), 0, 0, 0, 0);
                                if (WebHelper.Add(table.Rows[i - 1].Field<DateTime>("Time"), interval) != WebHelper.Subtract(table.Rows[i].Field<DateTime>("Time"), interval))
                                    temp.Rows.Add(WebHelper.Subtract(table.Rows[i].Field<DateTime>("Time"), interval), 0, 0, 0, 0);
                            }
                        }
                    }

                    // If data ends before the window end, a zero row is added one interval after
                    // the last bucket.
                    if (table.Rows[num - 1].Field<DateTime>("Time") != floorBefore)
                    {
                        temp.Rows.Add(WebHelper.Add(table.Rows[num - 1].Field<DateTime>("Time"), interval), 0, 0, 0, 0);
                    }
                    // The table has no primary key, so Merge appends the zero rows after the data
                    // rows, and the table is no longer in time order.
                    table.Merge(temp);
                }
            }
            return table;
        }

        private DataTable CreateDBGraph()
        {
            // The column order here must match the argument order of every Rows.Add call: time,
            // errors, cancelled, completed, total.
            return new DataTable()
            {
                Columns =
                {
                    { "Time", typeof(DateTime) },
                    { "Error", typeof(double) },
                    { "Canceled", typeof(double) },
                    { "Completed", typeof(double) },
                    { "Total", typeof(double) },
                }
            };
        }


        private void FillChartData(DataTable tData)
        {
            foreach (DataRow row in tData.Rows)
            {
                // Bucket times come back without a kind, so they are marked as UTC before being
                // converted to server-local time. This puts each point on the same clock as the
                // axis range, which was built from the local After and Before values.
                DateTime utc = DateTime.SpecifyKind(row.Field<DateTime>("Time"), DateTimeKind.Utc);
                DateTime local = zone.UTCToLocalTime(utc);
                chart.Series["Error"].Points.Add(new SeriesPoint(local, new double[] { row.Field<double>("Error") }));
                chart.Series["Canceled"].Points.Add(new SeriesPoint(local, new double[] {row.Field<double>("Canceled")}));
                // The table's Completed column feeds the series named Succeeded.
                chart.Series["Succeeded"].Points.Add(new SeriesPoint(local, new double[] { row.Field<double>("Completed") }));
                chart.Series["Total"].Points.Add(new SeriesPoint(local, new double[] { row.Field<double>("Total") }));
            }
        }
    }
}
