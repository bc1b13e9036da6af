using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;

namespace HarePoint.WorkflowMonitor.Actions
{
    /// <summary>
    /// The log history job: run once when asked (job property run), it clears the logs (Central Administration's flag
    /// clear), or sums the hourly and daily logs again from the minutely one in the settings' time zone (flags
    /// hourReagregate, dayReagregate), or builds the logs' history from the finished workflows of the monitored scope:
    /// counted by minute, summed by hour and by day, for the periods before each log's first item (job property
    /// rewrite: the logs are cleared and written anew). Its progress, phases and result are the last item of the
    /// Vsos log; the flag cancel stops it between phases.
    /// </summary>
    public class Vsos : SPJobDefinition
    {
        private const string JobName = "HarePoint_WorkflowMonitor_Vsos";

        public Vsos()
            : base()
        {
        }

        public Vsos(SPWebApplication webApp)
            : base(JobName, webApp, null, SPJobLockType.Job)
        {
            Schedule = new SPMinuteSchedule { BeginSecond = 0, EndSecond = 59, Interval = 1 };
        }

        public override string DisplayName
        {
            get { return HPWFMMain.DisplayNameJobVsos; }
        }

        public override string Description
        {
            get { return HPWFMMain.DescriptionJobVsos; }
        }

        /// <summary>
        /// Asks the running job to stop (kept in Central Administration's property cancel)
        /// </summary>
        public bool Cancel
        {
            set
            {
                SPAdministrationWebApplication.Local.Properties["cancel"] = value;
                SPAdministrationWebApplication.Local.Update();
            }
        }

        private static bool Canceled
        {
            get { return true.Equals(SPAdministrationWebApplication.Local.Properties["cancel"]); }
        }

        public override void Execute(Guid targetInstanceId)
        {
            if (!true.Equals(Properties["run"]))
            {
                Finish(true);
                return;
            }

            var admin = SPAdministrationWebApplication.Local;
            var settings = new PropertyCollectionConst().GetSaveProperty();
            if (!settings.Licensing.Licensed)
            {
                LoggingService.LogMessage("Info", HPWFMMain.ActionNotLicensing);
                Finish(false);
                return;
            }

            using (SPSite site = admin.Sites[0])
            {
                SPWeb web = site.RootWeb;
                SPList vsosLog = WebHelper.GetVsosLog(site);
                SPList minutely = WebHelper.GetReportList(web, Globals.nameGraphListMinutly);
                SPList hourly = WebHelper.GetReportList(web, Globals.nameGraphListHourly);
                SPList daily = WebHelper.GetReportList(web, Globals.nameGraphListDayly);
                SPTimeZone zone = settings.TimeZone;
                DateTime start = DateTime.UtcNow;
                StringBuilder log = new StringBuilder().AddMessageInLog(HPWFMMain.LMMStart, zone);
                Guid id;
                vsosLog.AddItemInVsosLog(start, out id, vsosLog.ItemCount == 0 || true.Equals(admin.Properties["Welcome"]));
                try
                {
                    WebHelper.VsosStatus status = Run(admin, vsosLog, id, zone, log, minutely, hourly, daily);
                    log.AddMessageInLog(status == WebHelper.VsosStatus.Canceled ? HPWFMMain.LMMCanceled : HPWFMMain.LMMFinish, zone)
                       .AddMessageInLog(string.Format(HPWFMMain.LMMDuration, DateTime.UtcNow.Subtract(start).ToFormatString()), zone);
                    Write(vsosLog, id, "Phase", HPWFMMain.LMMPhaseNone, 100, log);
                    vsosLog.ChangeItemValueInVsosLog(id, "Status", status.ToString());
                }
                catch (Exception ex)
                {
                    while (ex.InnerException != null)
                    {
                        ex = ex.InnerException;
                    }

                    LoggingService.LogError("Error", ex.Message, ex.StackTrace);
                    log.AddMessageInLog(string.Format(HPWFMMain.LMMErrorInPhase, vsosLog.Items[id]["Phase"]), zone);
                    vsosLog.ChangeItemValueInVsosLog(id, "Log", log.ToString());
                    vsosLog.ChangeItemValueInVsosLog(id, "Status", WebHelper.VsosStatus.Error.ToString());
                }
            }

            Finish(true);
        }

