/*
 * Runs as a SharePoint timer job that rolls the hourly workflow-statistics list up into the daily
 * list in the Central Administration site. Execute checks a status flag and the saved licensing
 * properties. It then waits until no job named HarePoint_WorkflowMonitor_Graph_Minutely is
 * running, calls AgregateImport, and trims the daily list with WebHelper.DeleteItemsBeforeLimit.
 * AgregateImport groups hourly rows by rounded day and by IDa, sums their counters and writes one
 * new daily item per group as batch XML, reporting progress after each day. The job's Properties
 * bag carries exec and disableAfterExec, which Execute's finally block consumes and clears.
 */
using System;
using System.Linq;
using System.Security;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Runtime.InteropServices;
using System.Data;

namespace HarePoint.WorkflowMonitor
{
    public class GraphListDaylyJob : SPJobDefinition
    {
        private SPAdministrationWebApplication CA = SPAdministrationWebApplication.Local;

        /// <summary>
        /// Parameterless constructor that SharePoint needs to rebuild the persisted job definition
        /// when it loads it.
        /// </summary>
        public GraphListDaylyJob()
          :
          base()
        {
        }

        /// <summary>
        /// Registers the job under the fixed name HarePoint_WorkflowMonitor_Graph_Daily for webApp
        /// with no server and a Job lock, so only one server runs each invocation.
        /// </summary>
        public GraphListDaylyJob(SPWebApplication webApp)
            : base(
                "HarePoint_WorkflowMonitor_Graph_Daily",
                webApp,
                null,
                SPJobLockType.Job)
        {

            // The daily window starts at the time WebHelper.ConvertTS gives for 0:08 and ends at
            // the one it gives for 1:00. Only the hour and minute parts of the converted spans are
            // used, so any day part is dropped.
            var span = WebHelper.ConvertTS(new TimeSpan(0, 8, 0));
            var endspan = WebHelper.ConvertTS(new TimeSpan(1, 0, 0));


            SPDailySchedule schedule = new SPDailySchedule()
            {
                BeginHour = span.Hours,
                BeginMinute = span.Minutes,
                EndHour = endspan.Hours,
                EndMinute = endspan.Minutes
            };
            this.Schedule = schedule;
        }

        public override string DisplayName
        {
            get { return HPWFMMain.DisplayNameJobDayly; }
        }

        public override string Description
        {
            get { return HPWFMMain.DescriptionJobDayly; }
        }

        public override void Execute(Guid targetInstanceId)
        {
            try
            {
                // Work happens only when GetVsosStatusStarted returns false. When it returns true,
                // the else branch logs the JobNotLicensing message and nothing else runs. When the
                // saved properties are not licensed, nothing is logged and only the finally block
                // runs.
                if (!WebHelper.GetVsosStatusStarted())
                {
                    PropertyCollectionConst prop = new PropertyCollectionConst().GetSaveProperty();
                    if (prop.Licensing.Licensed)
                    {
                        // Sites[0] of Central Administration holds both report lists; the using
                        // block disposes the SPSite.
                        using (SPSite siteAdmin = SPAdministrationWebApplication.Local.Sites[0])
                        {
                            // One day, passed to AgregateImport as the interval for rounding
                            // timestamps into groups.
                            TimeSpan startCollect = new TimeSpan(1, 0, 0, 0);

                            SPList listImport = WebHelper.GetReportList(siteAdmin.RootWeb, "HarePoint_WorkflowMonitor_Graph_Hourly");
                            // At the call below, listExport (daily) becomes AgregateImport's
                            // importList, the list written to, and listImport (hourly) becomes its
                            // exportList, the list read from.
                            SPList listExport = WebHelper.GetReportList(siteAdmin.RootWeb, "HarePoint_WorkflowMonitor_Graph_Daily");

                            int limitDayly = prop.LimitDayly;

                            //дождаться окончания задачи
                            while (
                                SPAdministrationWebApplication.Local.RunningJobs.Cast<SPRunningJob>().Any
                            (job => job.JobDefinition.Name == "HarePoint_WorkflowMonitor_Graph_Minutely")
                            )
                            { }

                            // Reached only after the loop above sees no running Minutely job; that
                            // loop spins without sleeping, so the import never overlaps that job.
                            // exec stays true until the finally block clears it.
                            this.Properties["exec"] = true;

                            //Agregate and Import Data from Hourly to Daily
                            AgregateImport(listExport, listImport, startCollect);

                            //Delete items
                            WebHelper.DeleteItemsBeforeLimit(listExport, limitDayly);
                        }

                        // Success is logged only on the licensed path, after trimming has
                        // finished.
                        LoggingService.LogMessage("Info", String.Format(HPWFMMain.LMJobSucceded, DisplayName));

                    }
                }
                else
                {
                    LoggingService.LogMessage("Info", String.Format(HPWFMMain.JobNotLicensing, DisplayName));
                }
            }
            catch (Exception ex)
            {
                // Walks to the innermost exception so the logged message and stack trace are those
                // of the root cause.
                while (ex.InnerException != null)
                    ex = ex.InnerException;

                LoggingService.LogError("Error", ex.Message, ex.StackTrace);

                LoggingService.LogMessage("Error", String.Format(HPWFMMain.LMJobError, DisplayName));
            }
            finally
            {
                // Runs on every path. It applies and resets a pending disableAfterExec request, so
                // the job disables itself after one more run, and it clears exec. The cast
                // requires disableAfterExec to be present as a bool.
                this.IsDisabled = (bool)this.Properties["disableAfterExec"];
                this.Properties["disableAfterExec"] = false;
                this.Properties["exec"] = false;
            }
        }

