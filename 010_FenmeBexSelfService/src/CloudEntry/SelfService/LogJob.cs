using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using HarePoint.Extensions;
using HarePoint.Diagnostics;
using Microsoft.SharePoint.Utilities;

namespace HarePoint.SelfService
{
    class LogJob : SPJobDefinition
    {
        public LogJob() { }
        public LogJob(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType)
            : base(name, webApplication, server, lockType) { }
        public LogJob(string name, SPService service, SPServer server, SPJobLockType lockType)
            : base(name, service, server, lockType) { }

        public override void Execute(Guid targetInstanceId)
        {
            var webApplication = Parent as SPWebApplication;
            foreach (SPSite spSite in webApplication.Sites)
            {
                try
                {
                    if (!spSite.Features.Contains(HarePoint.SelfService.Constants.FeatureId))
                        continue;
                    var settings = AppSettings.Restore(spSite.Url);
                    var logList = spSite.RootWeb.Lists.TryGetList("HarePoint Active Directory Self Service Log List");
                    if (logList != null)
                    {
                        RemoveUnnecessaryEntries(settings, logList);
                        if (SPUtility.IsEmailServerSet(spSite.RootWeb))
                        {
                            settings.LastLogSummarySend = SendSummaries(spSite.RootWeb, settings, logList);
                            settings.Update(spSite);
                        }
                    }
                }
                catch (Exception exception)
                {
                    using (var logger = Globals.CreateLogWriter())
                    {
                        logger.WriteError(
                            string.Format(CultureInfo.InvariantCulture,
                            "{0} Send log summary error.", spSite == null ? string.Empty : spSite.Url), exception);
                    }
                }
                finally
                {
                    if (spSite != null)
                        spSite.Dispose();
                }
            }
            using (var logger = Globals.CreateLogWriter())
            {
                logger.WriteInformation(
                    String.Format(CultureInfo.InvariantCulture,
                        "{0} Summary logs has been sent.", webApplication.Name));
            }
        }
        private static void RemoveUnnecessaryEntries(AppSettings settings, SPList logList)
        {
            var items = logList.Items;
            while (items.Count > settings.LogEntryMaxCount)
            {
                items.Delete(0);
            }

            var itemsToDelete = new List<int>();
            for (int i = 0; i < items.Count; i++)
            {
                DateTime created = DateTime.MinValue;
                try { created = (DateTime)items[i]["Created"]; }
                catch { }
                if (DateTime.Now.Subtract(created).Days >= settings.LogEntryMaxAge)
                    itemsToDelete.Add(i);
            }
            for (int i = 0; i < itemsToDelete.Count; i++)
                items.Delete(itemsToDelete[i] - i);
            logList.Update();
        }
        private DateTime SendSummaries(SPWeb spWeb, AppSettings settings, SPList logList)
        {
            ChangePoint pointer, pointee;
            switch (settings.SendLogSummary)
            {
                case SendLogSummaryPeriod.Daily:
                    pointer = dateTime => dateTime.Date;
                    pointee = dateTime => dateTime.AddDays(-1).Date;
                    break;
                case SendLogSummaryPeriod.Weekly:
                    pointer = dateTime =>
                        {
                            while (dateTime.DayOfWeek != DayOfWeek.Monday)
                                dateTime = dateTime.AddDays(-1);
                            return dateTime.Date;
                        };
                    pointee = dateTime => dateTime.AddDays(-7).Date;
                    break;
                case SendLogSummaryPeriod.Monthly:
                    pointer = dateTime => new DateTime(dateTime.Year, dateTime.Month, 1);
                    pointee = dateTime => dateTime.AddMonths(-1).Date;
                    break;
                default:
                    pointer = dateTime => DateTime.MinValue;
                    pointee = dateTime => DateTime.MinValue;
                    break;
            }
            var timePoints = new List<DateTime>();
            var timePoint = pointer.Invoke(DateTime.Today);
            while (settings.LastLogSummarySend <= timePoint)
            {
                timePoints.Add(timePoint);
                timePoint = pointee.Invoke(timePoint);
            }
            if (timePoints.Count < 2)
                return settings.LastLogSummarySend;
            timePoints.Reverse();

            List<string> failedTables, succeededTables;
            GetLogTables(logList, timePoints, out failedTables, out succeededTables);
            for (int i = 0; i < timePoints.Count - 1; i++)
            {
                string emailBody = string.Format(spWeb.Locale, Globals.GetLocalizedString("LogsFromTo",
                    spWeb.Language), timePoints[i], timePoints[i + 1]);
                if (!string.IsNullOrEmpty(failedTables[i]))
                    emailBody += failedTables[i];
                if (!string.IsNullOrEmpty(succeededTables[i]))
                    emailBody += succeededTables[i];
                if (string.IsNullOrEmpty(failedTables[i]) && string.IsNullOrEmpty(succeededTables[i]))
                    emailBody += "<br/>" + Globals.GetLocalizedString("LogsNoActivity", spWeb.Language);
                foreach (string email in settings.LogSummaryReceivers)
                {
                    SPUtility.SendEmail(spWeb, true, false, email, string.Format(spWeb.Locale,
                        Globals.GetLocalizedString("EmailSummaryChangesSubject", spWeb.Language),
                        Globals.GetLocalizedString("LogsSendPeriod" +
                            settings.SendLogSummary.ToString(), spWeb.Language)),
                        emailBody);
                }
            }
            return pointer.Invoke(DateTime.Today);
        }
        private void GetLogTables(SPList logList, List<DateTime> timePoints, out List<string> failedTables, out List<string> succeededTables)
        {
            var failed = new List<StringBuilder>();
            var succeeded = new List<StringBuilder>();
            for (int i = 0; i < timePoints.Count - 1; i++)
            {
                failed.Add(new StringBuilder());
                succeeded.Add(new StringBuilder());
            }
            int tpi = 0;
            foreach (SPListItem entry in logList.Items)
            {
                DateTime created = DateTime.MinValue;
                try { created = (DateTime)entry["Created"]; }
                catch { }
                while (tpi > 0 && timePoints[tpi] > created)
                    tpi--;
                while (tpi + 1 < timePoints.Count && created >= timePoints[tpi + 1])
                    tpi++;
                if (tpi + 1 == timePoints.Count ||
                    timePoints[tpi] > created ||
                    created >= timePoints[tpi + 1])
                {
                    continue;
                }
                if (entry["State"].ToString() == Globals.GetLocalizedString(
                    "ChangeSuccess", logList.ParentWeb.Language))
                {
                    succeeded[tpi].Append(GetFormattedString(entry, true));
                }
                else
                {
                    failed[tpi].Append(GetFormattedString(entry, false));
                }
            }
            failedTables = new List<string>();
            for (int i = 0; i < failed.Count; i++)
            {
                if (failed[i].Length == 0)
                {
                    failedTables.Add(string.Empty);
                }
                else
                {
                    failedTables.Add(string.Format(logList.ParentWeb.Locale,
                        FailTableFormat(logList.ParentWeb), failed[i]));
                }
            }

            succeededTables = new List<string>();
            for (int i = 0; i < succeeded.Count; i++)
            {
                if (succeeded[i].Length == 0)
                {
                    succeededTables.Add(string.Empty);
                }
                else
                {
                    succeededTables.Add(string.Format(logList.ParentWeb.Locale,
                        SucceedTableFormat(logList.ParentWeb), succeeded[i]));
                }
            }
        }
        private static string FailTableFormat(SPWeb spWeb)
        {
            return string.Format(spWeb.Locale,
@"<table border='1'><caption>{0}</caption><tr><th>{1}</th><th>{2}</th><th>{3}</th><th>{4}</th><th>{5}</th><th>{6}</th><th>{7}</th><th>{8}</th></tr>{{0}}</table>",
                Globals.GetLocalizedString("FailedChangeAttempts", spWeb.Language),
                Globals.GetLocalizedString("TimeStamp", spWeb.Language),
                Globals.GetLocalizedString("User", spWeb.Language),
                Globals.GetLocalizedString("Author", spWeb.Language),
                Globals.GetLocalizedString("DisplayName", spWeb.Language),
                Globals.GetLocalizedString("PropertyName", spWeb.Language),
                Globals.GetLocalizedString("ValueBeforeChange", spWeb.Language),
                Globals.GetLocalizedString("ValueAfterChange", spWeb.Language),
                Globals.GetLocalizedString("FailDetails", spWeb.Language));
        }
        private static string SucceedTableFormat(SPWeb spWeb)
        {
            return string.Format(spWeb.Locale,
@"<table border='1'><caption>{0}</caption><tr><th>{1}</th><th>{2}</th><th>{3}</th><th>{4}</th><th>{5}</th><th>{6}</th><th>{7}</th></tr>{{0}}</table>",
                Globals.GetLocalizedString("SucceededChanges", spWeb.Language),
                Globals.GetLocalizedString("TimeStamp", spWeb.Language),
                Globals.GetLocalizedString("User", spWeb.Language),
                Globals.GetLocalizedString("Author", spWeb.Language),
                Globals.GetLocalizedString("DisplayName", spWeb.Language),
                Globals.GetLocalizedString("PropertyName", spWeb.Language),
                Globals.GetLocalizedString("ValueBeforeChange", spWeb.Language),
                Globals.GetLocalizedString("ValueAfterChange", spWeb.Language));
        }
        private static string GetFormattedString(SPListItem entry, bool success)
        {
            var userField = (SPFieldUser)entry.Fields["User"];
            var user = ((SPFieldUserValue)userField.GetFieldValue(entry["User"].ToString())).User;
            var authorField = (SPFieldUser)entry.Fields["Author"];
            var author = ((SPFieldUserValue)authorField.GetFieldValue(entry["Author"].ToString())).User;
            var locale = entry.Web.Locale;
            return string.Format(locale, "<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td><td>{6}</td>{7}</tr>",
                HtmlText(entry["TimeStamp"], locale),
                HtmlText(user.Name, locale),
                HtmlText(author.Name, locale),
                HtmlText(entry["DisplayName"], locale),
                HtmlText(entry["PropertyName"], locale),
                HtmlText(entry["ValueBefore"], locale),
                HtmlText(entry["ValueAfter"], locale),
                success ? string.Empty : string.Format(locale,
                "<td>{0}</td>", HtmlText(entry["FailDetails"], locale)));
        }
        private static string HtmlText(object value, IFormatProvider provider)
        {
            return SPHttpUtility.HtmlEncode(Convert.ToString(value, provider));
        }

        private delegate DateTime ChangePoint(DateTime dateTime);
    }
}
