// Stand-in for SharePoint's alert engine (run by the host's `alerts` verb, as the timer service would): each alert
// with pending changes of its kinds gets one notification per change (immediate) or one digest. The list's alert
// template names the notification handler to call; without one, SharePoint's plain e-mail is sent. Not the real product.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint
{
    internal static class SPAlertEngine
    {
        public static string Run()
        {
            StringBuilder report = new StringBuilder();
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                var alerts = new List<Tuple<SiteData, WebData, AlertData, ListData, List<ChangeData>>>();
                lock (FarmData.Current.SyncRoot)
                {
                    foreach (SiteData site in FarmData.Current.WebApplication.Sites)
                    {
                        foreach (WebData web in site.Webs)
                        {
                            foreach (AlertData alert in web.Alerts)
                            {
                                ListData list = web.Lists.FirstOrDefault(l => l.Id == alert.ListId);
                                List<ChangeData> changes = list == null ? new List<ChangeData>() : list.Changes.Where(c => c.ChangeNumber > alert.LastChangeNumber && Subscribed(alert, c)).ToList();
                                if (changes.Count > 0)
                                {
                                    alerts.Add(Tuple.Create(site, web, alert, list, changes));
                                }
                            }
                        }
                    }
                }

                foreach (var pending in alerts)
                {
                    IEnumerable<List<ChangeData>> notifications = pending.Item3.Frequency == SPAlertFrequency.Immediate
                        ? pending.Item5.Select(c => new List<ChangeData> { c })
                        : new[] { pending.Item5 };
                    foreach (List<ChangeData> changes in notifications)
                    {
                        try
                        {
                            report.AppendLine(Notify(pending.Item1, pending.Item2, pending.Item3, pending.Item4, changes));
                        }
                        catch (Exception ex)
                        {
                            report.AppendFormat("alert '{0}' failed: {1}", pending.Item3.Title, ex).AppendLine();
                        }

                        lock (FarmData.Current.SyncRoot)
                        {
                            pending.Item3.LastChangeNumber = Math.Max(pending.Item3.LastChangeNumber, changes.Max(c => c.ChangeNumber));
                        }
                    }
                }
            });
            return report.ToString();
        }

        private static bool Subscribed(AlertData alert, ChangeData change)
        {
            return (alert.EventType & EventType(change)) != 0 && (alert.AlertType != SPAlertType.Item || alert.ItemId == change.ItemId);
        }

        private static SPEventType EventType(ChangeData change)
        {
            return change.ChangeType == SPChangeType.Add ? SPEventType.Add : change.ChangeType == SPChangeType.Update ? SPEventType.Modify : SPEventType.Delete;
        }

        private static string Notify(SiteData siteData, WebData webData, AlertData alertData, ListData listData, List<ChangeData> changes)
        {
            using (SPSite site = new SPSite(siteData.Id))
            using (SPWeb web = site.OpenWeb(webData.Id))
            {
                UserData user = siteData.Users.First(u => u.Id == alertData.UserId);
                bool digest = alertData.Frequency != SPAlertFrequency.Immediate;
                SPAlertHandlerParams ahp = new SPAlertHandlerParams
                {
                    a = new SPAlert(alertData),
                    siteId = site.ID,
                    webId = web.ID,
                    webUrl = web.Url,
                    headers = new StringDictionary
                    {
                        { "To", user.Email },
                        { "From", FarmData.Current.WebApplication.OutboundMailSenderAddress },
                        { "Subject", digest ? string.Format("{0} - {1} Summary", listData.Title, alertData.Frequency) : string.Format("{0} - {1}", listData.Title, changes[0].ItemName) },
                        { "Content-Type", "text/html; charset=utf-8" }
                    },
                    body = Body(web, listData, changes),
                    eventData = changes.Select(c => new SPAlertEventData
                    {
                        eventType = (int)EventType(c),
                        itemId = c.ItemId,
                        itemFullUrl = c.ItemUrl,
                        eventXml = c.EventXml,
                        modifiedBy = c.ModifiedBy,
                        eventTime = DateTime.SpecifyKind(c.Time, DateTimeKind.Utc)
                    }).ToArray()
                };

                string templateName = TemplateName(listData);
                XElement template = XElement.Parse(SPAlertTemplate.All.First(t => t.Name == templateName).Xml);
                string handlerAssembly = (string)template.Descendants("NotificationHandlerAssembly").FirstOrDefault();
                string handlerClass = (string)template.Descendants("NotificationHandlerClassName").FirstOrDefault();
                string sent = string.Format("alert '{0}' of {1}: {2} change(s)", alertData.Title, user.LoginName, changes.Count);
                if (string.IsNullOrEmpty(handlerAssembly) || string.IsNullOrEmpty(handlerClass))
                {
                    SPUtility.SendEmail(web, ahp.headers, ahp.body);
                    return sent + ", SharePoint e-mail";
                }

                IAlertNotifyHandler handler = (IAlertNotifyHandler)Activator.CreateInstance(Type.GetType(handlerClass + ", " + handlerAssembly, true));
                handler.OnNotification(ahp);
                return sent + ", handler " + handlerClass;
            }
        }

        /// <summary>The alert template of the list's template (TEMPLATE/XML/basesite.xml), else the generic list's.</summary>
        private static string TemplateName(ListData list)
        {
            XElement listTemplate = FarmData.BaseSite.Element("ListTemplates").Elements("ListTemplate").FirstOrDefault(t => (int)t.Attribute("Type") == list.TemplateType);
            return (listTemplate == null ? null : (string)listTemplate.Attribute("AlertTemplate")) ?? "SPAlertTemplateType.GenericList";
        }

        /// <summary>SharePoint's plain alert e-mail: each change with the item's fields.</summary>
        private static string Body(SPWeb web, ListData list, List<ChangeData> changes)
        {
            StringBuilder body = new StringBuilder();
            body.AppendFormat("<html><body><h3>{0}: {1}</h3>", HttpUtility.HtmlEncode(web.Title), HttpUtility.HtmlEncode(list.Title));
            foreach (ChangeData change in changes)
            {
                body.AppendFormat("<p><b>{0}</b> was {1} by {2} at {3:u}.</p><table>", HttpUtility.HtmlEncode(change.ItemName), change.ChangeType == SPChangeType.Add ? "added" : change.ChangeType == SPChangeType.Update ? "changed" : "deleted", HttpUtility.HtmlEncode(change.ModifiedBy), change.Time);
                foreach (XElement field in XElement.Parse(change.EventXml).Elements("Field"))
                {
                    body.AppendFormat("<tr><td>{0}</td><td>{1}</td></tr>", HttpUtility.HtmlEncode((string)field.Attribute("Name")), HttpUtility.HtmlEncode((string)field.Attribute("New") ?? (string)field.Attribute("Old")));
                }

                body.Append("</table>");
            }

            return body.AppendFormat("<p><a href=\"{0}/_layouts/15/mysubs.aspx\">Manage my alerts</a></p></body></html>", web.Url).ToString();
        }
    }
}
