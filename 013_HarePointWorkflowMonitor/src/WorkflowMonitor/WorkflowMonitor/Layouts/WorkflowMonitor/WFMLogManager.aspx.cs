/*
 * Renders a Central Administration page that starts, tracks and cancels the Vsos job, and reports
 * on the three graph report lists and their timer jobs. Page_Load builds the toolbar and the
 * status table, then shows either the running layout (timer on, Cancel visible) or the idle
 * layout, and opens a welcome popup while the admin web application's "Welcome" property is true.
 * Timer1_Tick polls the last item of the Vsos log list to update the log text, the percent and the
 * time left. The button handlers write the job's "run", "rewrite" and Cancel values or toggle
 * IsDisabled on the graph jobs. Most handlers end with UpdateStartStopJob so the Start/Stop
 * buttons match the jobs' state.
 */
using System;
using System.Linq;
using System.Web.UI;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using HarePoint.WorkflowMonitor.Actions;
using System.Threading;
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

namespace HarePoint.WorkflowMonitor.Layouts.WorkflowMonitor
{
    public partial class WFMLogManager : LayoutsPageBase
    {
        
        protected void Page_Load(object sender, EventArgs e)
        {
            //Adding Timeouts
            (ScriptManager.GetCurrent(this)).AsyncPostBackTimeout = 86400;
            
            // The page is polled through postbacks, so caching is turned off and the absolute
            // expiry is set in the past. This keeps the browser from reusing a stale copy of the
            // progress values.
            Response.Buffer = true;
            Response.ExpiresAbsolute = DateTime.Now.AddDays(-1d);
            Response.Expires = 0;
            Response.CacheControl = "no-cache";

            // The first site collection of the admin web application holds the Vsos log list. The
            // finally block below disposes it.
            SPSite wfmSite = ((SPWebApplication)SPAdministrationWebApplication.Local).Sites[0];

            try
            {
                //create the menu buttons
                foreach (Globals.CustomPage page in Globals.pages)
                {
                    // Each entry in Globals.pages gets its own toolbar button, loaded from the
                    // shared ToolBarButton user control.
                    var newButton = (ToolBarButton)Page.LoadControl("~/_controltemplates/ToolBarButton.ascx");
                    newButton.Text = page.Name;
                    newButton.ImageUrl = page.ImageURL;
                    newButton.ToolTip = page.Name;

                    var targetWebURL = page.URL;
                    // Only the settings page gets a Source parameter, set to this page's encoded
                    // URL, so that page can link back here.
                    if (targetWebURL == "/_admin/HarePoint/wfmsetting.aspx")
                    {
                        targetWebURL = targetWebURL + string.Format("?Source={0}", Server.UrlEncode(Page.Request.Url.ToString()));
                    }
                    newButton.NavigateUrl = targetWebURL;

                    ((ToolBar)actionBar).RightButtons.Controls.Add(newButton);
                }

                SPList log = WebHelper.GetVsosLog(wfmSite);
                
                // The log text is loaded here only on the first request. On a postback the text
                // box keeps its posted value, and the branches below overwrite it.
                if (!IsPostBack && log.ItemCount > 0)
                {
                    #region Setting of control content
                    SPListItem lastLog = WebHelper.GetLastItemView(log);
                    ClStatusLog.Text = lastLog["Log"] != null ? lastLog["Log"].ToString() : string.Empty;
                    #endregion
                }

                // Rows added to a Table in code are not kept in view state, so the three report
                // rows are rebuilt on every request, postbacks included.
                PopulateTable();

                HarePoint.WorkflowMonitor.Actions.Vsos job = WebHelper.GetVsosInstance();
                // The job counts as running if its status is reported started, or if "run" was set
                // by a start action that the job has not picked up yet.
                bool flagRun = job != null && (bool)job.Properties["run"];

                if (WebHelper.GetVsosStatusStarted() || flagRun)
                {
                    Timer1.Enabled = true;
                    Button1.Visible = false;
                    CancelButton.Visible = true;

                    UpdatePanel20.Update();
                    UpdatePanel4.Update();
                    UpdatePanel10.Update();
                }
                else
                {
                    // Idle layout: the time estimate is cleared and flagValue is set to "false",
                    // so Timer1_Tick will not compute progress.
                    TimeLabel.Text = " ";
                    flagValue.Value = "false";

                    Button1.Visible = true;
                    CancelButton.Visible = false;

                    if (log.ItemCount > 0)
                    {
                        SPListItem lastLog = WebHelper.GetLastItemView(log);

                        // Perc is stored as a double and is cut down to a whole percent here, for
                        // example 42.7 becomes 42.
                        int s = (int)(double)lastLog["Perc"];
                        myInput.Value = s.ToString();

                        ClStatusLog.Text = lastLog["Log"] != null ? lastLog["Log"].ToString()  : string.Empty;
                    }

                    // The timer is still on from an earlier running state. The panels are
                    // refreshed once so the client sees the idle layout, and then the timer is
                    // stopped.
                    if (Timer1.Enabled)
                    {
                        UpdatePanel10.Update();
                        UpdatePanel20.Update();
                        UpdatePanel4.Update();
                        Timer1.Enabled = false;
                    }
                }
                
                // Welcome is a flag on the admin web application. It stays true until OkB_Click
                // clears it, and while it is true the wizard popup appears on every load.
                if ((bool)((SPAdministrationWebApplication)SPAdministrationWebApplication.Local).Properties["Welcome"])
                {
                    var lists = new SPList[]
                        {
                            WebHelper.GetReportList(wfmSite.RootWeb, "HarePoint_WorkflowMonitor_Graph_Minutely"),
                            WebHelper.GetReportList(wfmSite.RootWeb, "HarePoint_WorkflowMonitor_Graph_Hourly"),
                            WebHelper.GetReportList(wfmSite.RootWeb, "HarePoint_WorkflowMonitor_Graph_Daily"),
                        };
                    // Lists that were not found come back null and are skipped. For example counts
                    // of 10, 5 and 0 give 15, and a total of 0 disables the option to rewrite old
                    // logs.
                    int logCount = lists.Where((list) => list != null).Sum((list) => list.ItemCount);

                    oldLogCheck.Text = string.Format(HttpContext.GetGlobalResourceObject("HPWFMPage", "WizardLogCheck2").ToString(), logCount);

                    oldLogCheck.Enabled = logCount != 0;
                    
                    Thread.Sleep(500);
                    UpWellcome.Update();
                    ModalPopupExtender.Show();
                }
            }
            finally
            {
                if (wfmSite != null)
                {
                    wfmSite.Dispose();
                }
            }

            // This runs after the site is disposed, because it reads only the admin web
            // application's job definitions.
            UpdateStartStopJob();
        }

