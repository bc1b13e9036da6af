/*
 * Rolls per-minute workflow statistics up into hourly rows as a SharePoint timer job that runs
 * once an hour in a short minute window. Execute checks a status flag and licensing, then waits
 * until no minutely graph job is running. It then reads every row of the minutely report list,
 * groups the rows by hour and by IDa, and appends the sums to the hourly report list through batch
 * XML. Afterwards it trims the hourly list to the configured limit. The "exec" and
 * "disableAfterExec" entries in the job's Properties bag are shared with whatever code sets them,
 * and they are reset after every run.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;

namespace HarePoint.WorkflowMonitor
{
    public class GraphListHourlyJob : SPJobDefinition
    {
        public GraphListHourlyJob()
            : base()
        {
        }

        public GraphListHourlyJob(SPWebApplication webApp)
            : base("HarePoint_WorkflowMonitor_Graph_Hourly", webApp, null, SPJobLockType.Job)
        {
            // Only the Minutes component of each converted span is used, so the window is the
            // start and end minute within each hour.
            TimeSpan start = WebHelper.ConvertTS(new TimeSpan(0, 2, 0));
            TimeSpan end = WebHelper.ConvertTS(new TimeSpan(0, 7, 0));
            SPHourlySchedule schedule = new SPHourlySchedule();
            schedule.BeginMinute = start.Minutes;
            schedule.EndMinute = end.Minutes;
            Schedule = schedule;
        }

        public override string DisplayName
        {
            get { return HPWFMMain.DisplayNameJobHourly; }
        }

        public override string Description
        {
            get
            {
                return HPWFMMain.DescriptionJobHourly;
            }
        }

        public override void Execute(Guid targetInstanceId)
        {
            try
            {
                // When WebHelper.GetVsosStatusStarted returns true, the else branch only logs a
                // message. When the licence check fails, nothing is logged at all.
                if (!WebHelper.GetVsosStatusStarted())
                {
                    var prop = new PropertyCollectionConst();
                    var properties = prop.GetSaveProperty();
                    if (properties.Licensing.Licensed)
                    {
                        // Disposing the site at the end of the block releases it. The logging call
                        // after the block runs only if aggregation and trimming did not throw.
                        using (SPSite site = SPAdministrationWebApplication.Local.Sites[0])
                        {
                            TimeSpan interval = new TimeSpan(1, 0, 0);
                            var importList = WebHelper.GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Minutely");
                            var exportList = WebHelper.GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Hourly");
                            int limit = properties.LimitHourly;

                            while (((SPWebApplication)SPAdministrationWebApplication.Local).RunningJobs.Cast<SPRunningJob>().Any(job => job.JobDefinition.Name == "HarePoint_WorkflowMonitor_Graph_Minutely")) ;

                            // This is set only after the loop above has seen no running job named
                            // HarePoint_WorkflowMonitor_Graph_Minutely, so the minutely list is
                            // not read while it is being written.
                            Properties["exec"] = true;
                            // The arguments are passed in swapped order. Inside AgregateImport,
                            // the parameter importList receives the hourly list and is written to,
                            // while exportList receives the minutely list and is read.
                            AgregateImport(exportList, importList, interval);
                            WebHelper.DeleteItemsBeforeLimit(exportList, limit);
                        }
                        LoggingService.LogMessage("Info", string.Format(HPWFMMain.LMJobSucceded, DisplayName));
                    }
                }
                else
                {
                    LoggingService.LogMessage("Info", string.Format(HPWFMMain.JobNotLicensing, DisplayName));
                }
            }
            catch (Exception ex)
            {
                // The loop walks to the innermost exception, so the log shows the root message and
                // its stack trace rather than the wrapper's.
                for (; ex.InnerException != null; ex = ex.InnerException) ;
                LoggingService.LogError("Error", ex.Message, ex.StackTrace);
                LoggingService.LogMessage("Error", string.Format(HPWFMMain.LMJobError, DisplayName));
            }
            finally
            {

                // This runs on success, failure and both skipped paths. It applies any pending
                // disable request and then clears both flags for the next run.
                IsDisabled = (bool)Properties["disableAfterExec"];
                Properties["disableAfterExec"] = false;
                Properties["exec"] = false;
            }
        }

        /// <summary>
        /// The hourly list's ParentWeb is used for batch writes, progress runs from 0 to 100 across
        /// the written rows, and the web's AllowUnsafeUpdates value is restored whatever happens.
        /// </summary>
        private void AgregateImport(SPList importList, SPList exportList, TimeSpan interval)
        {
            var AllowUnsafeUpdates = importList.ParentWeb.AllowUnsafeUpdates;
            try
            {
                importList.ParentWeb.AllowUnsafeUpdates = true;
                if (exportList.ItemCount > 0)
                {
                    PropertyCollectionConst prop = new PropertyCollectionConst();
                    SPTimeZone zone = prop.GetSaveProperty().TimeZone;
                    DataTable t = exportList.Items.GetDataTable();
                    // The upper bound excludes the current bucket. Example: with hour keys 09:00,
                    // 10:00, 11:00 and 12:00, an after of 09:00 and a before of 12:00, only 10:00
                    // and 11:00 are written. This also stops already-aggregated hours from being
                    // added twice.
                    DateTime before = WebHelper.RoundUtcLocal(DateTime.UtcNow, zone, interval);
                    // The Time of the item that WebHelper.GetLastItemView returns sets the lower
                    // bound. For an empty hourly list, DateTime.MinValue lets every row through.
                    DateTime after = DateTime.SpecifyKind(importList.ItemCount > 0
                        ? (DateTime)((SPItem)WebHelper.GetLastItemView(importList))["Time"]
                        : DateTime.MinValue, DateTimeKind.Utc);
                    var data = from record in t.AsEnumerable()
                               where (WebHelper.RoundUtcLocal(record.Field<DateTime>("Time"), zone, interval) > after
                                   && WebHelper.RoundUtcLocal(record.Field<DateTime>("Time"), zone, interval) < before)
                               group record by WebHelper.RoundUtcLocal(record.Field<DateTime>("Time"), zone, interval) into g
                               select new
                               {
                                   TimeGroup = g.Key,
                                   WFGr = from r in g
                                          group r by r.Field<string>("IDa") into wfg
                                          select new
                                          {

                                              // The descriptive fields come from the first row in
                                              // each IDa group. The four counters are summed as
                                              // doubles across that group's minute rows.
                                              IDa = wfg.Key,
                                              WFName = wfg.Select(r => r.Field<string>("WFName")).ElementAt(0),
                                              ListID = wfg.Select(r => r.Field<string>("ListID")).ElementAt(0),
                                              WebID = wfg.Select(r => r.Field<string>("WebID")).ElementAt(0),
                                              SiteColID = wfg.Select(r => r.Field<string>("SiteColID")).ElementAt(0),
                                              WebAppID = wfg.Select(r => r.Field<string>("WebAppID")).ElementAt(0),
                                              ErrorOccurred = wfg.Sum(r => r.Field<double>("ErrorOccurred")),
                                              Canceled = wfg.Sum(r => r.Field<double>("Canceled")),
                                              Completed = wfg.Sum(r => r.Field<double>("Completed")),
                                              Total = wfg.Sum(r => r.Field<double>("Total"))
                                          }
                               };

                    // The count is the number of (hour, IDa) pairs, which is the number of Method
                    // elements that will be written. Example: 4 pairs give aInt = 25, so progress
                    // reports 25, 50, 75 and 100. If the count is 0, aInt is infinity, but the
                    // loop never runs.
                    int count = data.Aggregate(0, (c, r) => c += r.WFGr.Count());
                    var aInt = 100.0 / count;
                    int countImport = 0;

                    // The hours are written in ascending order, so the last hourly item ends up
                    // with the newest Time, which the next run reads as its lower bound.
                    foreach (var record in data.OrderBy(record => record.TimeGroup))
                    {
                        // One batch is built per hour with a Method element for each IDa.
                        // countImport keeps increasing across batches, so the Method IDs stay
                        // unique and also drive the progress value.
                        var t1 = record.WFGr.Aggregate(new StringBuilder(), (str, i) => str
                                  .AppendFormat("<Method ID=\"{0}\"><SetList>{1}</SetList><SetVar Name=\"Cmd\">{2}</SetVar>" +
                                  "<SetVar Name=\"ID\">{3}</SetVar>" +
                                  "<SetVar Name=\"urn:schemas-microsoft-com:office:office#Time\">{4}</SetVar>" +
                                  "<SetVar Name=\"urn:schemas-microsoft-com:office:office#IDa\">{5}</SetVar>" +
                                  "<SetVar Name=\"urn:schemas-microsoft-com:office:office#WFName\">{6}</SetVar>" +
                                  "<SetVar Name=\"urn:schemas-microsoft-com:office:office#ListID\">{7}</SetVar>" +
                                  "<SetVar Name=\"urn:schemas-microsoft-com:office:office#WebID\">{8}</SetVar>" +
                                  "<SetVar Name=\"urn:schemas-microsoft-com:office:office#SiteColID\">{9}</SetVar>" +
                                  "<SetVar Name=\"urn:schemas-microsoft-com:office:office#WebAppID\">{10}</SetVar>" +
                                  "<SetVar Name=\"urn:schemas-microsoft-com:office:office#ErrorOccurred\">{11}</SetVar>" +
                                  "<SetVar Name=\"urn:schemas-microsoft-com:office:office#Completed\">{12}</SetVar>" +
                                  "<SetVar Name=\"urn:schemas-microsoft-com:office:office#Canceled\">{13}</SetVar>" +
                                  "<SetVar Name=\"urn:schemas-microsoft-com:office:office#Total\">{14}</SetVar></Method>",
                                      string.Format("Method{0}", ++countImport), importList.ID, "Save", "New", SPUtility.CreateISO8601DateTimeFromSystemDateTime(record.TimeGroup), System.Security.SecurityElement.Escape(i.IDa),
                                      System.Security.SecurityElement.Escape(WebHelper.WithoutVersion(i.WFName)), System.Security.SecurityElement.Escape(i.ListID), System.Security.SecurityElement.Escape(i.WebID), System.Security.SecurityElement.Escape(i.SiteColID), System.Security.SecurityElement.Escape(i.WebAppID), i.ErrorOccurred,
                                      i.Completed, i.Canceled, i.Total));

                        // OnError="Return" lets the batch continue past a failing Method.
                        // Per-method results are returned by ProcessBatchData but are not
                        // inspected here.
                        string batchServiceFrom = string.Format("<?xml version=\"1.0\" encoding=\"UTF-8\"?><ows:Batch OnError=\"Return\">{0}</ows:Batch>", t1.ToString());
                        importList.ParentWeb.ProcessBatchData(batchServiceFrom);
                        UpdateProgress((int)(countImport * aInt));
                    }
                    importList.Update();
                }
            }
            finally
            {
                // This restores the caller's AllowUnsafeUpdates value even when the query or a
                // batch throws.
                importList.ParentWeb.AllowUnsafeUpdates = AllowUnsafeUpdates;
            }
        }

    }
}
