/*
 * A SharePoint layouts page that charts workflow performance counters from the farm's servers in a
 * DevExpress chart inside an UpdatePanel, sampled by an AJAX timer. Page_Load builds the toolbar,
 * may redirect, and rebuilds the counter collection from view state on every request; the first
 * request also sets up the chart, the check lists, the theme and the timer. Each tick appends a
 * sample to a DataTable kept as XML in ViewState["db"], then sums rows per timestamp over the
 * selected servers inside the visible time window and plots one point per series. Dropdown choices
 * persist between visits as list indices in a cookie.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Microsoft.SharePoint;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using System.Data;
using Microsoft.SharePoint.Utilities;

namespace HarePoint.WorkflowMonitor.Layouts.WorkflowMonitor
{
    public partial class WFMPerfomanceChart : LayoutsPageBase
    {
        private WorkflowPerfomanceCountersCollection collection;

        protected void Page_PreRender(object sender, EventArgs e)
        {
            // The chart is never smaller than 500x500: a hidden-field width of "320" gives 500,
            // and "812.5" gives 812 after the cast; an empty or non-numeric value makes
            // Double.Parse throw.
            var witdh = Double.Parse(chartWidth.Value);
            var height = Double.Parse(chartHeight.Value);
            Chart1.Width = (int)new[] { witdh, 500.0 }.Max();
            Chart1.Height = (int)new[] { height, 500.0 }.Max();        
        }
        protected void Page_Load(object sender, EventArgs e)
        {
            ScriptManager scriptManager = ScriptManager.GetCurrent(Page);
            // The timeout is in seconds, so 86400 allows a partial postback to run for a full day.
            scriptManager.AsyncPostBackTimeout = 86400;

            chartWidth.EnableViewState = true;
            chartHeight.EnableViewState = true;
            // The size is reapplied whenever the panel renders, which covers partial postbacks
            // from the timer.
            UpdatePanel1.PreRender += new EventHandler(UpdatePanel1_PreRender);

           
            // One toolbar button is added per entry in Globals.pages; the settings page also gets
            // a Source parameter holding the encoded URL of this page.
            foreach (var page in Globals.pages)
            {
                var btn = (ToolBarButton)Page.LoadControl("~/_controltemplates/ToolBarButton.ascx");
                btn.Text = page.Name;
                btn.ImageUrl = page.ImageURL;
                btn.ToolTip = page.Name;
                var url = page.URL;
                if (url == "/_admin/HarePoint/wfmsetting.aspx")
                {
                    url += String.Format("?Source={0}", Server.UrlEncode(Page.Request.Url.ToString()));
                }
                btn.NavigateUrl = url;
                ((ToolBar)actionBar).RightButtons.Controls.Add(btn);
            }

         
            // Unboxing to bool throws if the property is absent; when it is true, Redirect ends
            // the response, so nothing below runs.
            bool isAdmin = (bool)SPAdministrationWebApplication.Local.Properties["Welcome"];
            if (isAdmin)
            {
                Page.Response.Redirect("/_admin/HarePoint/WFMLogManager.aspx");
            }

            // The collection is rebuilt before any event handler runs, because the tick and
            // selection handlers read it or the ViewState it writes.
            InitPerfomanceCollection();

            // ReadCookies must run before Action, because Action calls InitAxis, which reads the
            // duration index the cookie may have restored.
            if (!Page.IsPostBack)
            {
                ReadCookies();
                InitChart();
                InitCheckCounterList();
                SeriesCreate();
                InitTheme();
                Action();
            }
        }

        protected void durationTimeSpan_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only the axis window changes here; new points arrive on the next tick.
            InitAxis();
            UpdatePanel1.Update();
        }
       
        protected void updateTimeSpan_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The list values are milliseconds, so "5000" sets a 5-second tick.
            timerUpdate.Interval = int.Parse(updateTimeSpan.SelectedValue);
            UpdatePanel1.Update();
        }

        /// <summary>
        /// The values are timer intervals in milliseconds; index 1 (5 seconds) is the default until
        /// ReadCookies overrides it.
        /// </summary>
        protected void updateTimeSpan_Init(object sender, EventArgs e)
        {
            ((DropDownList)sender).Items.AddRange(new []{ new ListItem("1 second", "1000"), 
                                                              new ListItem("5 second", "5000"), 
                                                              new ListItem("15 second", "15000"), 
                                                              new ListItem("30 second", "30000"), 
                                                              new ListItem("1 minute", "60000")});
            ((DropDownList)sender).SelectedIndex = 1;
        }

        /// <summary>
        /// The values are window lengths in seconds, parsed by InitAxis; index 1 (5 minutes) is the
        /// default.
        /// </summary>
        protected void durationTimeSpan_Init(object sender, EventArgs e)
        {
            ((DropDownList)sender).Items.AddRange(new []{ new ListItem("1 minute", "60"), 
                                                              new ListItem("5 minutes", "300"), 
                                                              new ListItem("15 minutes", "900"), 
                                                              new ListItem("30 minutes", "1800"),
                                                              new ListItem("1 hour", "3600"),});
            ((DropDownList)sender).SelectedIndex = 1;
        }

        protected void counterCheck_SelectedIndexChanged(object sender, EventArgs e)
        {
            ChartUpdate();
        }

        void InitCheckCounterList()
        {
            // Contains compares items by text and value; new ListItem(text) and Items.Add(string)
            // both use the text as the value, so each server and counter name is listed once.
            foreach (WorkflowPerfomanceCounters collec in collection)
            {
                if (!machineCheck.Items.Contains(new ListItem(collec.ServerName)))
                {
                    machineCheck.Items.Add(collec.ServerName);
                }

                foreach (WorkflowPerfomanceValue counter in collec)
                {
                    if (!counterCheck.Items.Contains(new ListItem(counter.Name)))
                    {
                        counterCheck.Items.Add(counter.Name);
                    }
                }
            }
            // All is used only for its side effect: the lambda always returns true, so every item
            // is visited and checked.
            counterCheck.Items.Cast<ListItem>().All(counter => { counter.Selected = true; return true; });
            machineCheck.Items.Cast<ListItem>().All(counter => { counter.Selected = true; return true; });
        }

        protected void machineCheck_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The stored samples are replotted with the new server filter, without taking a new
            // sample.
            var zone = new PropertyCollectionConst().GetSaveProperty().TimeZone;
            
            SeriesCreate();
            
            var db = RestoreDB(ViewState["db"]);
            ViewState["db"] = SaveDB(db);
            var aggreDb = Aggregate(db);

            foreach (DataRow record in aggreDb.Rows)
            {
                // Stored times are treated as UTC and converted to the configured zone, matching
                // the local-time axis range.
                var time = DateTime.SpecifyKind(record.Field<DateTime>("Time"), DateTimeKind.Utc);
                DateTime localtime = zone.UTCToLocalTime(time);

                foreach (DevExpress.XtraCharts.Series series in Chart1.Series)
                {
                    // Each series name must equal an aggregate column name, because
                    // Field<int>(series.Name) looks the column up by that name.
                    series.Points.Add(new DevExpress.XtraCharts.SeriesPoint(localtime, new double[] { record.Field<int>(series.Name) }));
                }
            }
            ChartUpdate();
        }

        void InitPerfomanceCollection()
        {
            var serializer = new XmlSerializer(typeof(WorkflowPerfomanceCountersCollection));
            // With no saved state (first request, or after Action cleared it), the collection is
            // built from the farm's servers; otherwise it is deserialized and UpdateCollection is
            // called. Either way it is serialized back so the next postback can restore it.
            if (ViewState["Counters"] == null)
            {                
                collection = new WorkflowPerfomanceCountersCollection(SPFarm.Local.Servers);
            }
            else
            {
                 collection = serializer.Deserialize(new StringReader(ViewState["Counters"].ToString())) as WorkflowPerfomanceCountersCollection;
                 collection.UpdateCollection();
            }
           
            var sb = new StringBuilder();
            serializer.Serialize(new StringWriter(sb),collection);
            ViewState["Counters"] = sb;
        }
       
        private void UpdatePanel1_PreRender(object sender, EventArgs e)
        {
            var witdh = double.Parse(chartWidth.Value);
            var height = double.Parse(chartHeight.Value);
            Chart1.Width = (int)new[] { witdh, 500.0 }.Max();
            Chart1.Height = (int)new[] { height, 500.0 }.Max();
        }
        
        private void InitChart()
        {
            var properties = new PropertyCollection().GetSaveProperty();
            Chart1.AppearanceName = properties.StyleName;
            Chart1.BorderOptions.Visible = false;
            Chart1.EnableViewState = true;
            Chart1.Legend.Visible = false;
        }

        private void InitAxis()
        {
            var zone = new PropertyCollectionConst().GetSaveProperty().TimeZone;
            var now = DateTime.UtcNow;
            // For example, a duration of "300" gives a window from five minutes ago to now, both
            // converted to local time.
            var timelength = TimeSpan.FromSeconds(int.Parse(durationTimeSpan.SelectedValue));

            var axisX = ((DevExpress.XtraCharts.XYDiagram)Chart1.Diagram).AxisX;
            var axisY = ((DevExpress.XtraCharts.XYDiagram)Chart1.Diagram).AxisY;
                        
            axisX.Label.Angle = 90;
            axisX.DateTimeMeasureUnit = DevExpress.XtraCharts.DateTimeMeasurementUnit.Second;           
            var dateTimeMeasurementUnit = DevExpress.XtraCharts.DateTimeMeasurementUnit.Second;
            var dateTimeFormat = DevExpress.XtraCharts.DateTimeFormat.LongTime;
            axisY.Title.Visible = false;
           
            // Aggregate filters rows against these local-time bounds, so both must use the same
            // zone conversion.
            axisX.Range.SetMinMaxValues(zone.UTCToLocalTime(now.Subtract(timelength)), zone.UTCToLocalTime(now));
            axisX.DateTimeGridAlignment = dateTimeMeasurementUnit;
            axisX.DateTimeOptions.Format = dateTimeFormat;
            axisX.DateTimeScaleMode = DevExpress.XtraCharts.DateTimeScaleMode.Manual;
            axisX.GridSpacing = 1;
            axisX.Alignment = DevExpress.XtraCharts.AxisAlignment.Zero;
            axisX.Tickmarks.CrossAxis = true;
            axisX.Tickmarks.MinorVisible = true;
        }
        
        private void InitTheme()
        {
            ThmxTheme theme = null;
            // The theme is read inside the elevated delegate and captured by the closure, while
            // the colors are applied outside it.
            SPSecurity.RunWithElevatedPrivileges(delegate() {

                SPWeb web = SPContext.Current.Web;
                string themeUrlForWeb = ThmxTheme.GetThemeUrlForWeb(web);
                if (!string.IsNullOrEmpty(themeUrlForWeb))
                {
                    theme = ThmxTheme.Open(web.Site, themeUrlForWeb);
                }

            });

            // Without a theme, the check lists get fixed colors and the chart keeps its appearance
            // style.
            if (theme != null)
            {
                ((DevExpress.XtraCharts.XYDiagram2D)Chart1.Diagram).DefaultPane.BackColor = theme.LightColor2.DefaultColor;

                ((DevExpress.XtraCharts.XYDiagram2D)Chart1.Diagram).DefaultPane.BorderColor = theme.AccentColor1.DefaultColor;

                ((DevExpress.XtraCharts.XYDiagram2D)Chart1.Diagram).DefaultPane.FillStyle.FillMode =  DevExpress.XtraCharts.FillMode.Hatch;

                // Give the legend the same background color as the interior area of the chart.
                Chart1.Legend.BackColor = theme.LightColor2.DefaultColor;

                Chart1.Legend.Border.Color = theme.DarkColor2.DefaultColor;

                Chart1.BackColor = theme.LightColor1.DefaultColor;
                
                counterCheck.BackColor=machineCheck.BackColor = theme.LightColor2.DefaultColor;
                
                counterCheck.BorderColor=machineCheck.BorderColor = theme.DarkColor2.DefaultColor;
            }
            else
            {              
               counterCheck.BackColor=machineCheck.BackColor = System.Drawing.Color.FromName("#F2F2F2");
              
               counterCheck.BorderColor =machineCheck.BorderColor = System.Drawing.Color.LightGray;
            }
            // The border width is set in both branches.
            counterCheck.BorderWidth = machineCheck.BorderWidth = 1;

        }
        
        /// <summary>
        /// Redisplays the series, refreshes the panel and rewrites the cookie.
        /// </summary>
        private void ChartUpdate()
        {
            SeriesDisplay();
            UpdatePanel1.Update();
            SaveCookies();
        }

        protected void bRefresh_Click(object sender, EventArgs e)
        {
            Action();
        }

        void Action()
        {
            // Restarts sampling: the timer is re-armed, stored samples are dropped, and clearing
            // Counters makes the next request rebuild the collection from the farm.
            timerUpdate.Enabled = true;
            timerUpdate.Interval = int.Parse(updateTimeSpan.SelectedValue);           
            UpdatePanel1.Update();
            ViewState["db"] = null;
            ViewState["Counters"] = null;
            SeriesCreate();
            InitAxis();
        }

        protected void timerUpdate_OnTick(object sender, EventArgs e)
        {
            // Each tick recreates the series and slides the axis window to end at now before the
            // accumulated samples are plotted.
            try
            {
                var zone = new PropertyCollectionConst().GetSaveProperty().TimeZone;               
                var now = DateTime.UtcNow;
                SeriesCreate();
                InitAxis();
                var db = RestoreDB(ViewState["db"]);
                // db is passed by ref, so the call may replace the table instance that is then
                // saved.
                collection.AddToDataSet(ref db, now);
                ViewState["db"] = SaveDB(db);
                var aggreDb = Aggregate(db);

                foreach (DataRow record in aggreDb.Rows)
                {
                    DateTime time = DateTime.SpecifyKind(record.Field<DateTime>("Time"),DateTimeKind.Utc);
                    DateTime localTime = zone.UTCToLocalTime(time);

                    foreach (DevExpress.XtraCharts.Series series in Chart1.Series)
                    {
                        double val = record.Field<int>(series.Name);
                        series.Points.Add(new DevExpress.XtraCharts.SeriesPoint(localTime, new double[] { val }));
                    }
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                // The finally block still writes the cookie when the tick fails, because any
                // exception above is caught and ignored.
                SaveCookies();
            }
        }

        /// <summary>
        /// Sums each counter per exact timestamp over the checked servers whose rows fall inside
        /// the axis window; two servers sampled at the same time with Created values 3 and 4
        /// produce one row with 7.
        /// </summary>
        DataTable Aggregate(DataTable dt)
        {            
            var axisX = ((DevExpress.XtraCharts.XYDiagram)Chart1.Diagram).AxisX;
            var zone = new PropertyCollectionConst().GetSaveProperty().TimeZone;

            var array = (from @record in dt.AsEnumerable()
                         let time = @record.Field<DateTime>("Time")
                         where machineCheck.Items.FindByText(@record.Field<string>("ServerName")).Selected && ((DateTime)axisX.Range.MinValue <= zone.UTCToLocalTime(time) && zone.UTCToLocalTime(time) <= (DateTime)axisX.Range.MaxValue)
                         group @record by time into g
                         select new { 
                            Time = g.Key,
                            WorkflowsAborted = g.Sum(@record =>@record.Field<int>("Workflows Aborted")),
                            WorkflowsCompleted = g.Sum(@record => @record.Field<int>("Workflows Completed")),
                            WorkflowsCreated = g.Sum(@record => @record.Field<int>("Workflows Created")),
                            WorkflowsLoaded = g.Sum(@record =>@record.Field<int>("Workflows Loaded")),
                            WorkflowsPersisted = g.Sum(@record => @record.Field<int>("Workflows Persisted")),
                            WorkflowsSuspended = g.Sum(@record=>@record.Field<int>("Workflows Suspended")),
                            WorkflowsTerminated = g.Sum(@record =>@record.Field<int>("Workflows Terminated")),
                            WorkflowsUnloaded = g.Sum(@record =>@record.Field<int>("Workflows Unloaded"))            
                         });

            var aggregateDb = CreateAggregateDB();
            foreach (var record in array)
            {
                // The value order must match the column order set in CreateAggregateDB.
                aggregateDb.Rows.Add(new object[] { record.Time, record.WorkflowsAborted, record.WorkflowsCompleted, record.WorkflowsCreated, record.WorkflowsLoaded, record.WorkflowsPersisted, record.WorkflowsSuspended, record.WorkflowsTerminated, record.WorkflowsUnloaded });
            }
            // GroupBy keeps groups in order of first appearance, so rows stay in sample order,
            // which the zero-row trimming depends on.
            RemoveNotNecessaryZeroRow(aggregateDb);

            return aggregateDb;
        }

        void RemoveNotNecessaryZeroRow(DataTable aggregateDT)
        {
            // Indices are collected before any removal and then removed from highest to lowest, so
            // earlier indices stay valid. For five all-zero rows, indices 1, 2 and 3 are removed,
            // leaving rows 0 and 4, which keep the ends of a flat stretch.
            Enumerable.Range(0, aggregateDT.Rows.Count)
           .Where(ind => IsTrioZeroRow(aggregateDT, ind))
           .Reverse()
           .ToList()
           .ForEach(ind => aggregateDT.Rows.RemoveAt(ind));
        }

        bool IsZeroRow(DataRow row)
        {
            // OfType<int> skips the DateTime column, so only the counter values are tested.
            return !row.ItemArray.OfType<int>().Any(col => col!=0);
        }

        bool IsTrioZeroRow(DataTable dt, int ind)
        {
            // The first and last rows are never removed, and a table with fewer than three rows is
            // left unchanged.
            if (ind < 1 || ind > dt.Rows.Count - 2)
            {
                return false;
            }

            return IsZeroRow(dt.Rows[ind - 1]) && IsZeroRow(dt.Rows[ind + 1]) && IsZeroRow(dt.Rows[ind]);
        }
       
        /// <summary>
        /// These column names must match the names summed in Aggregate and the series names used
        /// when plotting.
        /// </summary>
        private DataTable CreateAggregateDB()
        {
            return new DataTable() {
                 Columns = { {"Time",typeof(DateTime)},
                                {"Workflows Aborted",typeof(int)},
                                {"Workflows Completed",typeof(int)},
                                {"Workflows Created",typeof(int)},
                                {"Workflows Loaded",typeof(int)},
                                {"Workflows Persisted",typeof(int)},
                                {"Workflows Suspended",typeof(int)},
                                {"Workflows Terminated",typeof(int)},
                                {"Workflows Unloaded",typeof(int)}}};
        }
        
        /// <summary>
        /// WriteXml(XmlWriter) writes data without a schema, so RestoreDB reads it into a table
        /// already built by CreateDB.
        /// </summary>
        string SaveDB(DataTable dt)
        {
            var sb = new System.Text.StringBuilder();
            using (var output = XmlWriter.Create(sb))
            {
                dt.WriteXml(output);
            }

            return sb.ToString();
        }

        /// <summary>
        /// A null view-state entry yields the empty table from CreateDB.
        /// </summary>
        DataTable RestoreDB(object obj)
        {
            var dt = WorkflowPerfomanceCountersCollection.CreateDB();
           
            if (obj != null)
            {
                var value = (string)obj;

                using (var reader = XmlReader.Create(new System.IO.StringReader(value.ToString())))
                {
                    dt.ReadXml(reader);
                }
            }
            return dt;
        }

        private void ReadCookies()
        {
            // The cookie holds dropdown indices, not values; a non-numeric index or one past the
            // end of the list is ignored.
            HttpCookie cookie = Request.Cookies["userFiltersPerfomance"];

            if (cookie != null)
            {
                int updateInterval = 0;

                if (Int32.TryParse(cookie["updateTimeSpan"], out updateInterval))
                {
                    if (updateTimeSpan.Items.Count > updateInterval)
                    {
                        updateTimeSpan.SelectedIndex = updateInterval;
                    }
                }

                updateInterval = 0;

                if (Int32.TryParse(cookie["durationTimeSpan"], out updateInterval))
                {
                    if (durationTimeSpan.Items.Count > updateInterval)
                    {
                        durationTimeSpan.SelectedIndex = updateInterval;
                    }
                }

            }
        }
        
       private void SaveCookies()
        {
            // The cookie is rewritten on every tick and chart update, and each write moves its
            // expiry five days ahead.
            HttpCookie cookie = new HttpCookie("userFiltersPerfomance");
            cookie["updateTimeSpan"] = updateTimeSpan.SelectedIndex.ToString();
            cookie["durationTimeSpan"] = durationTimeSpan.SelectedIndex.ToString();
            cookie.Expires = DateTime.Now.AddDays(5);
            System.Web.HttpContext.Current.Response.Cookies.Add(cookie);
        }

        protected void activateRefresh_Click(object sender, EventArgs e)
        {
            ChartUpdate();
        }

        protected void activateReboot_Click(object sender, EventArgs e)
        {
            Action();
        }
    }
}