        protected void Timer1_Tick(object sender, EventArgs e)
        {
            using (SPSite wfmSite = ((SPWebApplication)SPAdministrationWebApplication.Local).Sites[0])
            {
                HarePoint.WorkflowMonitor.Actions.Vsos job = WebHelper.GetVsosInstance();
                bool flagRun = (job != null) && (bool)job.Properties["run"];
                // Only a started job has log items worth reading. A run that is requested but not
                // started is handled by the else branch.
                if (WebHelper.GetVsosStatusStarted())
                {
                    SPList log = WebHelper.GetVsosLog(wfmSite);

                    flagValue.Value = "true";
                    flagValue.EnableViewState = true;

                    // The button swap happens on the first tick after the start, which avoids
                    // refreshing the panel on every tick.
                    if (Button1.Visible)
                    {
                        Button1.Visible = false;
                        CancelButton.Visible = true;
                        UpdatePanel4.Update();
                    }

                    if (log.ItemCount > 0)
                    {
                        SPListItem lastLog = WebHelper.GetLastItemView(log);

                        // The status is read again after the log item, so a job that finished
                        // during this tick is detected below and the page goes back to idle.
                        bool watcher = WebHelper.GetVsosStatusStarted();
                        string updateLog = lastLog["Log"] != null ? lastLog["Log"].ToString() : "";
                        // The panel is refreshed only when the text has changed, which keeps
                        // partial postbacks small.
                        if (ClStatusLog.Text != updateLog)
                        {
                            ClStatusLog.Text = updateLog;
                            UpdatePanel10.Update();
                        }

                        if (flagValue.Value == "true")
                        {
                            DateTime timeStart = (DateTime)lastLog["TimeStart"];
                            int i = (int)(double)lastLog["Perc"];
                            myInput.EnableViewState = true;
                            // No estimate is made before a start time is recorded or once the job
                            // reaches 100 percent.
                            if ((timeStart != DateTime.MinValue) && (i != 100))
                            {
                                // A reported 0 percent is treated as 1 percent, so the division
                                // below never divides by zero.
                                double s = i == 0 ? 1 : i;

                                // TimeStart is compared with UtcNow, so it must be stored as UTC
                                // or the elapsed time will be off by the time-zone offset.
                                TimeSpan time = DateTime.UtcNow.Subtract(timeStart);
                                // Remaining time is the elapsed time per percent multiplied by the
                                // percent still to go. For example, 10 minutes at 25 percent gives
                                // 0.4 minutes per percent, and 75 × 0.4 gives 30 minutes.
                                TimeSpan timeLeft = new TimeSpan((long)((100 - s) * (time.Ticks / s)));

                                TimeLabel.Text = string.Format(HttpContext.GetGlobalResourceObject("HPWFMPage", "ProgressBarTimeLine").ToString(),
                                                                WebHelper.ToFormatString(timeLeft));
                                UpdatePanel20.Update();
                            }
                            myInput.Value = i.ToString();

                            // The job stopped between the two status reads. The timer is turned
                            // off and Start is shown again.
                            if (!watcher)
                            {
                                flagValue.Value = "false";
                                TimeLabel.Text = "-/-";
                                UpdatePanel20.Update();
                                Timer1.Enabled = false;

                                Button1.Visible = true;
                                CancelButton.Visible = false;
                                UpdatePanel4.Update();
                            }
                        }
                        UpdatePanel2.Update();
                    }
                }
                else if (flagRun)
                {
                    // The run is queued but not started. A wait message and 0 percent are shown
                    // until the job reports started.
                    flagValue.Value = "true";
                    ClStatusLog.Text = HttpContext.GetGlobalResourceObject("HPWFMPage", "WaitString").ToString();
                    myInput.Value = "0";
                    UpdatePanel20.Update();
                    UpdatePanel2.Update();
                    UpdatePanel10.Update();
                    UpdateStartStopJob();
                }
            }
        }