        private WebHelper.VsosStatus Run(SPWebApplication admin, SPList vsosLog, Guid id, SPTimeZone zone, StringBuilder log, SPList minutely, SPList hourly, SPList daily)
        {
            if (true.Equals(admin.Properties["clear"]))
            {
                Write(vsosLog, id, "Phase", HPWFMMain.LMMPhaseClearLogs, 10, log.AddMessageInLog(HPWFMMain.LMMClearLogs, zone));
                foreach (SPList list in new[] { minutely, hourly, daily })
                {
                    list.ClearList();
                    log.AddMessageInLog(string.Format(HPWFMMain.LMMClearedLog, list.Title), zone);
                }

                return WebHelper.VsosStatus.Succeeded;
            }

            bool hour = true.Equals(admin.Properties["hourReagregate"]);
            bool day = true.Equals(admin.Properties["dayReagregate"]);
            if (hour || day)
            {
                Write(vsosLog, id, "Phase", HPWFMMain.LMMPhaseReagregate, 80, log.AddMessageInLog(HPWFMMain.LMMReagregate, zone));
                Dictionary<DateTime, Dictionary<Guid, StatusCounter>> read = Read(minutely);
                if (hour)
                {
                    hourly.ClearList();
                    AddRows(hourly, Sum(read, time => time.RoundUtcLocal(zone, TimeSpan.FromHours(1))), vsosLog, id, "KolH", log, zone);
                }

                if (day)
                {
                    daily.ClearList();
                    AddRows(daily, Sum(read, time => time.RoundUtcLocal(zone, TimeSpan.FromDays(1))), vsosLog, id, "KolD", log, zone);
                }

                return WebHelper.VsosStatus.Succeeded;
            }

            Write(vsosLog, id, "Phase", HPWFMMain.LMMPhaseGetLists, 10, log);
            List<SPWeb> webs = MonitoredWebs();
            Dictionary<DateTime, Dictionary<Guid, StatusCounter>> counters;
            try
            {
                if (Canceled)
                {
                    return WebHelper.VsosStatus.Canceled;
                }

                Write(vsosLog, id, "Phase", HPWFMMain.LMMPhaseGetData, 30, log);
                List<KeyValuePair<SPWeb, SPWorkflow>> workflows = webs.SelectMany(w => w.Lists.Cast<SPList>().SelectMany(l => new SPWorkflowCollection(l).Cast<SPWorkflow>()).Concat(new SPWorkflowCollection(w).Cast<SPWorkflow>()).Select(wf => new KeyValuePair<SPWeb, SPWorkflow>(w, wf))).ToList();
                if (Canceled)
                {
                    return WebHelper.VsosStatus.Canceled;
                }

                Write(vsosLog, id, "Phase", HPWFMMain.LMMPhaseGroupData, 50, log);
                counters = Count(workflows);
            }
            finally
            {
                ReleaseWebs(webs);
            }

            if (Canceled)
            {
                return WebHelper.VsosStatus.Canceled;
            }

            Write(vsosLog, id, "Phase", HPWFMMain.LMMPhaseWriteData, 70, log);
            if (true.Equals(Properties["rewrite"]))
            {
                foreach (SPList list in new[] { minutely, hourly, daily })
                {
                    list.ClearList();
                }
            }

            AddRows(minutely, Before(minutely, Sum(counters, time => WebHelper.Floor(time, TimeSpan.FromMinutes(1)))), vsosLog, id, "KolM", log, zone);
            AddRows(hourly, Before(hourly, Sum(counters, time => time.RoundUtcLocal(zone, TimeSpan.FromHours(1)))), vsosLog, id, "KolH", log, zone);
            AddRows(daily, Before(daily, Sum(counters, time => time.RoundUtcLocal(zone, TimeSpan.FromDays(1)))), vsosLog, id, "KolD", log, zone);
            return WebHelper.VsosStatus.Succeeded;
        }

