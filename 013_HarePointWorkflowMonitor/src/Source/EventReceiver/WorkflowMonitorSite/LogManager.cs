/*
 * Counts finished workflow runs per minute and per workflow association across the farm's web
 * applications, then trims the report list they are written to. AddNewInformation opens the first
 * site collection of the local Central Administration application and builds a MinutlyLog on it.
 * The constructor fixes the report list and a time window once. AddInformation gathers runs inside
 * that window and writes one batch of new items per minute. DeleteLimit then trims the list to the
 * configured size, so it has to run after the new rows are in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;

using System.Data;

using Microsoft.SharePoint.Administration;

namespace HarePoint.WorkflowMonitor
{
    internal static class LogManager
    {
        public static void AddNewInformation()
        {
            // Only Sites[0] of Central Administration is used, because the minute report list is
            // looked up on that site's root web.
            var webApp = SPAdministrationWebApplication.Local;
            
                using (SPSite site = webApp.Sites[0])
                {
                    // If AddInformation throws, DeleteLimit is skipped, but the using block still
                    // disposes the site.
                    MinutlyLog minutly = new MinutlyLog(site);
                    minutly.AddInformation();
                    minutly.DeleteLimit();
                }
        }

        public enum LogKind
        {
            Minutly,
            Hourly,
            Daily
        }

        private class MinutlyLog
        {
            #region Const

            /// <summary>
            /// Set once in the constructor; every read and write below goes to this list and its
            /// ParentWeb.
            /// </summary>
            private SPList List { get; set; }
            /// <summary>
            /// The saved settings are read again on every access, so a changed limit takes effect
            /// on the next DeleteLimit call without building a new log.
            /// </summary>
            private int Limit
            {
                get 
                {
            PropertyCollectionConst objPC = new PropertyCollectionConst();
            PropertyCollectionConst sP = objPC.GetSaveProperty();
            return sP.LimitMinutly;
                }
            }
            /// <summary>
            /// AfterTime and BeforeTime are both exclusive bounds in ObrWFList, and they are fixed
            /// when the object is built.
            /// </summary>
            private DateTime AfterTime { get; set; }
            private DateTime BeforeTime { get; set; }
            /// <summary>
            /// One-minute span shared by the window bounds and by GetExecTime, so run times and
            /// bounds fall on the same grid.
            /// </summary>
            private TimeSpan SpanRound { get; set; }

            #endregion

            #region Ctor

            /// <summary>
            /// The window is computed here, before any collection, so runs that finish while the
            /// scan is going on cannot move its edges.
            /// </summary>
            public MinutlyLog(SPSite site)
            {
                List = WebHelper.GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Minutely");
                SpanRound = new TimeSpan(0, 1, 0);
                AfterTime = GetAfterTime(List, SpanRound);
                BeforeTime = GetBeforeTime(SpanRound);
            }

            /// <summary>
            /// The lower bound resumes after the newest stored minute. An empty list falls back to
            /// two spans before now, which leaves room for exactly one completed minute. For
            /// example, at 10:05:30 it yields 10:03, BeforeTime is 10:05, and only the 10:04 bucket
            /// qualifies.
            /// </summary>
            private static DateTime GetAfterTime(SPList listStore, TimeSpan spanRound)
            {
                DateTime dt;
                if (listStore.ItemCount > 0)
                    dt = (DateTime)WebHelper.GetLastItemView(listStore)["Time"];
                else
                    dt = DateTime.UtcNow.Subtract(new TimeSpan(2 * spanRound.Ticks));
 
                // The Kind is forced to Utc so the comparison with UTC-based run times is not
                // shifted by a stored local or unspecified kind.
                return DateTime.SpecifyKind(WebHelper.Floor(dt, spanRound), DateTimeKind.Utc);
            }
            private static DateTime GetBeforeTime(TimeSpan spanRound)
            {
                return WebHelper.Floor(DateTime.UtcNow, spanRound);
            }

            #endregion

            #region Retrieve

            private DateTime GetExecTime(SPWorkflow wf)
            {
                // Modified is labelled UTC without conversion and then floored to the minute; that
                // minute is both the bucket key and the value tested against the window.
                return WebHelper.Floor(DateTime.SpecifyKind(wf.Modified, DateTimeKind.Utc), SpanRound);
            }

            /// <summary>
            /// Workflows attached to each list are scanned first, then those held by the web
            /// itself, and all of them go into the same dictionary.
            /// </summary>
            private void ObrWFWeb(SPWeb currWeb, Dictionary<DateTime, Dictionary<Guid, StatusCounter>> dic)
            {
                List<SPWorkflow> lWorkflowCollectionWeb, lWorkflowCollectionList;
                foreach (SPList oneList in currWeb.Lists)
                {
                    lWorkflowCollectionWeb = new List<SPWorkflow>(new SPWorkflowCollection(oneList));
                    ObrWFList(currWeb, dic, lWorkflowCollectionWeb);
                }
                lWorkflowCollectionList = new List<SPWorkflow>(new SPWorkflowCollection(currWeb));
                
                ObrWFList(currWeb, dic, lWorkflowCollectionList);
            }

            private void ObrWFList(SPWeb currWeb, Dictionary<DateTime, Dictionary<Guid, StatusCounter>> dicCounter, IEnumerable<SPWorkflow> workflowsList)
            {
                foreach (var wf in workflowsList)
                {
                    DateTime dtExecTime = GetExecTime(wf);
                    // Both bounds are strict, so the last stored minute is not counted twice and
                    // the still-running current minute is left for a later pass.
                    if (dtExecTime > AfterTime && dtExecTime < BeforeTime)
                    {
                        SPWorkflowState stWF = wf.InternalState;
                        // A run counts only when at least one of the Cancelled, Completed or
                        // Faulting flags is set and the Running flag is clear.
                        if ((stWF & (SPWorkflowState.Cancelled | SPWorkflowState.Completed | SPWorkflowState.Faulting)) > 0
                            && (stWF & SPWorkflowState.Running) != SPWorkflowState.Running)
                        {
                            Guid id = wf.AssociationId;
                            // Buckets are keyed by minute, then by association id. All runs of one
                            // association within one minute share a single counter.
                            if (!dicCounter.ContainsKey(dtExecTime))
                            {
                                dicCounter.Add(dtExecTime, new Dictionary<Guid, StatusCounter>());
                            }
                            if (!dicCounter[dtExecTime].ContainsKey(id))
                            {
                                // The location fields are filled only when the counter is created,
                                // from the first run seen; later runs in the bucket only add to
                                // the tallies.
                                dicCounter[dtExecTime].Add(id, new StatusCounter());
                                dicCounter[dtExecTime][id].WebApp = currWeb.Site.WebApplication.Id.ToString();
                                dicCounter[dtExecTime][id].Site = currWeb.Site.ID.ToString();
                                dicCounter[dtExecTime][id].Web = currWeb.ID.ToString();
                                dicCounter[dtExecTime][id].List = wf.ListId.ToString();
                                dicCounter[dtExecTime][id].Assoc = wf.ParentAssociation.Name;
                            }
                            dicCounter[dtExecTime][id].UpdateCounters(stWF);
                        }
                    }
                }
            }

            private Dictionary<DateTime, Dictionary<Guid, StatusCounter>> GetAddedInformation()
            {
                Dictionary<DateTime, Dictionary<Guid, StatusCounter>> dic = new Dictionary<DateTime, Dictionary<Guid, StatusCounter>>();

                PropertyCollection objPC = new PropertyCollection();
                PropertyCollection sP = objPC.GetSaveProperty();

                DataSet dsSchedule = sP.FilterDataJob;

                SPWebService service = SPFarm.Local.Services.GetValue<SPWebService>();

                // The All and Half tables are checked for a row keyed by the empty-GUID string;
                // Rows.Contains needs a primary key on those tables. If neither has that row,
                // nothing is scanned and an empty dictionary comes back.
                bool all = dsSchedule.Tables["All"].Rows.Contains(Guid.Empty.ToString());
                bool half = dsSchedule.Tables["Half"].Rows.Contains(Guid.Empty.ToString());

            if (all || half)
            {
                foreach (SPWebApplication webApp in service.WebApplications)
                {
                    // The Exclude table lists both web application ids and site collection ids; an
                    // excluded web application is skipped together with all its sites.
                    bool exwebApp = dsSchedule.Tables["Exclude"].Rows.Contains(webApp.Id.ToString());
                    if (!exwebApp)
                    {
                        foreach (SPSite site in webApp.Sites)
                        {
                            try
                            {
                                bool exsite = dsSchedule.Tables["Exclude"].Rows.Contains(site.ID.ToString());
                                if (!exsite)
                                {
                                    SPWebCollection webs = site.AllWebs;
                                    // Each web is disposed in its own finally, so one failing web
                                    // still releases its resources before the exception leaves the
                                    // loop.
                                    foreach (SPWeb currWeb in webs)
                                        try
                                        {
                                            ObrWFWeb(currWeb, dic);
                                        }

                                        finally
                                        {
                                            if (currWeb != null)
                                                currWeb.Dispose();
                                        }
                                }
                            }
                            finally
                            {
                                // Site collections opened through the Sites enumeration are
                                // disposed here whether or not they were excluded.
                                if (site != null)
                                    site.Dispose();
                            }
                        }
                    }
                }

                var adminApp = SPAdministrationWebApplication.Local;

                // Central Administration is handled apart from service.WebApplications, with the
                // same exclusion checks.
                bool exAdminApp = dsSchedule.Tables["Exclude"].Rows.Contains(adminApp.Id.ToString());
                if (!exAdminApp)
                {
                    foreach (SPSite site in adminApp.Sites)
                    {
                        try
                        {
                            bool exsite = dsSchedule.Tables["Exclude"].Rows.Contains(site.ID.ToString());
                            if (!exsite)
                            {
                                foreach (SPWeb currWeb in site.AllWebs)
                                {
                                    if (currWeb != null)
                                        currWeb.Dispose();
                                }
                            }
                        }
                        finally
                        {
                            if (site != null)
                                site.Dispose();
                        }
                    }
                }
            }
                return dic;
            }

            #endregion
            #region .. Aggregate ..
            public void AddInformation()
            {
                // The web's flag is saved and restored in finally, so list writes are allowed only
                // for the length of this method.
                bool origSetting = List.ParentWeb.AllowUnsafeUpdates;
                try
                {
                    List.ParentWeb.AllowUnsafeUpdates = true;
                    Dictionary<DateTime, Dictionary<Guid, StatusCounter>> dic = GetAddedInformation();
                    int count = 0;
                    // Minutes are processed in ascending order, so items are written in time
                    // order.
                    foreach (var key in
                        from record in dic.Keys
                        orderby record
                        select record)
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (var key2 in dic[key].Keys)
                        {
                            // The counter runs across all minutes, so every Method ID is unique:
                            // Method1, Method2 and on through the whole run.
                            count++;
                            // Cmd Save with ID New asks the batch to create an item. The
                            // association name is passed through WithoutVersion and then
                            // XML-escaped, because it is inserted as element text.
                            sb.AppendFormat("<Method ID=\"{0}\"><SetList>{1}</SetList>" +
                                "<SetVar Name=\"Cmd\">{2}</SetVar>" +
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
                                String.Format("Method{0}", count), List.ID, "Save", "New",
                                SPUtility.CreateISO8601DateTimeFromSystemDateTime(key),
                                key2, System.Security.SecurityElement.Escape(WebHelper.WithoutVersion(dic[key][key2].Assoc)),
                                dic[key][key2].List, dic[key][key2].Web, dic[key][key2].Site, dic[key][key2].WebApp,
                                dic[key][key2].ErrorOccurred, dic[key][key2].Completed, dic[key][key2].Canceled, dic[key][key2].Total);

                        }
                        // One batch is sent per minute, each holding one Method per association
                        // seen in that minute.
                        List.ParentWeb.ProcessBatchData(string.Format(
                            @"<?xml version=""1.0"" encoding=""UTF-8""?><ows:Batch OnError=""Return"">{0}</ows:Batch>", sb.ToString()));
                    }
                    List.Update();
                }
                finally
                {
                    List.ParentWeb.AllowUnsafeUpdates = origSetting;
                }
            }
            #endregion
            #region .. Delete Limit ..
            /// <summary>
            /// With 1050 items returned and a Limit of 1000, rest is 50, and the first 50 items in
            /// the default view's order are deleted in a single batch. If the count is at or under
            /// the limit, the method returns before sending anything.
            /// </summary>
            public void DeleteLimit()
            {
                bool origSetting = List.ParentWeb.AllowUnsafeUpdates;
                try
                {
                    List.ParentWeb.AllowUnsafeUpdates = true;
                    
                    SPListItemCollection sc = List.GetItems(List.DefaultView);
                    // The count is used both for Method IDs and for the number reported in the log
                    // message.
                    int count = 0;
                    int rest = sc.Count - Limit;
                    if (rest <= 0)
                        return;
                    StringBuilder sb = new StringBuilder();
                    foreach (SPListItem sp in sc)
                    {
                        if (rest <= 0)
                            break;
                        rest--;
                        count++;
                        sb.AppendFormat(@"<Method ID=""{0}""><SetList>{1}</SetList><SetVar Name=""Cmd"">{2}</SetVar><SetVar Name=""ID"">{3}</SetVar></Method>",
                            String.Format("Method{0}", count), List.ID, "Delete", sp.ID);
                    }
                    List.ParentWeb.ProcessBatchData(string.Format(
                       @"<?xml version=""1.0"" encoding=""UTF-8""?><ows:Batch OnError=""Return"">{0}</ows:Batch>",
                       sb.ToString()));
                    List.Update();
                    LoggingService.LogMessage("Info", String.Format(HPWFMMain.LMDeleteItems, List.Title, count));
                }
                catch (Exception err)
                {
                    // The innermost exception is logged, and the error goes no further, so callers
                    // never see a failure from trimming.
                    while (err.InnerException != null)
                        err = err.InnerException;
                    LoggingService.LogError("Error", err.Message, err.StackTrace);
                }
                finally
                {
                    List.ParentWeb.AllowUnsafeUpdates = origSetting;
                }
            }
            #endregion

        }
    }
}