        private void PopulateTable()
        {
            using (SPSite wfmSite = ((SPWebApplication)SPAdministrationWebApplication.Local).Sites[0])
            {
                // Row order is fixed as minutely, hourly, then daily. SetStateJobs relies on these
                // rows following the header row.
                SPList minutely = WebHelper.GetReportList(wfmSite.RootWeb, "HarePoint_WorkflowMonitor_Graph_Minutely");
                SPList hourly = WebHelper.GetReportList(wfmSite.RootWeb, "HarePoint_WorkflowMonitor_Graph_Hourly");
                SPList daily = WebHelper.GetReportList(wfmSite.RootWeb, "HarePoint_WorkflowMonitor_Graph_Daily");

                InformTable.Rows.Add(CreateRow(minutely));
                InformTable.Rows.Add(CreateRow(hourly));
                InformTable.Rows.Add(CreateRow(daily));
            }
        }

        private TableRow CreateRow(SPList list)
        {
            PropertyCollectionConst saveProperties = new PropertyCollectionConst().GetSaveProperty();

            int limit = 1000;
            string name = "";
            string logName = String.Empty;

            // The list title chooses the retention limit, the job suffix and the label. A title
            // that matches none of these leaves the limit at 1000 and the suffix empty.
            switch (list.Title)
            {
                case "HarePoint_WorkflowMonitor_Graph_Minutely":
                    limit = saveProperties.LimitMinutly;
                    name = "Minutely";
                    logName = HttpContext.GetGlobalResourceObject("HPWFMPage", "MinuthlyLogName").ToString();
                    break;
                case "HarePoint_WorkflowMonitor_Graph_Hourly":
                    limit = saveProperties.LimitHourly;
                    name = "Hourly";
                    logName = HttpContext.GetGlobalResourceObject("HPWFMPage", "HourlyLogName").ToString();
                    break;
                case "HarePoint_WorkflowMonitor_Graph_Daily":
                    limit = saveProperties.LimitDayly;
                    name = "Daily";
                    logName = HttpContext.GetGlobalResourceObject("HPWFMPage", "DaylyLogName").ToString();
                    break;
            }

            SPJobDefinition job;            
            // Each graph job has the same name as its list. If no job is found, job stays null and
            // the row shows "None" and "Disabled".
            TryGetJob("HarePoint_WorkflowMonitor_Graph_" + name, out job);

            SPTimeZone zone = saveProperties.TimeZone;

            string firstLog = HttpContext.GetGlobalResourceObject("HPWFMPage", "NoneString").ToString();
            string lastLog = HttpContext.GetGlobalResourceObject("HPWFMPage", "NoneString").ToString();
            try
            {
                if (list.ItemCount > 0)
                {
                    // The first item comes from the default view and the last from
                    // WebHelper.GetLastItemView. Both Time values are read as UTC.
                    DateTime timeFirst = (DateTime) list.GetItems(list.DefaultView)[0]["Time"];
                    DateTime timeLast = (DateTime) WebHelper.GetLastItemView(list)["Time"];

                    // SpecifyKind marks the stored value as UTC, so UTCToLocalTime converts it
                    // into the zone saved in the settings.
                    var timeFirstLocal = zone.UTCToLocalTime(DateTime.SpecifyKind(timeFirst, DateTimeKind.Utc));
                    firstLog = timeFirstLocal.ToString();
                    var timeLastLocal = zone.UTCToLocalTime(DateTime.SpecifyKind(timeLast, DateTimeKind.Utc));
                    lastLog = timeLastLocal.ToString();
                }
            }
            catch { }

            // Create row and set first cell
            var row = new TableRow();
            // The columns are, in order: name, item count, limit, first entry, last entry, last
            // modification, schedule and state. SetStateJobs rewrites the last column.
            row.Cells.Add(new TableCell { Text = logName, CssClass = "ms-vb2" });
            row.Cells.Add(new TableCell { Text = list.ItemCount.ToString(), CssClass = "ms-vb2" });
            row.Cells.Add(new TableCell { Text = limit.ToString(), CssClass = "ms-vb2" });
            row.Cells.Add(new TableCell { Text = firstLog, CssClass = "ms-vb2" });
            row.Cells.Add(new TableCell { Text = lastLog, CssClass = "ms-vb2" });
            row.Cells.Add(new TableCell { Text = zone.UTCToLocalTime(list.LastItemModifiedDate).ToString(), CssClass = "ms-vb2" });

            var cell = new TableCell { CssClass = "ms-vb2" };
            cell.Controls.Add(new Label { Text = job != null ? WebHelper.ScheduleDescription(job) : HttpContext.GetGlobalResourceObject("HPWFMPage", "NoneString").ToString() });
            row.Cells.Add(cell);

            cell = new TableCell { CssClass = "ms-vb2" };
            cell.Controls.Add(new Label { Text = (job == null || job.IsDisabled) ? HttpContext.GetGlobalResourceObject("HPWFMPage", "DisabledString").ToString() : HttpContext.GetGlobalResourceObject("HPWFMPage", "EnabledString").ToString() });
            row.Cells.Add(cell);

            return row;
        }