        /// <summary>
        /// The webs of the monitored scope (the settings' FilterDataJob): all web applications, or those half-chosen,
        /// less the excluded web applications and site collections
        /// </summary>
        private static List<SPWeb> MonitoredWebs()
        {
            DataSet scope = new PropertyCollection().GetSaveProperty().FilterDataJob;
            List<SPWeb> webs = new List<SPWeb>();
            if (!scope.Tables["All"].Rows.Contains(Guid.Empty.ToString()) && !scope.Tables["Half"].Rows.Contains(Guid.Empty.ToString()))
            {
                return webs;
            }

            foreach (SPWebApplication webApp in SPFarm.Local.Services.GetValue<SPWebService>().WebApplications)
            {
                if (!scope.Tables["Exclude"].Rows.Contains(webApp.Id.ToString()))
                {
                    foreach (SPSite site in webApp.Sites)
                    {
                        if (!scope.Tables["Exclude"].Rows.Contains(site.ID.ToString()))
                        {
                            webs.AddRange(site.AllWebs.Cast<SPWeb>());
                        }
                        else
                        {
                            site.Dispose();
                        }
                    }
                }
            }

            return webs;
        }

        private static void ReleaseWebs(List<SPWeb> webs)
        {
            List<SPSite> sites = webs.Select(w => w.Site).Distinct().ToList();
            foreach (SPWeb web in webs)
            {
                web.Dispose();
            }

            foreach (SPSite site in sites)
            {
                site.Dispose();
            }
        }

        /// <summary>
        /// The finished workflows counted by the minute they ended and by association
        /// </summary>
        private static Dictionary<DateTime, Dictionary<Guid, StatusCounter>> Count(IEnumerable<KeyValuePair<SPWeb, SPWorkflow>> workflows)
        {
            var counters = new Dictionary<DateTime, Dictionary<Guid, StatusCounter>>();
            foreach (var pair in workflows)
            {
                SPWorkflow wf = pair.Value;
                SPWorkflowState state = wf.InternalState;
                if ((state & (SPWorkflowState.Cancelled | SPWorkflowState.Completed | SPWorkflowState.Faulting)) == 0 || (state & SPWorkflowState.Running) == SPWorkflowState.Running)
                {
                    continue;
                }

                DateTime time = WebHelper.Floor(DateTime.SpecifyKind(wf.Modified.ToUniversalTime(), DateTimeKind.Utc), TimeSpan.FromMinutes(1));
                StatusCounter counter = Counter(counters, time, wf.AssociationId);
                counter.WebApp = pair.Key.Site.WebApplication.Id.ToString();
                counter.Site = pair.Key.Site.ID.ToString();
                counter.Web = pair.Key.ID.ToString();
                counter.List = wf.ListId.ToString();
                counter.Assoc = wf.ParentAssociation.Name;
                counter.UpdateCounters(state);
            }

            return counters;
        }

        /// <summary>
        /// The minutely log's rows as counters
        /// </summary>
        private static Dictionary<DateTime, Dictionary<Guid, StatusCounter>> Read(SPList minutely)
        {
            var counters = new Dictionary<DateTime, Dictionary<Guid, StatusCounter>>();
            foreach (SPListItem item in minutely.Items)
            {
                StatusCounter counter = Counter(counters, DateTime.SpecifyKind((DateTime)item["Time"], DateTimeKind.Utc), new Guid((string)item["IDa"]));
                counter.AddCounter(new StatusCounter
                {
                    WebApp = (string)item["WebAppID"],
                    Site = (string)item["SiteColID"],
                    Web = (string)item["WebID"],
                    List = (string)item["ListID"],
                    Assoc = (string)item["WFName"],
                    ErrorOccurred = (int)(double)item["ErrorOccurred"],
                    Completed = (int)(double)item["Completed"],
                    Canceled = (int)(double)item["Canceled"],
                    Total = (int)(double)item["Total"]
                });
            }

            return counters;
        }

