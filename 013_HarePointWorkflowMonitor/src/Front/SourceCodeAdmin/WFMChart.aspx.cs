/*
 * Builds a SharePoint Central Administration page that plots workflow outcome counts over time
 * (error, canceled, completed and their total) on a DevExpress chart. On a first request it fills
 * the period list, date pickers and chart defaults, then restores the filter cookie. It then
 * either shows error codes carried in the query string over an empty one-day axis, or calls Action
 * to plot. Action reads three report lists kept at minute, hour and day granularity and picks the
 * one that overlaps the chosen range most. GetData sums that list's rows into buckets whose size
 * InitAxis chooses. Failures are packed into the query string and the page redirects to itself,
 * and each run of Action writes the filters back to the cookie.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using DevExpress.XtraCharts;
using System.Data;
using System.Diagnostics;

namespace HarePoint.WorkflowMonitor.Admin.HarePoint
{
    public partial class WFMChart : LayoutsPageBase
    {
        /// <summary>
        /// Sizes the chart from hidden fields filled on the client, with a floor of 500 for each
        /// side. A width of "320" gives 500, and "812.6" gives 812 because the cast truncates.
        /// double.Parse throws if a field holds no number.
        /// </summary>
        protected void Page_PreRender(object sender, EventArgs e)
        {
            var chartWi = double.Parse(chartWidth.Value);
            var chartHe = double.Parse(chartHeight.Value);

            Chart1.Width = (int)new[] { chartWi, 500 }.Max();
            Chart1.Height = (int)new[] { chartHe, 500 }.Max();
        }

        protected void Page_Load(object sender, EventArgs e)
        {           
            // 24 * 60 * 60 = 86400 seconds, so a partial postback may run for up to a day before
            // the script manager gives up.
            ScriptManager.GetCurrent(this).AsyncPostBackTimeout = 24 * 60 * 60;
            chartWidth.EnableViewState = true;
            chartHeight.EnableViewState = true;

            // Handlers added in code are not kept across requests, so the same sizing for partial
            // updates of the chart panel is hooked up again on every load.
            UpdatePanel1.PreRender += new EventHandler(UpdatePanel1_PreRender);

            // Create a toolbar menu
            foreach (var curPage in Globals.pages)
            {
                // Adds one toolbar button for each entry in Globals.pages, each loaded as its own
                // user control.
                var tBB = (ToolBarButton)Page.LoadControl("~/_controltemplates/ToolBarButton.ascx");
                tBB.Text = curPage.Name;
                tBB.ImageUrl = curPage.ImageURL;
                tBB.ToolTip = curPage.Name;

                var url = curPage.URL;
                // Only the settings page gets a Source parameter, which carries the URL-encoded
                // address of this page.
                if (url == @"/_admin/HarePoint/wfmsetting.aspx")
                {
                    url += string.Format("?Source={0}", Server.UrlEncode(Page.Request.Url.ToString()));
                }

                tBB.NavigateUrl = url;
                ((ToolBar)actionBar).RightButtons.Controls.Add(tBB);
            }

            // The property must exist and hold a bool for this unboxing cast. When it is true the
            // user is sent to the log manager, and Redirect ends the response here.
            if ((bool)SPAdministrationWebApplication.Local.Properties["Welcome"])
            {
                Page.Response.Redirect(@"/_admin/HarePoint/WFMLogManager.aspx");
            }
            var admApp = SPAdministrationWebApplication.Local;

            // Setup runs only on the first request, and postbacks keep control values through view
            // state. ReadCookies runs after the Init calls, so saved filters overwrite the
            // defaults they set.
            if (!Page.IsPostBack)
            {
                // Initialize a drop-down list with specified periods of view
                InitViewPeriod();

                // Initialize DateTime controls 
                InitDateTimeControls();

                // Initialize defaults for chart
                InitChart();

                // Read cookies
                ReadCookies();

                // The part before the first colon is the selected workflow type. Type "2" rows
                // carry an empty list ID (see Condition), so the list filter is labelled as not
                // applicable.
                var iht = CascadingDropDown6.SelectedValue.Split(':').First();
                if (iht == "2")
                {
                    CascadingDropDown4.PromptText = HttpContext.GetGlobalResourceObject("HPWFMPage", "NotApplicableText").ToString();
                }

                // checks the parameters and if the parameters are not then plot
                if (Request.QueryString.Count > 0 && Request.QueryString[0] == "error")
                {
                    // Index 0 holds the "error" flag, and every later value is an error code that
                    // MyErrors.Text turns into a red status message. This matches the
                    // field1=error&field2=… URL built in Action's catch block.
                    for (int i = 1; i < Request.QueryString.Count; i++)
                    {
                        MessageControl.AddStatus(HttpContext.GetGlobalResourceObject("HPWFMPage", "StatusErrorTitle").ToString(),
                            MyErrors.Text(Request.QueryString[i]), SPPageStatusColor.Red);
                    }

                    // Required only as the out argument of InitAxis, and not read afterwards.
                    TimeSpanRound r;

                    // Draws empty series over the last day in the configured time zone. Returning
                    // here skips Action, whose redirect to the bare page URL on an error query
                    // string would replace this page and its messages.
                    var zone = new PropertyCollectionConst().GetSaveProperty().TimeZone;
                    SeriesCreate();
                    InitAxis(zone.UTCToLocalTime(DateTime.UtcNow.AddDays(-1)),
                             zone.UTCToLocalTime(DateTime.UtcNow), out r);

                    return;
                }
                // plot
                Action();
            }
        }

        /// <summary>
        /// Applies the same 500-minimum sizing as Page_PreRender when only the chart's update panel
        /// is re-rendered.
        /// </summary>
        private void UpdatePanel1_PreRender(object sender, EventArgs e)
        {
            var chartWi = double.Parse(chartWidth.Value);
            var chartHe = double.Parse(chartHeight.Value);

            Chart1.Width = (int)new[] { chartWi, 500 }.Max();
            Chart1.Height = (int)new[] { chartHe, 500 }.Max();
        }

        /// <summary>
        /// Moves the start picker one month back from its current value and sets the end picker to
        /// the current local time. Each value is then reduced by its minute modulo 5, and for the
        /// end picker that minute is read before the new value is assigned.
        /// </summary>
        private void InitDateTimeControls()
        {
            int m;

            var propeties = new PropertyCollectionConst().GetSaveProperty();
            var now = propeties.TimeZone.UTCToLocalTime(DateTime.UtcNow);

            // Example: a start of 14:37 becomes the same time one month earlier, then 37 % 5 = 2
            // minutes less, giving 14:35.
            m = after.SelectedDate.Minute;
            after.SelectedDate = after.SelectedDate.AddMonths(-1);
            after.SelectedDate = after.SelectedDate.AddMinutes(-1 * (m % 5));

            m = before.SelectedDate.Minute;
            before.SelectedDate = now;
            before.SelectedDate = before.SelectedDate.AddMinutes(-1 * (m % 5));
        }

        /// <summary>
        /// The item values are the exact keys that GetAfterTime and GetBeforeTime switch on, and
        /// case matters: "Hourly" and "Daily" are capitalised while the others are lower case.
        /// </summary>
        private void InitViewPeriod()
        {
            ddlPeriodView.Items.Add(new ListItem(HttpContext.GetGlobalResourceObject("HPWFMPage", "DDLViewPeriodCustom").ToString(), "custom"));
            ddlPeriodView.Items.Add(new ListItem(HttpContext.GetGlobalResourceObject("HPWFMPage", "DDLViewPeriodHourly").ToString(), "Hourly"));
            ddlPeriodView.Items.Add(new ListItem(HttpContext.GetGlobalResourceObject("HPWFMPage", "DDLViewPeriodDayly").ToString(), "Daily"));
            ddlPeriodView.Items.Add(new ListItem(HttpContext.GetGlobalResourceObject("HPWFMPage", "DDLViewPeriodWeekly").ToString(), "weekly"));
            ddlPeriodView.Items.Add(new ListItem(HttpContext.GetGlobalResourceObject("HPWFMPage", "DDLViewPeriodMonthly").ToString(), "monthly"));
            ddlPeriodView.Items.Add(new ListItem(HttpContext.GetGlobalResourceObject("HPWFMPage", "DDLViewPeriodHalfyearly").ToString(), "halfyearly"));
        }

        /// <summary>
        /// Applies the saved style name as the chart's appearance and hides its border; these
        /// settings persist through view state.
        /// </summary>
        private void InitChart()
        {
            var property = new PropertyCollection().GetSaveProperty();

            // Specify a chart color scheme
            Chart1.AppearanceName = property.StyleName;

            // Border hide to chart
            Chart1.BorderOptions.Visible = false;

            // EnableViewState
            Chart1.EnableViewState = true;
        }

        /// <summary>
        /// Shows or hides each series by its matching checkbox. The names must equal those Action
        /// adds points to, and any series with another name keeps its current visibility.
        /// </summary>
        private void SeriesDisplay()
        {
            foreach (Series s in Chart1.Series)
            {
                switch (s.Name)
                {
                    case "Total":
                        s.Visible = totalCheck.Checked;
                        break;
                    case "Succeeded":
                        s.Visible = complCheck.Checked;
                        break;
                    case "Error":
                        s.Visible = errorCheck.Checked;
                        break;
                    case "Canceled":
                        s.Visible = cancCheck.Checked;
                        break;
                }
            }
        }

        /// <summary>
        /// Restyles the chart already loaded, applying series visibility and the base-2 log scale,
        /// without querying the lists again. It then saves the filters to the cookie.
        /// </summary>
        private void ChartUpdate()
        {
            // Update Series
            SeriesDisplay();

            var dateAxis = ((XYDiagram)Chart1.Diagram).AxisX;
            var valueAxis = ((XYDiagram)Chart1.Diagram).AxisY;
            valueAxis.Logarithmic = logCheck.Checked;
            valueAxis.LogarithmicBase = 2.0;

            // Create Cookies
            SaveCookies();
        }

        /// <summary>
        /// Sets the x-axis range and its labelling for a local time range, and returns through
        /// interval the bucket size GetData groups by. Grid units and bucket sizes use separate
        /// thresholds. Grid: up to 2 h minutes, up to 4 days hours, up to 100 days days, otherwise
        /// months. Buckets: up to 12 h per minute, up to 31 days per hour, up to 730 days per day,
        /// otherwise per month. A 3-day range gets an hourly grid with short-time labels and hourly
        /// buckets.
        /// </summary>
        private void InitAxis(DateTime afterTime, DateTime beforeTime, out TimeSpanRound interval)
        {
            var dateAxis = ((XYDiagram)Chart1.Diagram).AxisX;
            var valueAxis = ((XYDiagram)Chart1.Diagram).AxisY;

            ThmxTheme webThmxTheme = null;
            // Reads the current web's theme under elevated privileges, assigning the captured
            // variable. Without a theme URL it stays null and the chart keeps its appearance
            // colours.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                var curWeb = SPContext.Current.Web;
                string themeUrl = ThmxTheme.GetThemeUrlForWeb(curWeb);
                if (!string.IsNullOrEmpty(themeUrl))
                    webThmxTheme = ThmxTheme.Open(curWeb.Site, themeUrl);
            });

            if (webThmxTheme != null)
            {
                ((XYDiagram2D)Chart1.Diagram).DefaultPane.BackColor = webThmxTheme.LightColor2.DefaultColor;
                ((XYDiagram2D)Chart1.Diagram).DefaultPane.BorderColor = webThmxTheme.AccentColor1.DefaultColor;
                ((XYDiagram2D)Chart1.Diagram).DefaultPane.FillStyle.FillMode = DevExpress.XtraCharts.FillMode.Solid;
                
                Chart1.Legend.BackColor = webThmxTheme.LightColor2.DefaultColor;

                Chart1.Legend.Border.Color = webThmxTheme.DarkColor2.DefaultColor;
                
                Chart1.BackColor = webThmxTheme.LightColor1.DefaultColor;
            }

            // Set time mesaure unit
            dateAxis.Label.Angle = 90;
            // The measure unit stays at minutes for every range, and only grid alignment and label
            // format change below.
            dateAxis.DateTimeMeasureUnit = DateTimeMeasurementUnit.Minute;
            var DTGraph = DateTimeMeasurementUnit.Minute;
            var DTScale = DateTimeFormat.General;

            // This is negative when beforeTime precedes afterTime. Action only passes a positive
            // range or a fixed one-day range.
            var span = beforeTime.Subtract(afterTime);

            if (span <= TimeSpan.FromHours(2))
            {
                DTGraph = DateTimeMeasurementUnit.Minute;
                DTScale = DateTimeFormat.ShortTime;
            }
            else if (span <= TimeSpan.FromDays(4))
            {
                DTGraph = DateTimeMeasurementUnit.Hour;
                DTScale = DateTimeFormat.ShortTime;
            }
            else if (span <= TimeSpan.FromDays(100))
            {
                DTGraph = DateTimeMeasurementUnit.Day;
                DTScale = DateTimeFormat.ShortDate;
            }
            else
            {
                DTGraph = DateTimeMeasurementUnit.Month;
                DTScale = DateTimeFormat.ShortDate;
            }

            // Both ends are floored with the same interval GetData groups rows by, so the axis
            // limits fall on bucket boundaries. The y-axis title names the bucket unit.
            if (span <= TimeSpan.FromHours(12))
            {
                interval = TimeSpanRound.minutly;
                afterTime = afterTime.Floor(interval);
                beforeTime = beforeTime.Floor(interval);
                valueAxis.Title.Text = HttpContext.GetGlobalResourceObject("HPWFMPage", "ChartAxisYTitleMin").ToString();
            }
            else if (span <= TimeSpan.FromDays(31))
            {
                interval = TimeSpanRound.hourly;
                afterTime = afterTime.Floor(interval);
                beforeTime = beforeTime.Floor(interval);
                valueAxis.Title.Text = HttpContext.GetGlobalResourceObject("HPWFMPage", "ChartAxisYTitleHour").ToString();
            }
            else if (span <= TimeSpan.FromDays(730))
            {
                interval = TimeSpanRound.dayly;
                afterTime = afterTime.Floor(interval);
                beforeTime = beforeTime.Floor(interval);
                valueAxis.Title.Text = HttpContext.GetGlobalResourceObject("HPWFMPage", "ChartAxisYTitleDay").ToString();
            }
            else
            {
                interval = TimeSpanRound.monthly;
                afterTime = afterTime.Floor(interval);
                beforeTime = beforeTime.Floor(interval);
                valueAxis.Title.Text = HttpContext.GetGlobalResourceObject("HPWFMPage", "ChartAxisYTitleMon").ToString();
            }

            // The range is in local time, and Action converts the UTC bucket times to local time
            // before adding points.
            dateAxis.Range.SetMinMaxValues(afterTime, beforeTime);

            // Set time mesaure unit
            dateAxis.DateTimeGridAlignment = DTGraph;
            dateAxis.DateTimeOptions.Format = DTScale;
            // Manual scale mode with GridSpacing 1 gives one grid line per alignment unit chosen
            // above.
            dateAxis.DateTimeScaleMode = DevExpress.XtraCharts.DateTimeScaleMode.Manual;
            dateAxis.GridSpacing = 1;
            dateAxis.Alignment = AxisAlignment.Zero;
            dateAxis.Tickmarks.CrossAxis = true;
            dateAxis.Tickmarks.MinorVisible = true;
            valueAxis.Title.Visible = true;
            // Set again here so that a freshly built axis follows the log checkbox, not only
            // restyles through ChartUpdate.
            valueAxis.Logarithmic = logCheck.Checked;
            valueAxis.LogarithmicBase = 2.0;
        }

        // Event handler function to refresh the chart
        protected void bRefresh_Click(object sender, EventArgs e)
        {
            // Reloads and replots the data, unlike activateRefresh, which only restyles.
            Action();
        }

        /// <summary>
        /// Plots the selected range and filters. Any error message is appended to ViewState
        /// "messages" with a trailing ';' and then thrown, so the catch block can carry it in the
        /// redirect URL. Soft problems, such as an invalid range or no data, go to localErrorString
        /// instead and do not redirect.
        /// </summary>
        private void Action()
        {
            try
            {
                flagLoading.Value = "true";

                var property = new PropertyCollectionConst().GetSaveProperty();
                var zone = property.TimeZone;
                string localErrMes = "";

                string vsosMes = "";
                // When this helper reports true, its message becomes a redirect error and plotting
                // stops.
                if (WebHelper.GetVsosStatusStarted(out vsosMes))
                {
                    ViewState["messages"] += vsosMes + ';';
                    throw new Exception(vsosMes);
                }

                // Uses the first site collection of the Central Administration web application,
                // which the using block disposes.
                using (var site = SPAdministrationWebApplication.Local.Sites[0])
                {
                    var listM = WebHelper.GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Minutely");
                    var listH = WebHelper.GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Hourly");
                    var listD = WebHelper.GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Daily");

                    // All three report lists empty means there is nothing to plot, so the NotData
                    // code is raised as a redirect error.
                    if (new[] { listM.Items.Count, listH.Items.Count, listD.Items.Count }.Max() == 0)
                    {
                        ViewState["messages"] += MyErrors.TypeErrors.NotData + ";";
                        throw new Exception(MyErrors.TypeErrors.NotData.ToString());
                    }

                    // Reached when the page showing errors posts back and data now exists.
                    // Redirecting to the bare URL drops the stale error parameters.
                    if (Request.QueryString.Count > 0 && Request.QueryString[0] == "error")
                    {
                        Page.Response.Redirect(@"/_admin/HarePoint/WFMChart.aspx");
                    }

                    // The earliest history time matters only for "custom" with the start checkbox
                    // cleared.
                    var afterTime = GetAfterTime(ddlPeriodView.SelectedValue, GetBeginHistory(listM, listH, listD, zone), zone);
                    var beforeTime = GetBeforeTime(ddlPeriodView.SelectedValue, zone);
                    TimeSpanRound interval;
                    SeriesCreate();

                    //Get List For Plot
                    SPList listForPlot = null;
                    bool nonEmptyList = false;
                    bool contin = true;

                    // An empty or reversed range adds the range message and draws the default
                    // one-day axis. listForPlot stays null and nonEmptyList stays false, so no
                    // no-data message is added.
                    if (beforeTime.Subtract(afterTime) <= TimeSpan.FromMinutes(0))
                    {
                        localErrMes += HttpContext.GetGlobalResourceObject("HPWFMPage", "ErrorRange").ToString() + ";";

                        contin = false;
                        InitAxis(zone.UTCToLocalTime(DateTime.UtcNow.AddDays(-1)),
                                 zone.UTCToLocalTime(DateTime.UtcNow), out interval);
                    }
                    else
                    {
                        InitAxis(afterTime, beforeTime, out interval);
                        // The lists store UTC times, so list selection and filtering use the UTC
                        // forms of the local bounds.
                        listForPlot = GetListForPlot(listM, listH, listD, zone.LocalTimeToUTC(afterTime), zone.LocalTimeToUTC(beforeTime));
                        nonEmptyList = true;
                    }

                    if (listForPlot != null && contin != false)
                    {
                        // Loads every item of the chosen list's default view as a DataTable and
                        // reduces it to one row per bucket.
                        var dt = GetData(zone.LocalTimeToUTC(afterTime), zone.LocalTimeToUTC(beforeTime), interval, listForPlot.GetItems(listForPlot.DefaultView).GetDataTable());

                        foreach (var rec in dt.Rows.Cast<DataRow>())
                        {
                            // Bucket times are UTC, so they are marked as such and shifted to
                            // local time to line up with the local axis range.
                            DateTime utcTime = DateTime.SpecifyKind(rec.Field<DateTime>("Time"), DateTimeKind.Utc);
                            DateTime time = zone.UTCToLocalTime(utcTime);
                            Chart1.Series["Error"].Points.Add(new SeriesPoint(time, rec.Field<double>("Error")));
                            Chart1.Series["Canceled"].Points.Add(new SeriesPoint(time, rec.Field<double>("Canceled")));
                            Chart1.Series["Succeeded"].Points.Add(new SeriesPoint(time, rec.Field<double>("Completed")));
                            Chart1.Series["Total"].Points.Add(new SeriesPoint(time, rec.Field<double>("Total")));
                        }

                        // Rows existed but none passed the filters or the range, so the user gets
                        // the no-data message.
                        if (dt.Rows.Count == 0)
                        {
                            localErrMes += HttpContext.GetGlobalResourceObject("HPWFMPage", "ErrorNoData").ToString() + ";";
                        }

                        LoggingService.LogMessage("Info", string.Format("Graphic ready"));
                    }
                    else if (listForPlot == null)
                    {
                        // The range was valid but no list overlapped it (GetListForPlot returned
                        // null), which is reported as no data.
                        if (nonEmptyList)
                        {
                            localErrMes += HttpContext.GetGlobalResourceObject("HPWFMPage", "ErrorNoData").ToString() + ";";
                        }
                    }
                    // Messages stay ';'-separated in a hidden field for the page's client side,
                    // and an empty string means none.
                    localErrorString.Value = localErrMes;

                    UpdatePanel1.Update();
                }
            }
            catch (Exception ex)
            {
                // Logs the innermost exception, which holds the original message.
                while (ex.InnerException != null)
                    ex = ex.InnerException;

                LoggingService.LogError("Error", ex.Message, ex.StackTrace);

                // Only messages queued in ViewState travel in the URL. Example: "NotData;" splits
                // into "NotData" and "". The empty part is skipped, and k goes from 1 to 2 before
                // use, giving ?field1=error&field2=NotData.
                if (ViewState["messages"] != null)
                {
                    // Add all of the messages to the URL
                    string messStr = "";
                    int k = 1;
                    string[] mesStrSp = ((string)(ViewState["messages"])).Split(';');

                    foreach (string mes in mesStrSp)
                        if (mes != "")
                        {
                            k++;
                            messStr += "&field" + k + "=" + mes;
                        }
                    Page.Response.Redirect(@"/_admin/HarePoint/WFMChart.aspx?field1=error" + messStr);
                }
                else
                    if (Request.QueryString.Count > 0)
                    {
                        Page.Response.Redirect(@"/_admin/HarePoint/WFMChart.aspx");
                    }
            }
            finally
            {
                // Runs whether plotting succeeded or not, so the cookie always reflects the
                // filters last submitted.
                SaveCookies();
            }
        }

        /// <summary>
        /// Returns the range start in local time. "custom" takes the start picker when its checkbox
        /// is set, otherwise the earliest history. The fixed periods count back from now, so
        /// "weekly" at 10:00 gives 10:00 seven days earlier. Any other value leaves the start at
        /// the current local time.
        /// </summary>
        private DateTime GetAfterTime(string kind, DateTime beginHistory, SPTimeZone zone)
        {
            var afterTime = zone.UTCToLocalTime(DateTime.UtcNow);

            switch (kind)
            {
                case "custom":
                    afterTime = checkAfter.Checked ? after.SelectedDate : beginHistory;
                    break;
                case "Hourly":
                    afterTime = afterTime.AddHours(-1);
                    break;
                case "Daily":
                    afterTime = afterTime.AddDays(-1);
                    break;
                case "weekly":
                    afterTime = afterTime.AddDays(-7);
                    break;
                case "monthly":
                    afterTime = afterTime.AddMonths(-1);
                    break;
                case "halfyearly":
                    afterTime = afterTime.AddMonths(-6);
                    break;
            }

            return afterTime;
        }
        /// <summary>
        /// The end is now, except for "custom" with the end checkbox set, which uses the end
        /// picker.
        /// </summary>
        private DateTime GetBeforeTime(string kind, SPTimeZone zone)
        {
            var beforeTime = zone.UTCToLocalTime(DateTime.UtcNow);

            switch (kind)
            {
                case "custom":
                    beforeTime = checkBefore.Checked ? before.SelectedDate : beforeTime;
                    break;
            }

            return beforeTime;
        }

        /// <summary>
        /// Returns the earliest of the three lists' first default-view items, converted to local
        /// time. An empty list contributes the current time, so it cannot lower the minimum.
        /// Example: the minute list starts 3 days back, the hourly list 40 days back, and the daily
        /// list is empty, giving 40 days back.
        /// </summary>
        private static DateTime GetBeginHistory(SPList listM, SPList listH, SPList listD, SPTimeZone zone)
        {
            var time = DateTime.UtcNow;

            var m = time;
            var h = time;
            var d = time;

            if (listM.Items.Count > 0)
                m = DateTime.SpecifyKind((DateTime)listM.GetItems(listM.DefaultView)[0]["Time"], DateTimeKind.Utc);
            if (listH.Items.Count > 0)
                h = DateTime.SpecifyKind((DateTime)listH.GetItems(listH.DefaultView)[0]["Time"], DateTimeKind.Utc);
            if (listD.Items.Count > 0)
                d = DateTime.SpecifyKind((DateTime)listD.GetItems(listD.DefaultView)[0]["Time"], DateTimeKind.Utc);

            return zone.UTCToLocalTime(DateTime.SpecifyKind(new[] { m, h, d }.Min(), DateTimeKind.Utc));
        }

        /// <summary>
        /// Picks the list whose data overlaps the UTC range longest. Ties go to the minute list
        /// first, then hourly, then daily: for the last 6 hours, a minute list with 2 days of data
        /// and an hourly list with 60 days both overlap 6 h, so the minute list wins. A negative
        /// maximum means no overlap, and the method returns null.
        /// </summary>
        private SPList GetListForPlot(SPList listM, SPList listH, SPList listD, DateTime afterTime, DateTime beforeTime)
        {
            var spanD = SpanOfList(listD, afterTime, beforeTime);
            var spanH = SpanOfList(listH, afterTime, beforeTime);
            var spanM = SpanOfList(listM, afterTime, beforeTime);

            var max = new[] { spanM, spanH, spanD }.Max();
            if (max >= TimeSpan.Zero)
            {
                if (max == spanM) return listM;
                if (max == spanH) return listH;
                if (max == spanD) return listD;
            }

            return null;

        }

        /// <summary>
        /// Overlap = min(last item time, end) − max(first item time, start), and it is negative
        /// when the two do not meet. A list covering days 0–10 against a range of days 8–20 gives
        /// 10 − 8 = 2 days. An empty list yields TimeSpan.MinValue, which never beats a real
        /// overlap.
        /// </summary>
        private static System.TimeSpan SpanOfList(SPList listD, DateTime afterTime, DateTime beforeTime)
        {
            var len = System.TimeSpan.MinValue;
            if (listD.ItemCount > 0)
            {
                var firstutc = DateTime.SpecifyKind((DateTime)listD.GetItems(listD.DefaultView)[0]["Time"], DateTimeKind.Utc);
                var lastutc = DateTime.SpecifyKind((DateTime)(WebHelper.GetLastItemView(listD, listD.DefaultView))["Time"], DateTimeKind.Utc);

                var end = new[] { lastutc, beforeTime }.Min();
                len = end.Subtract(new[] { firstutc, afterTime }.Max());
            }
            return len;
        }

        /// <summary>
        /// Sums the filtered rows of dt1 per bucket into Time, Error, Canceled, Completed and
        /// Total, then adds zero rows around gaps so lines drop to zero. The gap logic compares
        /// neighbours in group order, which follows the order rows appear in dt1.
        /// </summary>
        private DataTable GetData(DateTime afterTime, DateTime beforeTime, TimeSpanRound interval, DataTable dt1)
        {
            var dt = CreateDBGraph();
            var data = CreateDBGraph();

            // This query is deferred: the foreach runs it, and ElementAt(0) below runs it again,
            // including Condition.
            var selected = from record in dt1.AsEnumerable()
                           where Condition(record.Field<string>("WebAppID"), record.Field<string>("SiteColID"), record.Field<string>("WebID"), record.Field<string>("ListID"), record.Field<string>("WFName"))
                                  && record.Field<DateTime>("Time") >= afterTime && record.Field<DateTime>("Time") <= beforeTime
                           group record by WebHelper.Floor(record.Field<DateTime>("Time"), interval) into g
                           select new
                           {
                               // Total is the sum of errors, cancellations and completions. Any
                               // "Total" column in the source is not read.
                               Time = g.Key,
                               Error = g.Sum(record => record.Field<double>("ErrorOccurred")),
                               Canceled = g.Sum(record => record.Field<double>("Canceled")),
                               Completed = g.Sum(record => record.Field<double>("Completed")),
                               Total = g.Sum(record => record.Field<double>("ErrorOccurred")) + g.Sum(record => record.Field<double>("Canceled")) + g.Sum(record => record.Field<double>("Completed"))
                           };

            foreach (var item in selected)
            {
                dt.Rows.Add(item.Time, item.Error, item.Canceled, item.Completed, item.Total);
            }

            var afterFloor = afterTime.Floor(interval);
            var beforeFloor = beforeTime.Floor(interval);

            var count = dt.Rows.Count;
            if (count > 0)
            {
                int lastIndex = 0;
                // When data starts after the floored range start, a zero row goes one bucket
                // before the first one. With hourly buckets, a first bucket at 10:00 and a range
                // from 07:00 give a zero at 09:00.
                if (dt.Rows[0].Field<DateTime>("Time") != afterFloor)
                {
                    data.Rows.Add(selected.ElementAt(0).Time.Subtract(interval), 0, 0, 0, 0);
                }
                if (count > 1)
                {
                    for (int i = 1; i < count; i++)
                    {
                        // For a gap between neighbours, a zero goes one bucket after the earlier
                        // one and, if distinct, one bucket before the later one. Hourly 10:00 and
                        // 14:00 give zeros at 11:00 and 13:00, while 10:00 and 12:00 give only
                        // 11:00.
                        if (dt.Rows[i - 1].Field<DateTime>("Time").Add(interval) != dt.Rows[i].Field<DateTime>("Time"))
                        {
                            data.Rows.Add(dt.Rows[i - 1].Field<DateTime>("Time").Add(interval), 0, 0, 0, 0);
                            if (dt.Rows[i - 1].Field<DateTime>("Time").Add(interval) != dt.Rows[i].Field<DateTime>("Time").Subtract(interval))
                            {
                                data.Rows.Add(dt.Rows[i].Field<DateTime>("Time").Subtract(interval), 0, 0, 0, 0);
                            }
                        }
                        lastIndex = i;
                    }
                }

                // A zero row follows the last bucket unless it sits at the floored range end.
                // lastIndex stays 0 when there is a single row.
                if (dt.Rows[lastIndex].Field<DateTime>("Time") != beforeFloor)
                {
                    data.Rows.Add(dt.Rows[lastIndex].Field<DateTime>("Time").Add(interval), 0, 0, 0, 0);
                }
            }

            // dt has no primary key, so Merge appends the zero rows after the data rows instead of
            // matching them.
            dt.Merge(data);

            return dt;
        }

        private bool Condition(string s1, string s2, bool f)
        {
            if (string.IsNullOrEmpty(s1)) return true;
            return (s1 == s2) == f;
        }

        /// <summary>
        /// Decides whether a source row passes the page's filters. Each filter uses the text before
        /// the first colon, and an empty filter matches anything. Workflow type "1" keeps rows with
        /// a real list ID. Type "2" keeps only rows whose list ID is the empty GUID and forces the
        /// list filter to that string, so the list dropdown cannot exclude them.
        /// </summary>
        private bool Condition(string waE, string scE, string wE, string lE, string aE)
        {
            var allowed = true;

            var wa = CascadingDropDown1.SelectedValue.Split(':').First();
            var sc = CascadingDropDown2.SelectedValue.Split(':').First();
            var w = CascadingDropDown3.SelectedValue.Split(':').First();
            var wfType = CascadingDropDown6.SelectedValue.Split(':').First();
            var l = CascadingDropDown4.SelectedValue.Split(':').First();
            var a = CascadingDropDown5.SelectedValue.Split(':').First();
            if (wfType == "1")
            {
                allowed = lE != Guid.Empty.ToString();
            }
            if (wfType == "2")
            {
                allowed = lE == Guid.Empty.ToString();
                l = Guid.Empty.ToString();
            }

            // The nested ifs form one conjunction: all six checks must pass.
            if (wa == waE || string.IsNullOrEmpty(wa))
                if (sc == scE || string.IsNullOrEmpty(sc))
                    if (w == wE || string.IsNullOrEmpty(w))
                        if (allowed)
                            if (l == lE || string.IsNullOrEmpty(l))
                                if (a == aE || string.IsNullOrEmpty(a))
                                    return true;
            return false;
        }

        /// <summary>
        /// The column order must match the Rows.Add calls in GetData, and the names must match the
        /// fields Action reads.
        /// </summary>
        private DataTable CreateDBGraph()
        {
            var dt = new DataTable();
            dt.Columns.Add("Time", typeof(DateTime));
            dt.Columns.Add("Error", typeof(double));
            dt.Columns.Add("Canceled", typeof(double));
            dt.Columns.Add("Completed", typeof(double));
            dt.Columns.Add("Total", typeof(double));

            return dt;
        }

        private DataTable CreateDBData()
        {
            var dt = new DataTable();

            dt.Columns.Add("Time", typeof(DateTime));
            dt.Columns.Add("IDa");
            dt.Columns.Add("WFName");
            dt.Columns.Add("ListID");
            dt.Columns.Add("WebID");
            dt.Columns.Add("SiteColID");
            dt.Columns.Add("WebAppID");
            dt.Columns.Add("ErrorOccurred", typeof(double));
            dt.Columns.Add("Canceled", typeof(double));
            dt.Columns.Add("Completed", typeof(double));
            dt.Columns.Add("Total", typeof(double));

            dt.PrimaryKey = new[] { dt.Columns["Time"], dt.Columns["IDa"] };

            return dt;
        }

        /// <summary>
        /// Restores the filters saved by SaveCookies. Checkbox and date entries are applied only
        /// when they parse, so a missing or malformed entry leaves the default set earlier.
        /// </summary>
        private void ReadCookies()
        {
            // -------------------------------- Read Cookies
            HttpCookie userFiltersGraph = Request.Cookies["userFiltersGraph"];
            if (userFiltersGraph != null)
            {
                CascadingDropDown1.SelectedValue = userFiltersGraph["ddlWebApp"];
                CascadingDropDown2.SelectedValue = userFiltersGraph["ddlSiteCol"];
                CascadingDropDown3.SelectedValue = userFiltersGraph["ddlWeb"];
                CascadingDropDown6.SelectedValue = userFiltersGraph["ddlWFL"];
                CascadingDropDown4.SelectedValue = userFiltersGraph["ddlList"];
                CascadingDropDown5.SelectedValue = userFiltersGraph["ddlAssoc"];
                ddlPeriodView.SelectedValue = userFiltersGraph["ddlPeriodView"];

                bool temp;
                if (bool.TryParse(userFiltersGraph["checkAfter"], out temp))
                {
                    checkAfter.Checked = temp;
                }

                if (bool.TryParse(userFiltersGraph["checkBefore"], out temp))
                {
                    checkBefore.Checked = temp;
                }

                if (bool.TryParse(userFiltersGraph["cancCheck"], out temp))
                {
                    cancCheck.Checked = temp;
                }

                if (bool.TryParse(userFiltersGraph["totalCheck"], out temp))
                {
                    totalCheck.Checked = temp;
                }

                if (bool.TryParse(userFiltersGraph["complCheck"], out temp))
                {
                    complCheck.Checked = temp;
                }

                if (bool.TryParse(userFiltersGraph["errorCheck"], out temp))
                {
                    errorCheck.Checked = temp;
                }

                if (bool.TryParse(userFiltersGraph["logCheck"], out temp))
                {
                    logCheck.Checked = temp;
                }

                DateTime date;
                if (DateTime.TryParse(userFiltersGraph["after"], out date))
                    after.SelectedDate = date;
                if (DateTime.TryParse(userFiltersGraph["before"], out date))
                    before.SelectedDate = date;
            }
        }
        /// <summary>
        /// Saves every filter, checkbox and picker date in one cookie that expires five days later.
        /// Dates are written with DateTime.ToString and read back by DateTime.TryParse, both in the
        /// server's current culture.
        /// </summary>
        private void SaveCookies()
        {
            // -------------------------------- Create Cookies
            HttpCookie userFiltersGraph = new HttpCookie("userFiltersGraph");
            userFiltersGraph["ddlWebApp"] = CascadingDropDown1.SelectedValue;
            userFiltersGraph["ddlSiteCol"] = CascadingDropDown2.SelectedValue;
            userFiltersGraph["ddlWeb"] = CascadingDropDown3.SelectedValue;
            userFiltersGraph["ddlWFL"] = CascadingDropDown6.SelectedValue;
            userFiltersGraph["ddlList"] = CascadingDropDown4.SelectedValue;
            userFiltersGraph["ddlAssoc"] = CascadingDropDown5.SelectedValue;
            userFiltersGraph["ddlPeriodView"] = ddlPeriodView.SelectedValue;
            userFiltersGraph["checkAfter"] = checkAfter.Checked.ToString();
            userFiltersGraph["checkBefore"] = checkBefore.Checked.ToString();
            userFiltersGraph["cancCheck"] = cancCheck.Checked.ToString();
            userFiltersGraph["totalCheck"] = totalCheck.Checked.ToString();
            userFiltersGraph["complCheck"] = complCheck.Checked.ToString();
            userFiltersGraph["errorCheck"] = errorCheck.Checked.ToString();
            userFiltersGraph["logCheck"] = logCheck.Checked.ToString();
            userFiltersGraph["after"] = after.SelectedDate.ToString();
            userFiltersGraph["before"] = before.SelectedDate.ToString();

            userFiltersGraph.Expires = DateTime.Now.AddDays(5);

            HttpContext.Current.Response.Cookies.Add(userFiltersGraph);
        }

        protected void SettingsButton_Click(object sender, EventArgs e)
        {
        }

        protected void activateRefresh_Click(object sender, EventArgs e)
        {
            // Reapplies visibility and scale to the loaded chart without querying the lists.
            ChartUpdate();
        }

        protected void activateReboot_Click(object sender, EventArgs e)
        {
            // Performs a full reload and replot, as the refresh button does.
            Action();
        }

        protected void panelRefresh_Click(object sender, EventArgs e)
        {
        }
    }
}