        protected void Button1_Click(object sender, EventArgs e)
        {
            HarePoint.WorkflowMonitor.Actions.Vsos job = WebHelper.GetVsosInstance();
            bool flagRun = (job != null) && (bool)job.Properties["run"];
            SPSecurity.RunWithElevatedPrivileges(delegate
                {
                    // The job is started only when it is idle and exists. The button swap below
                    // happens either way, so the timer also runs when the job was already running.
                    if (!WebHelper.GetVsosStatusStarted() && !flagRun && job != null)
                    {
                        // "rewrite" comes from the rewrite check box. Clearing IsDisabled lets
                        // RunNow start a job that was disabled.
                        job.Properties["rewrite"] = rewrite.Checked;
                        job.Properties["run"] = true;

                        //if disabled then we have to enable
                        job.IsDisabled = false;

                        job.RunNow();
                    }
                    UpdatePanel10.Update();
                    Timer1.Enabled = true;
                    Button1.Visible = false;
                    CancelButton.Visible = true;
                });
            UpdatePanel2.Update();
            UpdatePanel20.Update();
            UpdatePanel4.Update();

            UpdateStartStopJob();
        }

        protected void b_Click(object sender, EventArgs e)
        {
            // Re-renders every panel and the Start/Stop buttons without changing any job.
            UpdatePanel2.Update();
            UpdatePanel20.Update();
            UpdatePanel4.Update();
            UpdatePanel10.Update();
            UpdateStartStopJob();
        }