        /// <summary>
        /// The counters summed by the period the rounding gives, of the periods that have ended: the current one is the
        /// minutely, hourly and daily jobs' to add when it ends
        /// </summary>
        private static Dictionary<DateTime, Dictionary<Guid, StatusCounter>> Sum(Dictionary<DateTime, Dictionary<Guid, StatusCounter>> counters, Func<DateTime, DateTime> round)
        {
            var sums = new Dictionary<DateTime, Dictionary<Guid, StatusCounter>>();
            DateTime current = round(DateTime.UtcNow);
            foreach (var time in counters.Where(c => round(c.Key) < current))
            {
                foreach (var association in time.Value)
                {
                    Counter(sums, round(time.Key), association.Key).AddCounter(association.Value);
                }
            }

            return sums;
        }

        /// <summary>
        /// The counters of the periods before the log's first item: the history the log does not hold yet
        /// </summary>
        private static Dictionary<DateTime, Dictionary<Guid, StatusCounter>> Before(SPList list, Dictionary<DateTime, Dictionary<Guid, StatusCounter>> counters)
        {
            DateTime first = list.ItemCount > 0 ? DateTime.SpecifyKind((DateTime)list.GetItems(list.DefaultView)[0]["Time"], DateTimeKind.Utc) : DateTime.MaxValue;
            return counters.Where(c => c.Key < first).ToDictionary(c => c.Key, c => c.Value);
        }

        private static StatusCounter Counter(Dictionary<DateTime, Dictionary<Guid, StatusCounter>> counters, DateTime time, Guid association)
        {
            if (!counters.ContainsKey(time))
            {
                counters.Add(time, new Dictionary<Guid, StatusCounter>());
            }

            if (!counters[time].ContainsKey(association))
            {
                counters[time].Add(association, new StatusCounter());
            }

            return counters[time][association];
        }

        private static void AddRows(SPList list, Dictionary<DateTime, Dictionary<Guid, StatusCounter>> counters, SPList vsosLog, Guid id, string countField, StringBuilder log, SPTimeZone zone)
        {
            int count = 0;
            foreach (var time in counters.OrderBy(c => c.Key))
            {
                foreach (var association in time.Value)
                {
                    SPListItem item = list.Items.Add();
                    item["Time"] = time.Key;
                    item["IDa"] = association.Key.ToString();
                    item["WFName"] = WebHelper.WithoutVersion(association.Value.Assoc);
                    item["ListID"] = association.Value.List;
                    item["WebID"] = association.Value.Web;
                    item["SiteColID"] = association.Value.Site;
                    item["WebAppID"] = association.Value.WebApp;
                    item["ErrorOccurred"] = association.Value.ErrorOccurred;
                    item["Completed"] = association.Value.Completed;
                    item["Canceled"] = association.Value.Canceled;
                    item["Total"] = association.Value.Total;
                    item.Update();
                    count++;
                }
            }

            log.AddMessageInLog(string.Format(HPWFMMain.LMMAddCountItemsInList, count, list.Title), zone);
            vsosLog.ChangeItemValueInVsosLog(id, countField, count);
        }

        private static void Write(SPList vsosLog, Guid id, string field, string value, int percent, StringBuilder log)
        {
            vsosLog.ChangeItemValueInVsosLog(id, field, value);
            vsosLog.ChangeItemValueInVsosLog(id, "Perc", percent);
            vsosLog.ChangeItemValueInVsosLog(id, "Log", log.ToString());
        }

        /// <summary>
        /// The run is over: the request and the flags are reset, the job waits disabled for the next request
        /// </summary>
        private void Finish(bool resetFlags)
        {
            var admin = SPAdministrationWebApplication.Local;
            if (resetFlags)
            {
                admin.Properties["cancel"] = false;
                admin.Properties["clear"] = false;
                admin.Properties["hourReagregate"] = false;
                admin.Properties["dayReagregate"] = false;
                admin.Update();
            }

            Properties["run"] = false;
            Properties["rewrite"] = false;
            IsDisabled = true;
            Update();
        }
    }
}