        /// <summary>
        /// Writes one new item to importList for each (day, IDa) pair in exportList's rows whose
        /// rounded Time lies after the last item already in importList and before the rounded
        /// current time. Days are the keys WebHelper.RoundUtcLocal returns for the given interval.
        /// </summary>
        private void AgregateImport(SPList importList, SPList exportList, TimeSpan interval)
        {
            // AllowUnsafeUpdates is saved here and restored in the finally block, so the batch
            // writes below can run and the web's setting is put back afterwards.
            bool _allowUnsafeUpdates = importList.ParentWeb.AllowUnsafeUpdates;

            try
            {
                importList.ParentWeb.AllowUnsafeUpdates = true;
                // An empty source list skips everything, including importList.Update.
                if (exportList.ItemCount > 0)
                {
                    PropertyCollectionConst prop = new PropertyCollectionConst().GetSaveProperty();
                    SPTimeZone zone = prop.TimeZone;

                    DataTable dt = exportList.Items.GetDataTable();

                    // Rows whose rounded time equals this rounded current time fail the strict <
                    // test and are left for a later run.
                    DateTime before = WebHelper.RoundUtcLocal(DateTime.UtcNow, zone, interval);
                    // after is the Time of the item WebHelper.GetLastItemView returns from
                    // importList, or DateTime.MinValue when importList is empty, so a first run
                    // takes every group below before.
                    DateTime after = DateTime.SpecifyKind(importList.ItemCount > 0 ? (DateTime)WebHelper.GetLastItemView(importList)["Time"] : DateTime.MinValue, DateTimeKind.Utc);

                    // The strict > after test skips a group whose key equals the last stored Time,
                    // so a day already written is not imported again.
                    var q = from record in dt.AsEnumerable()
                            where WebHelper.RoundUtcLocal(record.Field<DateTime>("Time"), zone, interval) > after
                            && WebHelper.RoundUtcLocal(record.Field<DateTime>("Time"), zone, interval) < before
                            group record by WebHelper.RoundUtcLocal(record.Field<DateTime>("Time"), zone, interval);

                    var result = from g in q
                                 select new
                                 {
                                     TimeGroup = g.Key,
                                     WFGr = from wfg in g
                                            group wfg by wfg.Field<string>("IDa")
                                                into WFgroup
                                                select new
                                                {
                                                    // Text fields come from the first row of each IDa
                                                    // group, while counters are summed. Example: two
                                                    // hourly rows for one IDa on the same day with
                                                    // Completed 3 and 4 give Completed 7.
                                                    IDa = WFgroup.Key,
                                                    WFName = WFgroup.Select(r => r.Field<string>("WFName")).ElementAt(0),
                                                    ListID = WFgroup.Select(r => r.Field<string>("ListID")).ElementAt(0),
                                                    WebID = WFgroup.Select(r => r.Field<string>("WebID")).ElementAt(0),
                                                    SiteColID = WFgroup.Select(r => r.Field<string>("SiteColID")).ElementAt(0),
                                                    WebAppID = WFgroup.Select(r => r.Field<string>("WebAppID")).ElementAt(0),

                                                    ErrorOccurred = WFgroup.Sum(r => r.Field<double>("ErrorOccurred")),

                                                    Canceled = WFgroup.Sum(r => r.Field<double>("Canceled")),

                                                    Completed = WFgroup.Sum(r => r.Field<double>("Completed")),

                                                    Total = WFgroup.Sum(r => r.Field<double>("Total"))
                                                }
                                 };

                    // count is the total number of (day, IDa) groups, which is the number of items
                    // to write. Because result is a deferred query, this line and the foreach
                    // below each evaluate it over dt. Every group holds at least one row, so count
                    // is non-zero whenever the loop body runs.
                    int count = result.Aggregate(0, (c, r) => c += r.WFGr.Count());

                    int countCur = 0;

                    // Days are written in ascending order, one batch per day.
                    foreach (var record in result.OrderBy(r => r.TimeGroup))
                    {
                        StringBuilder batch = record.WFGr.Aggregate(new StringBuilder(), (str, i) =>
                        {
                            // countCur is shared across all days, so Method IDs stay unique within
                            // the run and progress is cumulative.
                            countCur++;
                            // Cmd Save with ID New creates a new item per Method. Only the
                            // workflow name is XML-escaped before insertion.
                            return str.AppendFormat(
                                @"<Method ID=""{0}"">
                                    <SetList>{1}</SetList>
                                    <SetVar Name=""Cmd"">{2}</SetVar>
                                    <SetVar Name=""ID"">{3}</SetVar>
                                    <SetVar Name=""urn:schemas-microsoft-com:office:office#Time"">{4}</SetVar>
                                    <SetVar Name=""urn:schemas-microsoft-com:office:office#IDa"">{5}</SetVar>
                                    <SetVar Name=""urn:schemas-microsoft-com:office:office#WFName"">{6}</SetVar>
                                    <SetVar Name=""urn:schemas-microsoft-com:office:office#ListID"">{7}</SetVar>
                                    <SetVar Name=""urn:schemas-microsoft-com:office:office#WebID"">{8}</SetVar>
                                    <SetVar Name=""urn:schemas-microsoft-com:office:office#SiteColID"">{9}</SetVar>
                                    <SetVar Name=""urn:schemas-microsoft-com:office:office#WebAppID"">{10}</SetVar>

                                    <SetVar Name=""urn:schemas-microsoft-com:office:office#ErrorOccurred"">{11}</SetVar>
                                    <SetVar Name=""urn:schemas-microsoft-com:office:office#Completed"">{12}</SetVar>
                                    <SetVar Name=""urn:schemas-microsoft-com:office:office#Canceled"">{13}</SetVar>

                                    <SetVar Name=""urn:schemas-microsoft-com:office:office#Total"">{14}</SetVar>
                                </Method>",
                                string.Format("Method{0}", countCur),
                                importList.ID,
                                "Save",
                                "New",
                                SPUtility.CreateISO8601DateTimeFromSystemDateTime(record.TimeGroup),

                                i.IDa,//IDa
                                SecurityElement.Escape(WebHelper.WithoutVersion(i.WFName)),
                                i.ListID,
                                i.WebID,
                                i.SiteColID,
                                i.WebAppID,
                                i.ErrorOccurred,

                                i.Completed,
                                i.Canceled,

                                i.Total);
                        });

                        // Wraps all Methods for one day in a single ows:Batch document.
                        string newBuild = string.Format(
                        @"<?xml version=""1.0"" encoding=""UTF-8""?><ows:Batch OnError=""Return"">{0}</ows:Batch>", batch.ToString());

                        importList.ParentWeb.ProcessBatchData(newBuild);

                        // Example: count 40 and a first day with 10 groups give countCur 10 and
                        // progress 10*100/40 = 25; integer division truncates.
                        UpdateProgress(countCur * 100 / count);
                    }

                    // Called once, after all batches have been processed.
                    importList.Update();
                }
            }
            finally
            {
                importList.ParentWeb.AllowUnsafeUpdates = _allowUnsafeUpdates;
            }
        }
    }
}