        protected void CancelButton_Click(object sender, EventArgs e)
        {
            HarePoint.WorkflowMonitor.Actions.Vsos job = WebHelper.GetVsosInstance();
            // A started job is flagged through Cancel on its instance. A run that was only
            // requested has "run" cleared and saved through Update, so it never starts.
            if (WebHelper.GetVsosStatusStarted())
            {
                if (job != null)
                {
                    job.Cancel = true;
                }
                Button1.Visible = true;
                CancelButton.Visible = false;
            }
            else if (job != null)
            {
                job.Properties["run"] = false;
                job.Update();
            }
            UpdatePanel2.Update();
            UpdatePanel20.Update();
            UpdatePanel4.Update();

            UpdateStartStopJob();
        }

        protected void OkB_Click(object sender, EventArgs e)
        {
            // The wizard is answered once: Welcome is cleared and then saved through Update on the
            // admin web application.
            if ((bool)((SPAdministrationWebApplication)SPAdministrationWebApplication.Local).Properties["Welcome"])
            {
                ((SPAdministrationWebApplication)SPAdministrationWebApplication.Local).Properties["Welcome"] = false;
            
                // Choosing the first option of RadioButtonList1 starts a run, using the wizard's
                // oldLogCheck as the rewrite value.
                if (this.RadioButtonList1.SelectedIndex == 0)
                {
                    this.Vsos();
                    Button1.Visible = false;
                    CancelButton.Visible = true;
                }

                // Choosing the first option of RadioButtonList2 enables the three graph jobs.
                if (this.RadioButtonList2.SelectedIndex == 0)
                {
                    this.JobEnable();
                }

                ModalPopupExtender.Hide();
                ((SPAdministrationWebApplication)SPAdministrationWebApplication.Local).Update();
                UpdatePanel2.Update();
                UpdatePanel4.Update();
            }
        }

        private void JobEnable()
        {
            foreach (var job in ((SPAdministrationWebApplication)SPAdministrationWebApplication.Local).JobDefinitions)
            {
                if (IsLogJob(job))
                {
                    SetStateJob(job, true);
                }
            }
        }

