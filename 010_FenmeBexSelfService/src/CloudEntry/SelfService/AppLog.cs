using System;
using System.Globalization;
using System.Linq;
using System.Text;
using HarePoint.Diagnostics;
using HarePoint.Extensions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace HarePoint.SelfService
{
    /// <summary>
    /// The log of property changes: the site collection's log list and the mail of each save's changes.
    /// </summary>
    public static class AppLog
    {
        private const string LogListTitle = "HarePoint Active Directory Self Service Log List";

        /// <summary>
        /// The log summary setting (<see cref="AppSettings.SendLogSummary" />) as the photo dialog names it.
        /// </summary>
        public static class Sending
        {
            /// <summary>The changes are mailed when the dialog closes: the settings page's Immediately.</summary>
            public const SendLogSummaryPeriod OnCloseWindow = SendLogSummaryPeriod.Immediately;
        }

        /// <summary>
        /// Adds an entry for each change to the log list of the changes' site collection.
        /// </summary>
        public static void Write(ChangeCollection changes)
        {
            try
            {
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    using (var site = new SPSite(changes.SiteUrl))
                    {
                        SPWeb web = site.RootWeb;
                        SPList logList = web.Lists.TryGetList(LogListTitle);
                        if (logList == null)
                            throw new InvalidOperationException("The log list does not exist.");

                        bool allowUnsafeUpdates = web.AllowUnsafeUpdates;
                        web.AllowUnsafeUpdates = true;
                        foreach (Change change in changes)
                        {
                            SPListItem entry = logList.Items.Add();
                            entry["State"] = Globals.GetLocalizedString(change.Accepted ? "ChangeSuccess" : "ChangeFail", web.Language);
                            entry["User"] = UserValue(web, changes.User);
                            entry["Author"] = UserValue(web, changes.Author);
                            entry["TimeStamp"] = change.TimeStamp;
                            entry["DisplayName"] = change.DisplayName;
                            entry["PropertyName"] = change.PropertyName;
                            entry["ValueBefore"] = change.ValueBefore;
                            entry["ValueAfter"] = change.ValueAfter;
                            entry["FailDetails"] = change.FailDetails;
                            entry.Update();
                        }
                        web.AllowUnsafeUpdates = allowUnsafeUpdates;
                    }
                });
            }
            catch (Exception ex)
            {
                using (LogOS log = Globals.CreateLogWriter())
                    log.WriteError(string.Format(CultureInfo.InvariantCulture, "{0} Can't write changes to log.", changes.SiteUrl), ex);
            }
        }

        /// <summary>
        /// Mails the changes to the log summary receivers of their site collection, where the farm sends e-mail.
        /// </summary>
        public static void SendEmail(ChangeCollection changes)
        {
            try
            {
                AppSettings settings = AppSettings.Restore(changes.SiteUrl);
                if (settings == null || settings.LogSummaryReceivers.Count == 0)
                    return;

                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    using (var site = new SPSite(changes.SiteUrl))
                    {
                        SPWeb web = site.RootWeb;
                        if (!SPUtility.IsEmailServerSet(web))
                            return;

                        string subject = string.Format(web.Locale, Globals.GetLocalizedString("EmailImmediateChangesSubject", web.Language),
                                                       UserName(changes.User), changes.Count);
                        string body = ChangesTable(web, changes, false) + ChangesTable(web, changes, true);
                        foreach (string email in settings.LogSummaryReceivers)
                            SPUtility.SendEmail(web, true, false, email, subject, body);
                    }
                });
            }
            catch (Exception ex)
            {
                using (LogOS log = Globals.CreateLogWriter())
                    log.WriteError(string.Format(CultureInfo.InvariantCulture, "{0} Can't send changes by e-mail.", changes.SiteUrl), ex);
            }
        }

        /// <summary>
        /// The HTML table of the accepted or the refused changes, as the log summaries show them; empty for none.
        /// </summary>
        private static string ChangesTable(SPWeb web, ChangeCollection changes, bool accepted)
        {
            var rows = new StringBuilder();
            foreach (Change change in changes.Where(change => change.Accepted == accepted))
            {
                rows.Append("<tr>");
                foreach (object value in new object[] { change.TimeStamp, UserName(changes.User), UserName(changes.Author), change.DisplayName, change.PropertyName, change.ValueBefore, change.ValueAfter })
                    rows.Append(Cell(value, web.Locale));
                if (!accepted)
                    rows.Append(Cell(change.FailDetails, web.Locale));
                rows.Append("</tr>");
            }
            if (rows.Length == 0)
                return string.Empty;

            var table = new StringBuilder("<table border='1'><caption>");
            table.Append(Globals.GetLocalizedString(accepted ? "SucceededChanges" : "FailedChangeAttempts", web.Language)).Append("</caption><tr>");
            foreach (string header in new[] { "TimeStamp", "User", "Author", "DisplayName", "PropertyName", "ValueBeforeChange", "ValueAfterChange" }.Concat(accepted ? new string[0] : new[] { "FailDetails" }))
                table.Append("<th>").Append(Globals.GetLocalizedString(header, web.Language)).Append("</th>");
            return table.Append("</tr>").Append(rows).Append("</table>").ToString();
        }

        private static string Cell(object value, IFormatProvider provider)
        {
            return "<td>" + SPHttpUtility.HtmlEncode(Convert.ToString(value, provider)) + "</td>";
        }

        private static SPFieldUserValue UserValue(SPWeb web, SPUser user)
        {
            return user == null ? null : new SPFieldUserValue(web, user.ID, user.Name);
        }

        private static string UserName(SPUser user)
        {
            return user == null ? string.Empty : user.Name;
        }
    }
}
