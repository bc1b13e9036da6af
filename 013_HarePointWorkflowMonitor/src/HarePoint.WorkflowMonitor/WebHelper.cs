/*
 * Supplies the shared helpers for a monitoring tool that runs on the Central Administration web
 * application. It finds or creates hidden lists in the root web of that application's first site
 * collection, edits and trims their items in batches, and checks and rebuilds timer jobs. The Get
 * methods call the matching Create method when a lookup by title returns nothing. The list-writing
 * helpers switch AllowUnsafeUpdates on and restore the earlier value in a finally block.
 * GetVsosStatusStarted ties these together: it scans running jobs, recreates stalled ones, and
 * closes an unfinished entry in the Vsos log under the static lock object. The remaining extension
 * methods round dates across time zones, format durations, build links for workflows and items,
 * and reach non-public members through reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using System.Threading;

using HarePoint.WorkflowMonitor.Actions;


namespace HarePoint.WorkflowMonitor
{
    public static class WebHelper
    {
        #region Objects

        /// <summary>
        /// Returns the hidden diagram-archive document library, creating it when the title lookup
        /// finds nothing. The result is null when creation fails, because CreateDiagramArchive logs
        /// the error and returns null.
        /// </summary>
        internal static SPList GetDiagramArchive()
        {
            // GetVsosStatusStarted, ClearLogs, GetTimeZoneById, ScheduleDescription and GetLambda
            // open the admin application's first site collection in the same way, so the hidden
            // lists and the root-web time zone all come from the same root web.
            using (var site = SPAdministrationWebApplication.Local.Sites[0])
            {
                // TryGetList matches by title and returns null instead of throwing when no list
                // has that title; that null is what triggers creation.
                var bpa = site.RootWeb.Lists.TryGetList("HarePoint_WorkflowMonitor_DiagramArchive");

                if (bpa == null)
                {
                    bpa = CreateDiagramArchive(site.RootWeb);
                }
                return bpa;
            }
        }

        /// <summary>
        /// Finds a list by title in the given web and creates it with the report column layout when
        /// it is absent. Callers in this file pass the names of the minutely, hourly and daily
        /// graph lists. Returns null when creation fails.
        /// </summary>
        internal static SPList GetReportList(SPWeb valWeb, string nameList)
        {
            var rl = valWeb.Lists.TryGetList(nameList);

            if (rl == null)
            {
                rl = CreateReportList(valWeb, nameList);
            }
            return rl;
        }

        /// <summary>
        /// Uses the same find-or-create pattern for the Vsos log, which is always looked up in the
        /// root web of the site passed in.
        /// </summary>
        internal static SPList GetVsosLog(SPSite site)
        {
            var vl = site.RootWeb.Lists.TryGetList("HarePoint_WorkflowMonitor_Vsos_Log");

            if (vl == null)
            {
                vl = CreateVsosLog(site.RootWeb);
            }
            return vl;
        }

        /// <summary>
        /// Scans every job definition on the admin web application for the Vsos job name. If
        /// several definitions match, the last one wins. The as-cast yields null when the match is
        /// not a Vsos instance, and null is also returned when no job has that name.
        /// </summary>
        internal static Vsos GetVsosInstance()
        {
            Vsos vsos = null;
            foreach (SPJobDefinition job in SPAdministrationWebApplication.Local.JobDefinitions)
            {
                if (job.Name == "HarePoint_WorkflowMonitor_Vsos")
                {
                    vsos = job as Vsos;
                }
            }
            return vsos;
        }

        /// <summary>
        /// Creates a hidden generic list with eleven required columns and an unpaged default view
        /// sorted by Time ascending, with a 30000-row limit. On failure the innermost exception is
        /// logged and the method returns what it has: null if the list was never added, otherwise
        /// the partly configured list.
        /// </summary>
        internal static SPList CreateReportList(SPWeb currWeb, string nameList)
        {
            // The earlier AllowUnsafeUpdates value is saved so that the finally block can put it
            // back even when a step throws.
            bool _unsafe = currWeb.AllowUnsafeUpdates;
            SPList sPList = null;
            try
            {
                currWeb.AllowUnsafeUpdates = true;
                // Lists.Add returns the new list's GUID, which is then used to fetch the SPList
                // object.
                var listID = currWeb.Lists.Add(nameList, "", SPListTemplateType.GenericList);
                sPList = currWeb.Lists[listID];
                sPList.Hidden = true;
                var fields = sPList.Fields;
                // Fields.Add returns the internal name of each new column. The view code below
                // uses those names with GetFieldByInternalName, because they can differ from the
                // display names passed in.
                var fTime = fields.Add("Time", SPFieldType.DateTime, true);
                var fIDa = fields.Add("IDa", SPFieldType.Text, true);
                var fWFName = fields.Add("WFName", SPFieldType.Text, true);
                var fListID = fields.Add("ListID", SPFieldType.Text, true);
                var fWebID = fields.Add("WebID", SPFieldType.Text, true);
                var fSiteColID = fields.Add("SiteColID", SPFieldType.Text, true);
                var fWebAppID = fields.Add("WebAppID", SPFieldType.Text, true);
                var fErrorOccurred = fields.Add("ErrorOccurred", SPFieldType.Number, true);
                var fCanceled = fields.Add("Canceled", SPFieldType.Number, true);
                var fCompleted = fields.Add("Completed", SPFieldType.Number, true);
                var fTotal = fields.Add("Total", SPFieldType.Number, true);
                // Saves the hidden flag and the new columns before the default view is edited.
                sPList.Update();
                var dw = sPList.DefaultView;
                dw.ViewFields.Add(sPList.Fields.GetFieldByInternalName(fTime));
                dw.ViewFields.Add(sPList.Fields.GetFieldByInternalName(fIDa));
                dw.ViewFields.Add(sPList.Fields.GetFieldByInternalName(fWFName));
                dw.ViewFields.Add(sPList.Fields.GetFieldByInternalName(fListID));
                dw.ViewFields.Add(sPList.Fields.GetFieldByInternalName(fWebID));
                dw.ViewFields.Add(sPList.Fields.GetFieldByInternalName(fSiteColID));
                dw.ViewFields.Add(sPList.Fields.GetFieldByInternalName(fWebAppID));
                dw.ViewFields.Add(sPList.Fields.GetFieldByInternalName(fErrorOccurred));
                dw.ViewFields.Add(sPList.Fields.GetFieldByInternalName(fCanceled));
                dw.ViewFields.Add(sPList.Fields.GetFieldByInternalName(fCompleted));
                dw.ViewFields.Add(sPList.Fields.GetFieldByInternalName(fTotal));
                // DeleteItemsBeforeLimit removes rows from the front of this view, so sorting
                // ascending by Time makes it drop the oldest items first.
                dw.Query = @"
                <OrderBy>
                <FieldRef Name='Time' Ascending='TRUE' />
                </OrderBy>";
                dw.Paged = false;
                // GetLastItemView takes the smaller of the list's item count and this row limit
                // when it picks the last row.
                dw.RowLimit = 30000;
                dw.Update();
                LoggingService.LogMessage("Info", String.Format(HPWFMMain.LMListCreated, nameList));
            }
            catch (Exception e)
            {
                // Unwraps to the innermost exception so that the log shows the root cause; the
                // other catch blocks in this class use the same pattern.
                while (e.InnerException != null)
                    e = e.InnerException;
                LoggingService.LogError("Error", e.Message, e.StackTrace);
            }
            finally
            {
                // Restoring the value in finally keeps an exception during creation from leaving
                // the web with AllowUnsafeUpdates switched on.
                currWeb.AllowUnsafeUpdates = _unsafe;
            }
            return sPList;
        }

        /// <summary>
        /// Deletes the list with the given title and saves the web, with AllowUnsafeUpdates on for
        /// the call. Any error is swallowed, including the case where no list has that title. In
        /// that case the web is left unchanged and no exception reaches the caller.
        /// </summary>
        internal static void DeleteListUnsafe(this SPWeb web, string name)
        {
            bool _unsafe = web.AllowUnsafeUpdates;
            try
            {
                web.AllowUnsafeUpdates = true;
                web.Lists[name].Delete();
                web.Update();
            }
            catch { }
            finally
            {
                web.AllowUnsafeUpdates = _unsafe;
            }
        }

        /// <summary>
        /// Creates the hidden Vsos log with nine required columns, including the Note column Log
        /// that collects messages and the Boolean IsFirstVsos flag. Its default view is sorted by
        /// TimeStart ascending with a 10000-row limit. Failure handling matches CreateReportList:
        /// the root error is logged, and null or a partly built list is returned.
        /// </summary>
        internal static SPList CreateVsosLog(SPWeb currWeb)
        {
            var namelist = "HarePoint_WorkflowMonitor_Vsos_Log";
            bool _unsafe = currWeb.AllowUnsafeUpdates;
            SPList sPList = null;
            try
            {
                currWeb.AllowUnsafeUpdates = true;
                var listID = currWeb.Lists.Add(namelist, "", SPListTemplateType.GenericList);
                sPList = currWeb.Lists[listID];
                sPList.Hidden = true;
                var fields = sPList.Fields;
                var fTimeStart = fields.Add("TimeStart", SPFieldType.DateTime, true);
                var fLog = fields.Add("Log", SPFieldType.Note, true);
                var fPhase = fields.Add("Phase", SPFieldType.Text, true);
                var fPerc = fields.Add("Perc", SPFieldType.Number, true);
                var fKolM = fields.Add("KolM", SPFieldType.Number, true);
                var fKolH = fields.Add("KolH", SPFieldType.Number, true);
                var fKolD = fields.Add("KolD", SPFieldType.Number, true);
                var fStatus = fields.Add("Status", SPFieldType.Text, true);
                // GetVsosStatusStarted reads IsFirstVsos to decide whether an interrupted run also
                // clears the three graph lists.
                var fIsFirst = fields.Add("IsFirstVsos", SPFieldType.Boolean, true);
                sPList.Update();
                var dw = sPList.DefaultView;
                dw.ViewFields.Add(sPList.Fields.GetFieldByInternalName(fTimeStart));
                dw.ViewFields.Add(sPList.Fields.GetFieldByInternalName(fLog));
                dw.ViewFields.Add(sPList.Fields.GetFieldByInternalName(fPhase));
                dw.ViewFields.Add(sPList.Fields.GetFieldByInternalName(fPerc));
                dw.ViewFields.Add(sPList.Fields.GetFieldByInternalName(fKolM));
                dw.ViewFields.Add(sPList.Fields.GetFieldByInternalName(fKolH));
                dw.ViewFields.Add(sPList.Fields.GetFieldByInternalName(fKolD));
                dw.ViewFields.Add(sPList.Fields.GetFieldByInternalName(fStatus));
                dw.ViewFields.Add(sPList.Fields.GetFieldByInternalName(fIsFirst));
                dw.Query = @"
                <OrderBy>
                <FieldRef Name='TimeStart' Ascending='TRUE' />
                </OrderBy>";
                dw.Paged = false;
                dw.RowLimit = 10000;
                dw.Update();
                LoggingService.LogMessage("Info", String.Format(HPWFMMain.LMListCreated, namelist));
            }
            catch (Exception e)
            {
                while (e.InnerException != null)
                    e = e.InnerException;
                LoggingService.LogError("Error", e.Message, e.StackTrace);
            }
            finally
            {
                currWeb.AllowUnsafeUpdates = _unsafe;
            }
            return sPList;
        }


        /// <summary>
        /// Creates the diagram archive as a hidden document library with no extra columns. Returns
        /// null if adding the library fails.
        /// </summary>
        internal static SPList CreateDiagramArchive(SPWeb currWeb)
        {
            var namelist = "HarePoint_WorkflowMonitor_DiagramArchive";
            bool _unsafe = currWeb.AllowUnsafeUpdates;
            SPList list = null;
            try
            {
                currWeb.AllowUnsafeUpdates = true;
                var listId = currWeb.Lists.Add(namelist, "", SPListTemplateType.DocumentLibrary);
                list = currWeb.Lists[listId];
                list.Hidden = true;
                list.Update();
                LoggingService.LogMessage("Info", String.Format(HPWFMMain.LMListCreated, namelist));
            }
            catch (Exception e)
            {
                while (e.InnerException != null)
                    e = e.InnerException;
                LoggingService.LogError("Error", e.Message, e.StackTrace);
            }
            finally
            {
                currWeb.AllowUnsafeUpdates = _unsafe;
            }
            return list;
        }
        #endregion

        #region Extension methods

        /// <summary>
        /// Adds a new run entry to the Vsos log: the start time, empty log text, phase
        /// Initialization, zero for Perc and the three Kol columns, status None, and the given
        /// first-run flag. The item's UniqueId is returned in id for later ChangeItemValueInVsosLog
        /// calls.
        /// </summary>
        internal static void AddItemInVsosLog(this SPList list, DateTime time, out Guid id, bool firstVsos)
        {
            // The out parameter is assigned before the try so it holds Guid.Empty on the error
            // path, which the caller can test for.
            id = Guid.Empty;
            bool _unsafe = list.ParentWeb.AllowUnsafeUpdates;
            try
            {
                list.ParentWeb.AllowUnsafeUpdates = true;
                var items = list.Items;
                var item = items.Add();
                item["TimeStart"] = time;
                item["Log"] = "";
                item["Phase"] = "Initialization";
                item["Perc"] = 0;
                item["KolM"] = 0;
                item["KolH"] = 0;
                item["KolD"] = 0;
                // Status None marks the run as not yet finished. When the newest entry is still
                // None and no Vsos job counts as running, GetVsosStatusStarted treats it as an
                // interrupted run.
                item["Status"] = VsosStatus.None;
                item["IsFirstVsos"] = firstVsos;
                item.Update();
                // UniqueId is read after Update, once the item has been saved.
                id = item.UniqueId;
            }
            catch (Exception e)
            {
                while (e.InnerException != null)
                    e = e.InnerException;
                LoggingService.LogError("Error", e.Message, e.StackTrace);
            }
            finally
            {
                list.ParentWeb.AllowUnsafeUpdates = _unsafe;
            }
        }

        /// <summary>
        /// Sets one field on the Vsos log item whose UniqueId equals id and saves the item.
        /// list.Items[id] looks the item up by that GUID, which is the value AddItemInVsosLog
        /// returns. A missing item or an unknown field name ends in the catch block and is only
        /// logged.
        /// </summary>
        internal static void ChangeItemValueInVsosLog<T>(this SPList list, Guid id, string field, T value)
        {
            bool _unsafe = list.ParentWeb.AllowUnsafeUpdates;
            try
            {
                list.ParentWeb.AllowUnsafeUpdates = true;
                var item = list.Items[id];
                item[field] = value;
                item.Update();
            }
            catch (Exception e)
            {
                while (e.InnerException != null)
                    e = e.InnerException;
                LoggingService.LogError("Error", e.Message, e.StackTrace);
            }
            finally
            {
                list.ParentWeb.AllowUnsafeUpdates = _unsafe;
            }
        }

        /// <summary>
        /// Writes a duration using only the units it needs, from the largest unit down to seconds.
        /// Anything under one second, including negative spans, becomes "less 1s". For example, 90
        /// seconds gives "1m 30s", 3725 seconds gives "1h 2m 5s", and 26 hours gives "1d 2h 0m 0s".
        /// Fractions of a second are dropped.
        /// </summary>
        internal static string ToFormatString(this TimeSpan ts)
        {
            if (ts < TimeSpan.FromSeconds(1))
            {
                return "less 1s";
            }
            else if (ts < TimeSpan.FromMinutes(1))
            {
                return string.Format("{0}s", ts.Seconds);
            }
            else if (ts < TimeSpan.FromHours(1))
            {
                return string.Format("{0}m {1}s", ts.Minutes, ts.Seconds);
            }
            else if (ts < TimeSpan.FromDays(1))
            {
                return string.Format("{0}h {1}m {2}s", ts.Hours, ts.Minutes, ts.Seconds);
            }
            else
            {
                return string.Format("{0}d {1}h {2}m {3}s", ts.Days, ts.Hours, ts.Minutes, ts.Seconds);
            }
        }

        /// <summary>
        /// Reads a workflow's status text through two non-public SPWorkflow methods found by
        /// reflection. GetIStatus is called with argument 0 to get a number, and that number is
        /// passed to GetIStatusAsText. If either method is missing the result is an empty string.
        /// Any exception during reflection, invocation or the cast gives "Unknown status".
        /// </summary>
        internal static string GetWorkflowStatusAsText(this SPWorkflow wf)
        {
            try
            {
                Type type = wf.GetType();
                MethodInfo mi = type.GetMethod("GetIStatus", BindingFlags.Instance | BindingFlags.NonPublic);
                if (mi == null)
                {
                    return ("");
                }
                // Invoke returns an object, so a result that is not an int throws
                // InvalidCastException here and ends in the catch block.
                int o = (int)mi.Invoke(wf, new object[] { 0 });
                MethodInfo mi_text = type.GetMethod("GetIStatusAsText", BindingFlags.Instance | BindingFlags.NonPublic);
                if (mi_text == null)
                {
                    return ("");
                }
                return (mi_text.Invoke(wf, new object[] { o }) as string);
            }
            catch { return ("Unknown status"); }
        }

        /// <summary>
        /// Makes the same reflective call as GetWorkflowStatusAsText but returns the raw number. It
        /// returns 0 when GetIStatus is missing, so a missing method and a status of 0 look the
        /// same. There is no try block, so invocation and cast errors reach the caller.
        /// </summary>
        internal static int GetWorkflowStatusAsInt(SPWorkflow wf)
        {
            Type type = wf.GetType();
            MethodInfo mi = type.GetMethod("GetIStatus", BindingFlags.Instance | BindingFlags.NonPublic);
            if (mi == null)
            {
                return 0;
            }
            int result = (int)mi.Invoke(wf, new object[] { 0 });
            return result;
        }


        /// <summary>
        /// Deletes every item in one server round trip. It builds one Delete Method element per
        /// item and sends them all through ProcessBatchData on the parent web. With
        /// OnError="Return", batch processing stops at the first failing command instead of
        /// continuing.
        /// </summary>
        internal static void ClearList(this SPList list)
        {
            var _unsafe = list.ParentWeb.AllowUnsafeUpdates;
            try
            {
                list.ParentWeb.AllowUnsafeUpdates = true;
                // list.Items loads every item in the list only to read their IDs; an empty list
                // produces an empty batch.
                var items = list.Items.Cast<SPListItem>();
                // Each Method ID is "Method" plus the item ID, which keeps IDs unique within the
                // batch. For example, items 3 and 7 give Method3 and Method7, each carrying the
                // list GUID and Cmd Delete.
                var aggregateString = items.Aggregate(new StringBuilder(), (str, item) =>
                str.AppendFormat(@"<Method ID=""{0}""><SetList>{1}</SetList><SetVar Name=""Cmd"">{2}</SetVar><SetVar Name=""ID"">{3}</SetVar></Method>",
                                 string.Format("Method{0}", item.ID), list.ID, "Delete", item.ID));

                list.ParentWeb.ProcessBatchData(string.Format(
                @"<?xml version=""1.0"" encoding=""UTF-8""?><ows:Batch OnError=""Return"">{0}</ows:Batch>",
                aggregateString)
                );
                list.Update();
            }
            catch (Exception e)
            {
                while (e.InnerException != null)
                    e = e.InnerException;
                LoggingService.LogError("Error", e.Message, e.StackTrace);
            }
            finally
            {
                list.ParentWeb.AllowUnsafeUpdates = _unsafe;
            }
        }

        /// <summary>
        /// Trims a list to limit items by deleting, in one batch, from the start of its default
        /// view. The lists created here are sorted by time ascending, so the oldest items go first.
        /// With 105 items and a limit of 100, kol is 5, the first five rows are deleted and the log
        /// message reports 5. Nothing is sent when the count is already at or below the limit.
        /// </summary>
        internal static void DeleteItemsBeforeLimit(this SPList list, int limit)
        {
            bool _unsafe = list.ParentWeb.AllowUnsafeUpdates;
            try
            {
                list.ParentWeb.AllowUnsafeUpdates = true;
                var items = list.GetItems(list.DefaultView);
                int i = 0;
                int kol = items.Count - limit;
                if (kol <= 0)
                {
                    // Returning inside try still runs the finally block, so AllowUnsafeUpdates is
                    // restored on this early exit too.
                    return;
                }
                var aggregateString = new StringBuilder();
                foreach (SPListItem item in items)
                {
                    if (kol <= 0)
                        break;
                    kol--;
                    // i counts deletions and also serves as the Method ID suffix, so the batch IDs
                    // run Method1, Method2 and so on, in view order.
                    i++;
                    aggregateString.AppendFormat(@"<Method ID=""{0}""><SetList>{1}</SetList><SetVar Name=""Cmd"">{2}</SetVar><SetVar Name=""ID"">{3}</SetVar></Method>",
                                 string.Format("Method{0}", i), list.ID, "Delete", item.ID);
                }
                list.ParentWeb.ProcessBatchData(string.Format(
                @"<?xml version=""1.0"" encoding=""UTF-8""?><ows:Batch OnError=""Return"">{0}</ows:Batch>",
                aggregateString.ToString())
                );
                list.Update();
                LoggingService.LogMessage("Info", String.Format(HPWFMMain.LMDeleteItems, list.Title, i));
            }
            catch (Exception e)
            {
                while (e.InnerException != null)
                    e = e.InnerException;
                LoggingService.LogError("Error", e.Message, e.StackTrace);
            }
            finally
            {
                list.ParentWeb.AllowUnsafeUpdates = _unsafe;
            }
        }


        /// <summary>
        /// Округляет DateTime по указанному TimeSpan
        /// </summary>
        /// <param name="date">Округляемое время</param>
        /// <param name="span">TimeSpan по которому нужно округлить</param>
        public static DateTime Round(this DateTime date, TimeSpan span)
        {
            // Rounds to a nearby multiple of span by adding half a span plus one tick before
            // integer division. With a 10-tick span: 15 gives (15+5+1)/10 = 2, that is 20; 14
            // gives 20/10 = 2, that is 20; 13 gives 19/10 = 1, that is 10. A zero span throws
            // DivideByZeroException. The result's Kind is Unspecified because only ticks are
            // passed on.
            long ticks = (date.Ticks + (span.Ticks / 2) + 1) / span.Ticks;
            return new DateTime(ticks * span.Ticks);
        }

        /// <summary>
        /// Counts the days from date to the same day one month later, so it equals the current
        /// month's length only when that day exists in the next month. The 15th of a 31-day month
        /// gives 31. The 31st of a month followed by a 28-day month gives 28, because AddMonths
        /// clamps to that month's last day.
        /// </summary>
        public static int GetKolDayInMonth(this DateTime date)
        {
            return (int)(date.AddMonths(1).Subtract(date).TotalDays);
        }

        /// <summary>
        /// Округляет DateTime в меньшую сторону по указанному TimeSpan
        /// </summary>
        /// <param name="date">Округляемое время</param>
        /// <param name="span">TimeSpan по которому нужно округлить</param>
        public static DateTime Floor(this DateTime date, TimeSpan span)
        {
            // Integer division drops the remainder, so with a 10-tick span 19 becomes 10. Kind
            // comes back as Unspecified, and a zero span throws.
            long ticks = date.Ticks / span.Ticks;
            return new DateTime(ticks * span.Ticks);
        }
        /// <summary>
        /// округляет DateTime в меньшую сторону по указанному интервалу
        /// </summary>
        /// <param name="date">время для округления</param>
        /// <param name="interval">интервал</param>
        public static DateTime Floor(this DateTime date, TimeSpanRound interval)
        {
            // Each case clears its own unit and falls through with goto to the next smaller one,
            // so monthly resets the day, hour, minute, second and millisecond in turn. For
            // example, day 17 at 14:35:20.250 becomes day 1 at 00:00:00.000. Ticks finer than a
            // millisecond are kept, the Add calls keep Kind, and an interval not named here
            // returns date unchanged.
            switch (interval)
            {
                case TimeSpanRound.monthly:
                    date = date.AddDays(-1 * date.Day + 1);
                    goto case TimeSpanRound.dayly;
                case TimeSpanRound.dayly:
                    date = date.AddHours(-1 * date.Hour);
                    goto case TimeSpanRound.hourly;
                case TimeSpanRound.hourly:
                    date = date.AddMinutes(-1 * date.Minute);
                    goto case TimeSpanRound.minutly;
                case TimeSpanRound.minutly:
                    date = date.AddSeconds(-1 * date.Second);
                    date = date.AddMilliseconds(-1 * date.Millisecond);
                    break;
            }
            return date;
        }
        /// <summary>
        /// округляет DateTime в большую сторону по указанному интервалу
        /// </summary>
        /// <param name="date">время для округления</param>
        /// <param name="interval">интервал</param>
        public static DateTime Ceil(this DateTime date, TimeSpanRound interval)
        {
            // Floors to the interval and then adds one unit, so a value already on a boundary
            // still moves up. With hourly, 14:00:00 gives 15:00:00, and 14:00:01 also gives
            // 15:00:00. Intervals not listed leave date unchanged.
            switch (interval)
            {
                case TimeSpanRound.monthly:
                    var mon = date.Floor(interval);
                    date = mon.AddMonths(1);
                    break;
                case TimeSpanRound.dayly:
                    var day = date.Floor(interval);
                    date = day.AddDays(1);
                    break;
                case TimeSpanRound.hourly:
                    var hor = date.Floor(interval);
                    date = hor.AddHours(1);
                    break;
                case TimeSpanRound.minutly:
                    date = date.Floor(interval).AddMinutes(1);
                    break;
            }
            return date;
        }
        /// <summary>
        /// добавляет к DateTime указанный интервал
        /// </summary>
        /// <param name="date">время</param>
        /// <param name="interval">интервал</param>
        public static DateTime Add(this DateTime date, TimeSpanRound interval)
        {
            // Steps forward one unit of the interval. Monthly uses AddMonths, so a day the next
            // month lacks is clamped to that month's last day. Any other interval returns date as
            // it is.
            switch (interval)
            {
                case TimeSpanRound.minutly:
                    date = date.AddMinutes(1);
                    break;
                case TimeSpanRound.hourly:
                    date = date.AddHours(1);
                    break;
                case TimeSpanRound.dayly:
                    date = date.AddDays(1);
                    break;
                case TimeSpanRound.monthly:
                    date = date.AddMonths(1);
                    break;
            }
            return date;
        }
        /// <summary>
        /// вычитает из DateTime указанный интервал
        /// </summary>
        /// <param name="date">время</param>
        /// <param name="interval">интервал</param>
        public static DateTime Subtract(this DateTime date, TimeSpanRound interval)
        {
            // Mirrors Add: steps back one unit, with the same clamping for monthly and no change
            // for intervals not listed.
            switch (interval)
            {
                case TimeSpanRound.minutly:
                    date = date.AddMinutes(-1);
                    break;
                case TimeSpanRound.hourly:
                    date = date.AddHours(-1);
                    break;
                case TimeSpanRound.dayly:
                    date = date.AddDays(-1);
                    break;
                case TimeSpanRound.monthly:
                    date = date.AddMonths(-1);
                    break;
            }
            return date;
        }
        /// <summary>
        /// Округляет DateTime в большую сторону по указанному TimeSpan
        /// </summary>
        /// <param name="date">Округляемое время</param>
        /// <param name="span">TimeSpan по которому нужно округлить</param>
        public static DateTime Ceil(this DateTime date, TimeSpan span)
        {
            // Rounds up to the next multiple of span by adding span minus one tick before
            // dividing. Unlike the TimeSpanRound overload, exact multiples stay put. With a
            // 10-tick span, 11 gives 20/10 = 2, that is 20, and 10 gives 19/10 = 1, that is 10.
            long ticks = (date.Ticks + span.Ticks - 1) / span.Ticks;
            return new DateTime(ticks * span.Ticks);
        }

        /// <summary>
        /// Keeps only the text before the first newline character. A newline at position 0 does not
        /// cut anything, because only an index above 0 takes the substring. A null string throws.
        /// </summary>
        internal static string FormatWFName(this string s)
        {
            int i = s.IndexOf("\n");
            if (i > 0)
            {
                return (s.Substring(0, i));
            }
            return s;
        }
        /// <summary>
        /// Appends one line made of the current UTC time converted into the given zone, a space,
        /// and the message. It returns the same builder so calls can be chained.
        /// GetVsosStatusStarted uses it to add phase error messages to the Log column text.
        /// </summary>
        internal static StringBuilder AddMessageInLog(this StringBuilder sb, string message, SPTimeZone zone)
        {
            string str = "{0} {1}";
            return sb.AppendLine(string.Format(str, zone.UTCToLocalTime(DateTime.UtcNow), message));
        }

        #endregion

        #region Jobs

        /// <summary>
        /// Reports whether a Vsos run counts as busy or failed, repairs stalled jobs along the way,
        /// and returns the reason in status. A graph job is recreated when its list has had no item
        /// change for over five minutes and the job started over five minutes ago. A Vsos job
        /// showing the same signs is recreated and not counted as running; otherwise the method
        /// returns true with VsosRunning. If no job counts as running, an unfinished newest log
        /// entry is closed as an error and VsosError is returned.
        /// </summary>
        internal static bool GetVsosStatusStarted(out string status)
        {
            // An empty status means neither running nor failed, and it stays empty whenever the
            // method returns false.
            status = "";
            using (var site = SPAdministrationWebApplication.Local.Sites[0])
            {
                // These calls create any missing graph list or Vsos log before the jobs are
                // checked, so the list references below are not null unless creation failed.
                var minutlyList = GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Minutely");
                var hourlyList = GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Hourly");
                var daylyList = GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Daily");
                var vsosList = GetVsosLog(site);
                SPRunningJob jobvsos = null;
                SPRunningJob jobhour = null;
                SPRunningJob jobdaily = null;
                SPRunningJob jobmonth = null;
                // If a name appears on several running jobs, the last one in the collection is
                // kept.
                foreach (SPRunningJob j in SPAdministrationWebApplication.Local.RunningJobs)
                {
                    if (j.JobDefinition.Name == "HarePoint_WorkflowMonitor_Vsos")
                    {
                        jobvsos = j;
                    }
                    if (j.JobDefinition.Name == "HarePoint_WorkflowMonitor_Graph_Minutely")
                    {
                        // jobmonth holds the running job whose definition has the minutely graph
                        // name; below it is paired with the minutely list and RecreateJobM.
                        jobmonth = j;
                    }
                    if (j.JobDefinition.Name == "HarePoint_WorkflowMonitor_Graph_Hourly")
                    {
                        jobhour = j;
                    }
                    if (j.JobDefinition.Name == "HarePoint_WorkflowMonitor_Graph_Daily")
                    {
                        jobdaily = j;
                    }
                }
                bool jobstarted = false;
                if (jobvsos != null || jobmonth != null || jobhour != null || jobdaily != null)
                {
                    if (jobmonth != null)
                    {
                        // Both five-minute tests must pass before a job is replaced. A list
                        // changed within five minutes, or a job started within five minutes,
                        // leaves the job alone. For example, a job started ten minutes ago whose
                        // list changed two minutes ago is kept.
                        if (DateTime.UtcNow.Subtract(minutlyList.LastItemModifiedDate) > TimeSpan.FromMinutes(5))
                        {
                            // SpecifyKind stamps StartTime as UTC without converting its ticks
                            // before the subtraction.
                            if (DateTime.UtcNow.Subtract(DateTime.SpecifyKind(jobmonth.StartTime, DateTimeKind.Utc)) > TimeSpan.FromMinutes(5))
                            {
                                RecreateJobM(jobmonth.JobDefinition);
                            }
                        }
                    }
                    if (jobhour != null)
                    {
                        if (DateTime.UtcNow.Subtract(hourlyList.LastItemModifiedDate) > TimeSpan.FromMinutes(5))
                        {
                            if (DateTime.UtcNow.Subtract(DateTime.SpecifyKind(jobhour.StartTime, DateTimeKind.Utc)) > TimeSpan.FromMinutes(5))
                            {
                                RecreateJobH(jobhour.JobDefinition);
                            }
                        }
                    }
                    if (jobdaily != null)
                    {
                        if (DateTime.UtcNow.Subtract(daylyList.LastItemModifiedDate) > TimeSpan.FromMinutes(5))
                        {
                            if (DateTime.UtcNow.Subtract(DateTime.SpecifyKind(jobdaily.StartTime, DateTimeKind.Utc)) > TimeSpan.FromMinutes(5))
                            {
                                RecreateJobD(jobdaily.JobDefinition);
                            }
                        }
                    }
                    // Unlike the graph jobs, the Vsos job also decides the result. A stale one is
                    // recreated and counts as stopped, while a live one sets VsosRunning and makes
                    // the method return true.
                    if (jobvsos != null)
                    {
                        if (DateTime.UtcNow.Subtract(vsosList.LastItemModifiedDate) > TimeSpan.FromMinutes(5))
                        {
                            if (DateTime.UtcNow.Subtract(DateTime.SpecifyKind(jobvsos.StartTime, DateTimeKind.Utc)) > TimeSpan.FromMinutes(5))
                            {
                                // RecreateJobVsos saves the replacement as disabled, so this
                                // branch leaves jobstarted false and goes on to check the log.
                                RecreateJobVsos(jobvsos.JobDefinition);
                                jobstarted = false;
                            }
                            else
                            {
                                status = MyErrors.TypeErrors.VsosRunning.ToString();
                                jobstarted = true;
                            }
                        }
                        else
                        {
                            status = MyErrors.TypeErrors.VsosRunning.ToString();
                            jobstarted = true;
                        }
                    }
                }
                if (jobstarted)
                    return true;
                // With no Vsos job counted as running, the newest log entry is checked. It is the
                // last row of the default view, which for the log built by CreateVsosLog is sorted
                // by TimeStart ascending.
                if (vsosList.ItemCount > 0)
                {
                    var lastItem = vsosList.GetItems(vsosList.DefaultView)[vsosList.Items.Count - 1];
                    // A Status still at None means the run started by AddItemInVsosLog never
                    // reached a final state.
                    if (lastItem["Status"].ToString() == VsosStatus.None.ToString())
                    {
                        // The static locking object serializes this recovery across both
                        // overloads, and the status check is repeated once the lock is held.
                        lock (locking)
                        {
                            if (lastItem["Status"].ToString() == VsosStatus.None.ToString())
                            {
                                ThreadStart threadStart = null;
                                // The saved application settings are loaded here only for the time
                                // zone used to stamp the log message.
                                var AppSettings = new PropertyCollectionConst().GetSaveProperty();

                                // For a first run, the CorrectionError property on the admin web
                                // application decides whether the graph lists are cleared. While
                                // it reads false the cleanup thread runs, and then the property is
                                // set to true and saved. bool.Parse requires the stored value to
                                // be Boolean text.
                                if ((bool)lastItem["IsFirstVsos"])
                                {
                                    if (!bool.Parse(
                                            SPAdministrationWebApplication.Local.Properties["CorrectionError"].ToString()))
                                    {
                                        if (threadStart == null)
                                        {
                                            // The delegate empties the minutely, hourly and daily
                                            // lists, appends the phase error to Log and sets
                                            // Status to Error. Any exception inside it is
                                            // swallowed, so a failed cleanup still lets the
                                            // property be set afterwards.
                                            threadStart = delegate
                                            {
                                                try
                                                {
                                                    minutlyList.ClearList();
                                                    hourlyList.ClearList();
                                                    daylyList.ClearList();

                                                    lastItem["Log"] = new StringBuilder(lastItem["Log"] as string).AddMessageInLog(
                                                            String.Format(HPWFMMain.LMMErrorInPhase, lastItem["Phase"]),
                                                            AppSettings.TimeZone);
                                                    lastItem["Status"] = VsosStatus.Error.ToString();
                                                    lastItem.Update();
                                                }
                                                catch { }
                                                return;

                                            };



                                        }

                                        // Join blocks until the delegate finishes, so the property
                                        // is updated only after the cleanup attempt is over.
                                        var thread = new Thread(threadStart);
                                        thread.Start();
                                        thread.Join();
                                        SPAdministrationWebApplication.Local.Properties["CorrectionError"] = true;
                                        SPAdministrationWebApplication.Local.Update();
                                    }
                                    // A first run reports VsosError whether or not cleanup ran on
                                    // this call. When CorrectionError is already true, the entry
                                    // is left at None and only the status is returned.
                                    status = MyErrors.TypeErrors.VsosError.ToString();
                                    return true;

                                }

                                // A run that is not the first is closed on this thread: the phase
                                // it stopped in is logged and its Status is saved as Error, so
                                // later checks no longer see None.
                                lastItem["Log"] = new StringBuilder(lastItem["Log"] as string).AddMessageInLog(
                                                String.Format(HPWFMMain.LMMErrorInPhase, lastItem["Phase"]),
                                                AppSettings.TimeZone);
                                lastItem["Status"] = VsosStatus.Error.ToString();
                                lastItem.Update();
                                status = MyErrors.TypeErrors.VsosError.ToString();
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Performs the same checks and repairs as the overload with status, but without the status
        /// text. One further difference: after running the first-run cleanup thread, it does not
        /// set or save the CorrectionError property.
        /// </summary>
        internal static bool GetVsosStatusStarted()
        {
            using (var site = SPAdministrationWebApplication.Local.Sites[0])
            {
                var minutlyList = GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Minutely");
                var hourlyList = GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Hourly");
                var daylyList = GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Daily");
                var vsosList = GetVsosLog(site);
                SPRunningJob jobvsos = null;
                SPRunningJob jobhour = null;
                SPRunningJob jobdaily = null;
                SPRunningJob jobmonth = null;
                foreach (SPRunningJob j in SPAdministrationWebApplication.Local.RunningJobs)
                {
                    if (j.JobDefinition.Name == "HarePoint_WorkflowMonitor_Vsos")
                    {
                        jobvsos = j;
                    }
                    if (j.JobDefinition.Name == "HarePoint_WorkflowMonitor_Graph_Minutely")
                    {
                        jobmonth = j;
                    }
                    if (j.JobDefinition.Name == "HarePoint_WorkflowMonitor_Graph_Hourly")
                    {
                        jobhour = j;
                    }
                    if (j.JobDefinition.Name == "HarePoint_WorkflowMonitor_Graph_Daily")
                    {
                        jobdaily = j;
                    }
                }
                bool jobstarted = false;
                if (jobvsos != null || jobmonth != null || jobhour != null || jobdaily != null)
                {
                    if (jobmonth != null)
                    {
                        if (DateTime.UtcNow.Subtract(minutlyList.LastItemModifiedDate) > TimeSpan.FromMinutes(5))
                        {
                            if (DateTime.UtcNow.Subtract(DateTime.SpecifyKind(jobmonth.StartTime, DateTimeKind.Utc)) > TimeSpan.FromMinutes(5))
                            {
                                RecreateJobM(jobmonth.JobDefinition);
                            }
                        }
                    }
                    if (jobhour != null)
                    {
                        if (DateTime.UtcNow.Subtract(hourlyList.LastItemModifiedDate) > TimeSpan.FromMinutes(5))
                        {
                            if (DateTime.UtcNow.Subtract(DateTime.SpecifyKind(jobhour.StartTime, DateTimeKind.Utc)) > TimeSpan.FromMinutes(5))
                            {
                                RecreateJobH(jobhour.JobDefinition);
                            }
                        }
                    }
                    if (jobdaily != null)
                    {
                        if (DateTime.UtcNow.Subtract(daylyList.LastItemModifiedDate) > TimeSpan.FromMinutes(5))
                        {
                            if (DateTime.UtcNow.Subtract(DateTime.SpecifyKind(jobdaily.StartTime, DateTimeKind.Utc)) > TimeSpan.FromMinutes(5))
                            {
                                RecreateJobD(jobdaily.JobDefinition);
                            }
                        }
                    }
                    if (jobvsos != null)
                    {
                        if (DateTime.UtcNow.Subtract(vsosList.LastItemModifiedDate) > TimeSpan.FromMinutes(5))
                        {
                            if (DateTime.UtcNow.Subtract(DateTime.SpecifyKind(jobvsos.StartTime, DateTimeKind.Utc)) > TimeSpan.FromMinutes(5))
                            {
                                RecreateJobVsos(jobvsos.JobDefinition);
                                jobstarted = false;
                            }
                            else
                            {
                                jobstarted = true;
                            }
                        }
                        else
                        {
                            jobstarted = true;
                        }
                    }
                }
                if (jobstarted)
                    return true;
                if (vsosList.ItemCount > 0)
                {
                    var lastItem = vsosList.GetItems(vsosList.DefaultView)[vsosList.Items.Count - 1];
                    if (lastItem["Status"].ToString() == VsosStatus.None.ToString())
                    {
                        lock (locking)
                        {
                            if (lastItem["Status"].ToString() == VsosStatus.None.ToString())
                            {
                                ThreadStart threadStart = null;
                                var AppSettings = new PropertyCollectionConst().GetSaveProperty();

                                if ((bool)lastItem["IsFirstVsos"])
                                {
                                    if (!bool.Parse(
                                            SPAdministrationWebApplication.Local.Properties["CorrectionError"].ToString()))
                                    {
                                        if (threadStart == null)
                                        {
                                            threadStart = delegate
                                            {
                                                try
                                                {
                                                    minutlyList.ClearList();
                                                    hourlyList.ClearList();
                                                    daylyList.ClearList();

                                                    lastItem["Log"] = new StringBuilder(lastItem["Log"] as string).AddMessageInLog(
                                                            String.Format(HPWFMMain.LMMErrorInPhase, lastItem["Phase"]),
                                                            AppSettings.TimeZone);
                                                    lastItem["Status"] = VsosStatus.Error.ToString();
                                                    lastItem.Update();
                                                }
                                                catch { }
                                                return;

                                            };



                                        }

                                        var thread = new Thread(threadStart);
                                        thread.Start();
                                        thread.Join();
                                    }
                                    // A first run returns true whether or not the cleanup thread
                                    // ran.
                                    return true;

                                }

                                // As in the other overload, an unfinished entry that is not a
                                // first run is marked Error here and the method returns true.
                                lastItem["Log"] = new StringBuilder(lastItem["Log"] as string).AddMessageInLog(
                                                String.Format(HPWFMMain.LMMErrorInPhase, lastItem["Phase"]),
                                                AppSettings.TimeZone);
                                lastItem["Status"] = VsosStatus.Error.ToString();
                                lastItem.Update();
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Replaces the minutely graph job. It deletes the given definition, builds a new
        /// GraphListMinutlyJob on the admin web application, sets its exec and disableAfterExec
        /// properties to false, enables it, and saves it with Update. The delete comes first, so if
        /// building or saving the new job throws, the old definition is already gone.
        /// </summary>
        public static void RecreateJobM(SPJobDefinition job)
        {
            job.Delete();
            var newjob = new GraphListMinutlyJob(SPAdministrationWebApplication.Local);
            newjob.Properties.Add("exec", false);
            newjob.Properties.Add("disableAfterExec", false);
            newjob.IsDisabled = false;
            newjob.Update();
            LoggingService.LogMessage("Info", String.Format(HPWFMMain.LMJobRecreate, newjob.Name, DateTime.UtcNow));
        }

        /// <summary>
        /// Replaces the hourly graph job in the same way, using GraphListHourlyJob.
        /// </summary>
        public static void RecreateJobH(SPJobDefinition job)
        {
            job.Delete();
            var newjob = new GraphListHourlyJob(SPAdministrationWebApplication.Local);
            newjob.Properties.Add("exec", false);
            newjob.Properties.Add("disableAfterExec", false);
            newjob.IsDisabled = false;
            newjob.Update();
            LoggingService.LogMessage("Info", String.Format(HPWFMMain.LMJobRecreate, newjob.Name, DateTime.UtcNow));
        }

        /// <summary>
        /// Replaces the daily graph job in the same way, using GraphListDaylyJob.
        /// </summary>
        public static void RecreateJobD(SPJobDefinition job)
        {
            job.Delete();
            var newjob = new GraphListDaylyJob(SPAdministrationWebApplication.Local);
            newjob.Properties.Add("exec", false);
            newjob.Properties.Add("disableAfterExec", false);
            newjob.IsDisabled = false;
            newjob.Update();
            LoggingService.LogMessage("Info", String.Format(HPWFMMain.LMJobRecreate, newjob.Name, DateTime.UtcNow));
        }

        /// <summary>
        /// Replaces the Vsos job but, unlike the graph jobs, saves the new one disabled with exec
        /// and run set to false, so this call does not start a new run.
        /// </summary>
        public static void RecreateJobVsos(SPJobDefinition job)
        {
            job.Delete();
            var newjob = new Vsos(SPAdministrationWebApplication.Local);
            newjob.IsDisabled = true;
            newjob.Properties.Add("exec", false);
            newjob.Properties.Add("run", false);
            newjob.Update();
            LoggingService.LogMessage("Info", String.Format(HPWFMMain.LMJobRecreate, newjob.Name, DateTime.UtcNow));
        }
        #endregion

        #region Other

        /// <summary>
        /// Empties the minutely, hourly and daily graph lists in the root web. GetReportList
        /// creates any missing list first, and a new list is then emptied as it is.
        /// </summary>
        internal static void ClearLogs()
        {
            using (var site = SPAdministrationWebApplication.Local.Sites[0])
            {
                GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Minutely").ClearList();
                GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Hourly").ClearList();
                GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Daily").ClearList();
            }
        }

        /// <summary>
        /// Finds a time zone by numeric ID among the root web's regional time zones. The id must
        /// parse as an unsigned 16-bit number, so text such as "-1" or "abc" gives null, as does an
        /// ID with no matching zone.
        /// </summary>
        internal static SPTimeZone GetTimeZoneById(string id)
        {
            using (var site = SPAdministrationWebApplication.Local.Sites[0])
            {
                ushort result;
                if (UInt16.TryParse(id, out result))
                {
                    foreach (SPTimeZone zone in site.RootWeb.RegionalSettings.TimeZones)
                    {
                        if (zone.ID == result)
                        {
                            return zone;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Holds the run outcome stored in the Vsos log's Status column. None is written by
        /// AddItemInVsosLog and means unfinished. GetVsosStatusStarted compares entries by name
        /// through ToString and rewrites an abandoned None entry as Error.
        /// </summary>
        internal enum VsosStatus
        {
            None = 0,
            Succeeded = 1,
            Canceled = 2,
            Error = 3
        }

        /// <summary>
        /// Shared by both GetVsosStatusStarted overloads, so only one thread in this application
        /// domain at a time closes an unfinished Vsos log entry.
        /// </summary>
        static object locking = new object();

        /// <summary>
        /// Floors a UTC time to a span boundary as seen in the given zone, then converts it back to
        /// UTC. With a +5:30 zone and an hourly span, 10:40 UTC is 16:10 local, floors to 16:00,
        /// and returns 10:30 UTC. DateTime.MinValue is returned as it is, without any conversion.
        /// </summary>
        internal static DateTime RoundUtcLocal(this DateTime date, SPTimeZone zone, TimeSpan span)
        {
            if (date > DateTime.MinValue)
            {
                date = zone.LocalTimeToUTC(Floor(zone.UTCToLocalTime(date), span));
            }
            return date;
        }

        /// <summary>
        /// Works like the TimeSpan overload but floors with the TimeSpanRound Floor, so daily and
        /// monthly boundaries follow local midnight in the zone. With a +3 zone and daily, 22:30
        /// UTC is 01:30 local on the next day, floors to local 00:00, and returns 21:00 UTC.
        /// </summary>
        internal static DateTime RoundUtcLocal(this DateTime date, SPTimeZone zone, TimeSpanRound span)
        {
            if (date > DateTime.MinValue)
            {
                date = zone.LocalTimeToUTC(Floor(zone.UTCToLocalTime(date), span));
            }
            return date;
        }

        /// <summary>
        /// Builds readable text for a job schedule. Calendar schedules use the schedule's own
        /// ToString plus the start of the root web zone's description. Minute schedules print their
        /// interval and raw second bounds. Hourly and daily schedules read their bounds as root web
        /// local times and show them in the configured application zone. Any other schedule falls
        /// back to ToString.
        /// </summary>
        internal static string ScheduleDescription(this SPJobDefinition job)
        {
            using (var site = SPAdministrationWebApplication.Local.Sites[0])
            {
                // zone is the configured application zone and zone2 is the root web's regional
                // zone; schedule bounds are read in zone2 and shown in zone.
                var AppSettings = new PropertyCollectionConst().GetSaveProperty();
                SPTimeZone zone = AppSettings.TimeZone;
                SPTimeZone zone2 = site.RootWeb.RegionalSettings.TimeZone;
                if (job.Schedule is SPMonthlyByDaySchedule || job.Schedule is SPWeeklySchedule || job.Schedule is SPMonthlySchedule || job.Schedule is SPYearlySchedule)
                {
                    // Appends the description up to and including its first ')'. A description
                    // without ')' makes IndexOf return -1, so the length is 0 and nothing is
                    // appended.
                    return job.Schedule.ToString() + zone2.Description.Substring(0, zone2.Description.IndexOf(')') + 1);
                }
                if (job.Schedule is SPMinuteSchedule)
                {
                    var sche = (SPMinuteSchedule)job.Schedule;
                    int interval = sche.Interval;
                    int begin = sche.BeginSecond;
                    int end = sche.EndSecond;
                    // BeginSecond and EndSecond are printed as raw numbers, with no zone
                    // conversion.
                    return string.Format("every {0} minutes between {1} and {2}", interval, begin, end);
                }
                if (job.Schedule is SPHourlySchedule)
                {
                    var sche = (SPHourlySchedule)job.Schedule;

                    // Starts from the top of the current hour in root web local time, so adding
                    // BeginMinute and EndMinute gives real instants to convert. With zone2 at +3
                    // and zone at +5:30, a BeginMinute of 10 becomes minute 40 in the text.
                    DateTime now = zone2.UTCToLocalTime(DateTime.UtcNow);
                    now = now.Subtract(new TimeSpan(0, now.Minute, now.Second));

                    DateTime begin = zone.UTCToLocalTime(zone2.LocalTimeToUTC(now.AddMinutes(sche.BeginMinute)));
                    DateTime end = zone.UTCToLocalTime(zone2.LocalTimeToUTC(now.AddMinutes(sche.EndMinute)));

                    return string.Format("hourly between {0} and {1}", begin.Minute, end.Minute);
                }
                if (job.Schedule is SPDailySchedule)
                {
                    var sche = (SPDailySchedule)job.Schedule;

                    // Today's date in root web local time anchors the daily window. Each bound is
                    // built there, taken to UTC and then into the configured zone, and formatted
                    // with ToLongTimeString, which follows the current culture.
                    var t = zone2.UTCToLocalTime(DateTime.UtcNow);

                    DateTime begin = t.Date;
                    begin = begin.Add( new TimeSpan(sche.BeginHour, sche.BeginMinute, sche.BeginSecond) );
                    begin = zone2.LocalTimeToUTC(begin);
                    begin = zone.UTCToLocalTime(begin);

                    DateTime end = zone2.UTCToLocalTime(DateTime.UtcNow).Date;
                    end = zone.UTCToLocalTime( zone2.LocalTimeToUTC(end.Add(new TimeSpan(sche.EndHour, sche.EndMinute, sche.EndSecond))));

                    return string.Format("daily between {0} and {1}", begin.ToLongTimeString(), end.ToLongTimeString());
                }
                return job.Schedule.ToString();
            }
        }

        /// <summary>
        /// Returns the offset between the configured application zone and the root web zone at this
        /// moment, by loading the saved settings and delegating to the overload.
        /// </summary>
        public static TimeSpan GetLambda()
        {
            var AppSettings = new PropertyCollectionConst().GetSaveProperty();
            SPTimeZone zone = AppSettings.TimeZone;
            return GetLambda(zone);
        }

        /// <summary>
        /// Converts one UTC instant into both zones and subtracts, so the result is how far the
        /// given zone runs ahead of the root web zone now, including any daylight-saving difference
        /// at this instant. With the root web at +3 and zone at +5:30 the result is 2:30; with the
        /// zones swapped it is -2:30.
        /// </summary>
        public static TimeSpan GetLambda(SPTimeZone zone)
        {
            using (SPSite site = SPAdministrationWebApplication.Local.Sites[0])
            {
                SPTimeZone zone2 = site.RootWeb.RegionalSettings.TimeZone;
                DateTime d = DateTime.UtcNow;
                DateTime TimeNow1 = zone2.UTCToLocalTime(d);
                DateTime TimeNow2 = zone.UTCToLocalTime(d);
                return TimeNow2.Subtract(TimeNow1);
            }
        }

        /// <summary>
        /// Shifts a time of day from the configured application zone to the root web zone, using
        /// the zone from the saved settings.
        /// </summary>
        public static TimeSpan ConvertTS(TimeSpan ts)
        {
            var AppSettings = new PropertyCollectionConst().GetSaveProperty();
            SPTimeZone zone = AppSettings.TimeZone;
            return ConvertTS(ts, zone);
        }
        /// <summary>
        /// Subtracts the zone difference and wraps once by 24 hours. With a difference of 2:30,
        /// 01:00 becomes -1:30 and then 22:30. With -2:30, 23:00 becomes 25:30 and then 01:30.
        /// Exactly 24:00 is left as it is, and only results within one extra day come back into
        /// range.
        /// </summary>
        public static TimeSpan ConvertTS(TimeSpan ts, SPTimeZone zone)
        {
            TimeSpan newTS = ts.Subtract(GetLambda(zone));
            if (newTS < TimeSpan.Zero)
            {
                newTS = newTS.Add(new TimeSpan(24, 0, 0));
            }
            if (newTS > new TimeSpan(24, 0, 0))
            {
                newTS = newTS.Subtract(new TimeSpan(24, 0, 0));
            }
            return newTS;
        }

        /// <summary>
        /// Strips a trailing " (Previous Version:" suffix by cutting at its last occurrence, so
        /// "Approval (Previous Version: 2)" becomes "Approval". If the suffix is absent or starts
        /// at position 0, the whole name is returned.
        /// </summary>
        internal static string WithoutVersion(this string name)
        {
            var j = name.LastIndexOf(" (Previous Version:");
            var i = j <= 0 ? name.Length : j;
            return name.Substring(0, i);
        }
        #endregion

        #region GetPrivate
        /// <summary>
        /// Sets a property of any visibility through reflection. The existence check calls
        /// GetProperty on the runtime type only, so a private property declared on a base class is
        /// not found and ArgumentOutOfRangeException is thrown; the Get helpers below walk the base
        /// types instead. A null obj throws at GetType.
        /// </summary>
        public static void SetPrivatePropertyValue<T>(this object obj, string propName, T val)
        {
            Type t = obj.GetType();
            if (t.GetProperty(propName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                == null)
            {
                throw new ArgumentOutOfRangeException("propName",
                    string.Format("Property {0} was not found in Type {1}", propName, obj.GetType().FullName));
            }
            t.InvokeMember(propName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.SetProperty, null, obj, new object[] { val });
        }
        /// <summary>
        /// Reads a property of any visibility, climbing from the runtime type through each BaseType
        /// until one declares it, so private properties of base classes can be reached. A missing
        /// property throws ArgumentOutOfRangeException, and the cast to T throws if the value's
        /// type does not match.
        /// </summary>
        public static T GetPrivatePropertyValue<T>(this object obj, string propName)
        {
            if (obj == null) throw new ArgumentNullException("obj");
            Type t = obj.GetType();
            PropertyInfo pi = null;
            while (pi == null && t != null)
            {
                pi = t.GetProperty(propName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                t = t.BaseType;
            }
            if (pi == null)
            {
                throw new ArgumentOutOfRangeException("propName",
                    string.Format("Property {0} was not found in Type {1}", propName, obj.GetType().FullName));
            }
            return (T)pi.GetValue(obj, null);
        }
        /// <summary>
        /// Walks the base types in the same way for fields, and throws ArgumentOutOfRangeException
        /// when no type in the chain declares fieldName.
        /// </summary>
        public static T GetPrivateFieldValue<T>(this object obj, string fieldName)
        {
            if (obj == null) throw new ArgumentNullException("obj");
            Type t = obj.GetType();
            FieldInfo fi = null;
            while (fi == null && t != null)
            {
                fi = t.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                t = t.BaseType;
            }
            if (fi == null)
            {
                throw new ArgumentOutOfRangeException("fieldName",
                    string.Format("Property {0} was not found in Type {1}", fieldName, obj.GetType().FullName));
            }
            return (T)fi.GetValue(obj);
        }
        #endregion

        #region ToString

        /// <summary>
        /// Shorthand for the allLink overload with true, which returns the full anchor markup.
        /// </summary>
        internal static string GetLinkAssociation(this SPWorkflowAssociation wfa)
        {
            return GetLinkAssociation(wfa, true);
        }

        /// <summary>
        /// Builds a link to the association info page in the admin site, with WFType telling where
        /// the association lives: 0 on the list, 2 on a list content type, 1 on the web, 3 on a web
        /// content type. If none matches, WFType stays null and formats as empty text. With
        /// allLink, the query string and association name are HTML-encoded inside an anchor;
        /// otherwise the bare relative URL is returned.
        /// </summary>
        internal static string GetLinkAssociation(this SPWorkflowAssociation wfa, bool allLink)
        {
            Guid listID = Guid.Empty;
            string contentName = string.Empty;
            string WFType = null;
            string HTMLLInk = allLink ? "<a href='/_admin/HarePoint/WFMInformAssoc.aspx{0}'> {1} </a>" : "/_admin/HarePoint/WFMInformAssoc.aspx{0}";
            // The SPSite and SPWeb are opened from the association's own IDs and disposed by the
            // using blocks once the string is built.
            using (SPSite site = new SPSite(wfa.SiteId))
            {
                using (SPWeb web = site.OpenWeb(wfa.WebId))
                {
                    string TextList = Guid.Empty.ToString();
                    if (wfa.ParentList != null && wfa.ParentList.ID != Guid.Empty)
                    {
                        TextList = wfa.ParentList.ID.ToString();
                        var list = web.Lists[wfa.ParentList.ID];
                        if (list.WorkflowAssociations[wfa.Id] != null)
                        {
                            WFType = 0.ToString();
                        }
                        else
                        {
                            // Content types are searched in collection order and the first one
                            // holding the association wins. Its name is URL-key-encoded into the
                            // Content parameter.
                            foreach (SPContentType c in list.ContentTypes)
                            {
                                if (c.WorkflowAssociations[wfa.Id] != null)
                                {
                                    contentName = c.Name;
                                    WFType = 2.ToString();
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (web.WorkflowAssociations[wfa.Id] != null)
                        {
                            WFType = 1.ToString();
                        }
                        else
                        {
                            foreach (SPContentType c in web.ContentTypes)
                            {
                                if (c.WorkflowAssociations[wfa.Id] != null)
                                {
                                    contentName = c.Name;
                                    WFType = 3.ToString();
                                    break;
                                }
                            }
                        }
           
                    }
                    var url = String.Format("?WorkflowAsscocID={0}&SiteColID={1}&WebID={2}&ListID={3}&Content={4}&WFType={5}", 
                        wfa.Id.ToString(), wfa.SiteId.ToString(), wfa.WebId.ToString(), TextList, SPHttpUtility.UrlKeyValueEncode(contentName), WFType);

                    return allLink ? string.Format(HTMLLInk, SPHttpUtility.HtmlEncode(url), SPHttpUtility.HtmlEncode(wfa.Name)) : string.Format(HTMLLInk, url);
                }
            }
            
        }

        /// <summary>
        /// Finds the association object that a workflow instance belongs to. When the workflow has
        /// a list, it searches the list's associations and then the list's content types; otherwise
        /// it searches the web's associations and then the web's content types. Returns null when
        /// none of them holds the parent association's Id.
        /// </summary>
        internal static SPWorkflowAssociation GetAssociation(this SPWorkflow wf)
        {
            using (SPSite site = new SPSite(wf.SiteId))
            {
                using (SPWeb web = site.OpenWeb(wf.WebId))
                {
                    if (wf.ListId != Guid.Empty)
                    {

                        var list = web.Lists[wf.ParentList.ID];
                        if (list.WorkflowAssociations[wf.ParentAssociation.Id] != null)
                        {
                            return list.WorkflowAssociations[wf.ParentAssociation.Id];
                        }
                        else
                        {
                            foreach (SPContentType cnt in list.ContentTypes)
                            {
                                if (cnt.WorkflowAssociations[wf.ParentAssociation.Id] != null)
                                {
                                    return cnt.WorkflowAssociations[wf.ParentAssociation.Id];
                                }
                            }
                        }

                    }
                    else
                    {
                        if (web.WorkflowAssociations[wf.ParentAssociation.Id] != null)
                        {
                            return web.WorkflowAssociations[wf.ParentAssociation.Id];
                        }
                        else
                        {
                            foreach (SPContentType cnt in web.ContentTypes)
                            {
                                if (cnt.WorkflowAssociations[wf.ParentAssociation.Id] != null)
                                {
                                    return cnt.WorkflowAssociations[wf.ParentAssociation.Id];
                                }
                            }
                        }

                    }
                    return null;
                }
            }       
        }

        /// <summary>
        /// Returns the last row the view would show: the index is the smaller of the list's item
        /// count and the view's row limit, minus one. With 40000 items and a 30000-row limit it
        /// takes row 29999; with 12 items, row 11; with no items it returns null. The views created
        /// here sort by time ascending, so this is the newest row within the limit.
        /// </summary>
        internal static SPListItem GetLastItemView(this SPList list, SPView view)
        {
            int CountItems = new[] { list.ItemCount, (int)view.RowLimit }.Min();
            if (CountItems > 0)
            {
                return list.GetItems(view)[CountItems - 1];
            }
            return null;
        }

        /// <summary>
        /// Works the same way using the list's default view.
        /// </summary>
        internal static SPListItem GetLastItemView(this SPList list)
        {
            var view = list.DefaultView;
            return GetLastItemView(list, view);
        }

        /// <summary>
        /// Resolves a string containing "$Resources:" into localized text for the given language ID
        /// through SPUtility.GetLocalizedString. It passes as the resource file the text from the
        /// first ':' up to the first ','. Strings without the marker come back unchanged. Any
        /// failure also returns the input, for example a comma before the colon, which gives a
        /// negative length.
        /// </summary>
        internal static string GetStringText(this string s, uint language)
        {
            string localLastSosStatus = s;
            if (s.Contains("$Resources:"))
            {
                try
                {
                    string filename = s.Substring(s.IndexOf(":"), s.IndexOf(',') - s.IndexOf(":"));
                    localLastSosStatus = localLastSosStatus.TrimEnd('.', ',', ';');
                    localLastSosStatus = SPUtility.GetLocalizedString(s, filename, language);
                }
                catch
                {
                    localLastSosStatus = s;
                }
            }
            return localLastSosStatus;
        }

        /// <summary>
        /// Maps the flags in InternalState to one summary value, testing Running, Faulting,
        /// Completed and Cancelled in that order. The first flag present wins, so a state with both
        /// Running and Faulting reports running. If no flag matches, the result is Any.
        /// </summary>
        internal static WorkflowState GetWorkflowState(this SPWorkflow wf)
        {
            if ((wf.InternalState & SPWorkflowState.Running) == SPWorkflowState.Running)
            {
                return WorkflowState.Runnining;
            }
            if ((wf.InternalState & SPWorkflowState.Faulting) == SPWorkflowState.Faulting)
            {
                return WorkflowState.Error;
            }
            if ((wf.InternalState & SPWorkflowState.Completed) == SPWorkflowState.Completed)
            {
                return WorkflowState.Succeeded;
            }
            if ((wf.InternalState & SPWorkflowState.Cancelled) == SPWorkflowState.Cancelled)
            {
                return WorkflowState.Canceled;
            }
            return WorkflowState.Any;

        }

        /// <summary>
        /// Wraps the URL from the other overload in an anchor, with the URL and display name
        /// HTML-encoded, only when allLink is true and the URL is not empty. Otherwise the plain
        /// URL or the empty string is returned.
        /// </summary>
        internal static string GetLinkItem(this SPListItem item, bool allLink)
        {
            string s = GetLinkItem(item);
            if (!string.IsNullOrEmpty(s))
            {
                if (allLink)
                {
                    s = string.Format("<a href='{0}'> {1} </a>", SPHttpUtility.HtmlEncode(s), SPHttpUtility.HtmlEncode(item.DisplayName));
                }
            }
            return s;
        }

        /// <summary>
        /// Returns an item's URL. For a document library it is the web URL joined to the file's URL
        /// with '/', or empty when the item has no file. For other lists it is the full display
        /// form URL followed by ?ID= and the item ID, for example .../DispForm.aspx?ID=42. A null
        /// item gives an empty string.
        /// </summary>
        internal static string GetLinkItem(this SPListItem item)
        {
            string s = string.Empty;
            if (item != null)
            {
                if (item.ParentList is SPDocumentLibrary)
                {
                    const string val = @"{0}";
                    var url = item.File != null ? item.Web.Url + '/' + item.File.Url : "";
                    s = string.Format(val, url);
                }
                else
                {
                    const string val = @"{0}?ID={1}";
                    var url = item.Web.Site.MakeFullUrl(item.ParentList.DefaultDisplayFormUrl);
                    s = string.Format(val, url, item.ID);
                }
            }
            return s;
        }

        #endregion

        /// <summary>
        /// Reads the template's non-public IsRootPublic property through GetPrivatePropertyValue,
        /// which throws ArgumentOutOfRangeException if neither the runtime type nor any of its base
        /// types declares it.
        /// </summary>
        internal static bool IsSiteTemplate(this SPWorkflowTemplate template)
        {
            return template.GetPrivatePropertyValue<bool>("IsRootPublic");
        }        
    }
}