        private bool IsLogJob(SPJobDefinition job)
        {
            // The names must match exactly, so only the three graph jobs pass.
            return job.Name == "HarePoint_WorkflowMonitor_Graph_Minutely" ||
                   job.Name == "HarePoint_WorkflowMonitor_Graph_Hourly" ||
                   job.Name == "HarePoint_WorkflowMonitor_Graph_Daily";
        }

        private void Vsos()
        {
            SPSecurity.CodeToRunElevated runJob = null;
            SPJobDefinition job;
            // The job is looked up by name. If it is missing, nothing starts, but the timer below
            // is still enabled.
            if (TryGetJob("HarePoint_WorkflowMonitor_Vsos", out job))
            {
                job.Properties["rewrite"] = oldLogCheck.Checked;
                job.Properties["run"] = true;

                //if disabled then we have to enable
                job.IsDisabled = false;

                if (runJob == null)
                {
                    // RunNow is passed as a delegate so that it executes with elevated privileges.
                    runJob = job.RunNow;
                }
                SPSecurity.RunWithElevatedPrivileges(runJob);    
            }

            UpdatePanel10.Update();
            Timer1.Enabled = true;
        }

        protected void StartJob_Click(object sender, EventArgs e)
        {
            SetStateJobs(true);
        }

        protected void StopJob_Click(object sender, EventArgs e)
        {
            SetStateJobs(false);
        }

        private void SetStateJobs(bool state)
        {
            foreach (var job in ((SPAdministrationWebApplication)SPAdministrationWebApplication.Local).JobDefinitions)
            {
                if (IsLogJob(job))
                {
                    SetStateJob(job, state);
                }
            }
            UpdateStartStopJob();

            // The table's last column is set from the requested state rather than read back from
            // the jobs.
            string stateText = state
                                   ? HttpContext.GetGlobalResourceObject("HPWFMPage", "EnabledString").ToString()
                                   : HttpContext.GetGlobalResourceObject("HPWFMPage", "DisabledString").ToString();
            // Row 0 is the header row, so only the generated job rows are changed.
            foreach (TableRow row in
                InformTable.Rows.Cast<TableRow>().Skip(1))
            {
                row.Cells[row.Cells.Count - 1].Text = stateText;
            }
            this.UpdatePanel2.Update();
        }

        private void SetStateJob(SPJobDefinition job, bool state)
        {
            // A job needs a change only when IsDisabled equals the requested enabled state. For
            // example, enabling a disabled job sets IsDisabled to false and saves it, while a job
            // already in the requested state is not written.
            if (job.IsDisabled == state)
            {
                job.IsDisabled = !state;
                job.Update();
            }
        }

        private void UpdateStartStopJob()
        {
            SPJobDefinition minJob, hourJob, dayJob;
            if (TryGetJob("HarePoint_WorkflowMonitor_Graph_Minutely", out minJob) &&
                TryGetJob("HarePoint_WorkflowMonitor_Graph_Hourly", out hourJob) &&
                TryGetJob("HarePoint_WorkflowMonitor_Graph_Daily", out dayJob))
            {
                // Start is shown if any of the three jobs is disabled, and Stop only when all
                // three are enabled. If any job is missing, the button visibility is left as it
                // was.
                var state = minJob.IsDisabled || hourJob.IsDisabled || dayJob.IsDisabled;
                StartJobButton.Visible = state;
                StopJobButton.Visible = !state;
            }
            this.UpdatePanel1.Update();
        }

        private bool TryGetJob(string jobName, out SPJobDefinition job)
        {
            // Returns the first job definition with this exact name in the admin web application,
            // or null when there is none.
            job = ((SPAdministrationWebApplication) SPAdministrationWebApplication.Local).JobDefinitions.
                FirstOrDefault((j) => j.Name == jobName);

            return job != null;
        }
    }
}
