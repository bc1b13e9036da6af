using System;
using System.IO;
using System.Linq;
using System.Web;
using HarePoint.CustomAlerts.Lib;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using SPHost;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// Parts 005 and 006: Custom Alerts' features and the alert e-mails rendered from its templates, through the host.
    /// </summary>
    public class CustomAlertsTests
    {
        private const string TemplatesList = "HarePoint Custom Alert Templates";
        private const string Handler = "HarePoint.CustomAlerts.AlertsHandler.CustomAlertNotifyHandler";

        [Fact]
        public void WebApplicationFeatureInstallsTheHandlerInEveryAlertTemplate()
        {
            Host host = TestHost.Start();

            Assert.Contains("Operation completed successfully.", host.Execute("stsadm", "-o", "activatefeature", "-name", "HarePointCustomAlerts_CustomAlertTemplatesWebbApp", "-url", "http://localhost/"));
            string[] templates = host.Run(AlertTemplates);
            Assert.Equal(16, templates.Length);
            Assert.All(templates, xml => Assert.Contains("<NotificationHandlerClassName>" + Handler + "</NotificationHandlerClassName>", xml));
            Assert.All(templates, xml => Assert.Contains("HarePoint.CustomAlerts.Lib, Version=1.3.3918.1055, Culture=neutral, PublicKeyToken=365bb302630a47cb", xml));

            host.Execute("stsadm", "-o", "deactivatefeature", "-name", "HarePointCustomAlerts_CustomAlertTemplatesWebbApp", "-url", "http://localhost/");
            Assert.All(host.Run(AlertTemplates), xml => Assert.DoesNotContain("NotificationHandler", xml));
        }

        [Fact]
        public void WebFeatureProvisionsTheTemplatesListAndRemovesItOnlyWhenAsked()
        {
            Host host = TestHost.Start();

            host.Execute("stsadm", "-o", "activatefeature", "-name", "HarePointCustomAlerts_CustomAlertsTemplate", "-url", "http://localhost/");
            Assert.Equal("Generic List,Document Library,Survey,Links,Announcements,Contacts,Events,Tasks,Discussion Board,Picture Library,XML Form,Data Connection Library,Assigned To Notification,Call Track,Circulation,Web Page Library|Generic List", host.Run(ListTypeChoices));
            Assert.Equal("1.3.3918.1055|3", host.Run(SavedSettings));

            host.Execute("stsadm", "-o", "deactivatefeature", "-name", "HarePointCustomAlerts_CustomAlertsTemplate", "-url", "http://localhost/");
            Assert.NotNull(host.Run(ListTypeChoices));

            host.Execute("stsadm", "-o", "activatefeature", "-name", "HarePointCustomAlerts_CustomAlertsTemplate", "-url", "http://localhost/");
            host.Run(AskToRemoveData);
            host.Execute("stsadm", "-o", "deactivatefeature", "-name", "HarePointCustomAlerts_CustomAlertsTemplate", "-url", "http://localhost/");
            Assert.Null(host.Run(ListTypeChoices));
            Assert.Equal("|0", host.Run(SavedSettings));
        }

        [Fact]
        public void AnImmediateAlertIsRenderedFromTheTemplateOfTheItemsContentType()
        {
            Host host = Subscribed(SPAlertFrequency.Immediate);
            AddTemplate(host, "Content Type", "Immediate", "Announcement", string.Empty, "#!EventType!#: #!ItemName!#",
                "<DIV>#!ItemName!# in #!ListName!# by #!ModifiedBy!#: #!Field[Body]!#!#if#!Field[Title]!#changed#! (was #!OldField[Title]!#)!#endif#!</DIV>");

            host.Execute("item", "add", "Announcements", "Title=Hello", "Body=First");
            Assert.Contains("handler " + Handler, host.Execute("alerts"));
            host.Execute("item", "update", "Announcements", "1", "Title=Hello again");
            host.Execute("alerts");

            string[] mails = host.Run(Mails);
            Assert.Equal(2, mails.Length);
            Assert.Contains("subject: Item is added: Hello", mails[0]);
            Assert.Contains("from: =?UTF-8?B?" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Team Site")) + "?=<sharepoint@localhost>", mails[0]);
            Assert.Contains("<DIV>Hello in Announcements by Alice Smith: First</DIV>", mails[0]);
            Assert.Contains("subject: Item is modified: Hello again", mails[1]);
            Assert.Contains("<DIV>Hello again in Announcements by Alice Smith: First (was Hello)</DIV>", mails[1]);
        }

        [Fact]
        public void AListInstanceTemplateComesBeforeTheContentTypeOneAndOtherListsFallBack()
        {
            Host host = Subscribed(SPAlertFrequency.Immediate);
            host.Execute("list", "add", "News", "Announcements");
            host.Execute("alert", "News");
            AddTemplate(host, "Content Type", "Immediate", "Announcement", string.Empty, "by content type", "<DIV>content type</DIV>");
            AddTemplate(host, "List Instance", "Immediate", "Announcement", "Announcements", "by list", "<DIV>list instance</DIV>");
            AddTemplate(host, "List Instance", "Digest", "Announcement", "News", "digest", "<DIV>digest</DIV>");

            host.Execute("item", "add", "Announcements", "Title=A");
            host.Execute("item", "add", "News", "Title=B");
            host.Execute("alerts");

            string[] mails = host.Run(Mails);
            Assert.Contains("subject: by list", mails[0]);
            Assert.Contains("<DIV>list instance</DIV>", mails[0]);
            Assert.Contains("subject: by content type", mails[1]);
            Assert.Contains("<DIV>content type</DIV>", mails[1]);
        }

        [Fact]
        public void WithoutATemplateOrWithAnExpiredTrialSharePointsOwnMailGoesOut()
        {
            Host host = Subscribed(SPAlertFrequency.Immediate);
            host.Execute("item", "add", "Announcements", "Title=Plain");
            AddTemplate(host, "Content Type", "Immediate", "Announcement", string.Empty, "custom", "<DIV>custom</DIV>");
            host.Run(ExpireTrial);
            host.Execute("item", "update", "Announcements", "1", "Title=Still plain");
            host.Execute("alerts");

            string[] mails = host.Run(Mails);
            Assert.Contains("subject: Announcements - Plain", mails[0]);
            Assert.Contains("<b>Plain</b> was added by Alice Smith", mails[0]);
            Assert.Contains("subject: Announcements - Still plain", mails[1]);
            Assert.Contains("<b>Still plain</b> was changed by Alice Smith", mails[1]);
        }

        [Fact]
        public void ADigestWhoseChangesCannotBeReadFromTheContentDatabaseGoesOutPlain()
        {
            Host host = Subscribed(SPAlertFrequency.Daily);
            AddTemplate(host, "Content Type", "Digest", "Announcement", string.Empty, "digest", "<DIV>#!Items!##!ItemName!##!/Items!#</DIV>");
            host.Execute("item", "add", "Announcements", "Title=One");
            host.Execute("item", "add", "Announcements", "Title=Two");
            host.Execute("alerts");

            string mail = Assert.Single(host.Run(Mails));
            Assert.Contains("subject: Announcements - Daily Summary", mail);
            Assert.Contains("<b>One</b> was added", mail);
            Assert.Contains("<b>Two</b> was added", mail);
            Assert.Contains("Error while applying template", host.Run(Trace));
        }

        /// <summary>A host with both features active and alice subscribed to a new Announcements list.</summary>
        private static Host Subscribed(SPAlertFrequency frequency)
        {
            Host host = TestHost.Start();
            host.Execute("stsadm", "-o", "activatefeature", "-name", "HarePointCustomAlerts_CustomAlertTemplatesWebbApp", "-url", "http://localhost/");
            host.Execute("stsadm", "-o", "activatefeature", "-name", "HarePointCustomAlerts_CustomAlertsTemplate", "-url", "http://localhost/");
            host.Execute("user", "CONTOSO\\alice");
            host.Execute("list", "add", "Announcements", "Announcements");
            host.Execute("alert", "Announcements", frequency.ToString());
            return host;
        }

        /// <summary>A template item as the template forms save it: the AlertTemplate XML in "Template Xml".</summary>
        private static void AddTemplate(Host host, string templateType, string alertType, string contentType, string list, string subject, string body)
        {
            AlertTemplate template = new AlertTemplate { AlertType = alertType, Subject = subject, newXml = body, ObjectAddedXml = body, ObjectModifyXml = body };
            Assert.Contains("saved", host.Execute("item", "add", TemplatesList, "Title=" + subject, "ListType=" + contentType, "TemplateType=" + templateType, "AlertType=" + alertType, "CTFieldList=" + list, "Template Xml=" + XmlSerilizeUtility.Obj2XmlStr(template)));
        }

        private static string[] AlertTemplates()
        {
            return new SPAlertTemplateCollection(SPWebService.ContentService).Select(t => t.Xml).ToArray();
        }

        private static string ListTypeChoices()
        {
            SPList list = new SPSite("http://localhost/").RootWeb.Lists.TryGetList(TemplatesList);
            SPFieldChoice choice = list == null ? null : (SPFieldChoice)list.Fields["List Type"];
            return choice == null ? null : string.Join(",", choice.Choices.Cast<string>()) + "|" + choice.DefaultValue;
        }

        private static string SavedSettings()
        {
            SPWeb web = new SPSite("http://localhost/").RootWeb;
            return web.AllProperties["8415c204-302c-436c-9f10-e8aefe3d0fed_Version"] + "|" + web.AllProperties.Keys.Cast<string>().Count(k => k.StartsWith("8415c204-302c-436c-9f10-e8aefe3d0fed", StringComparison.OrdinalIgnoreCase));
        }

        private static bool AskToRemoveData()
        {
            SPWeb web = new SPSite("http://localhost/").RootWeb;
            web.Properties["harepoint_installer_removedata_HCA"] = "remove";
            web.Properties.Update();
            return true;
        }

        private static bool ExpireTrial()
        {
            SPWeb web = new SPSite("http://localhost/").RootWeb;
            Settings settings = new Settings();
            settings.RestoreSettings(web);
            settings.LicenseInfo.InstallationTime = DateTime.Now.AddDays(-31);
            settings.SaveSettings(web);
            return true;
        }

        private static string[] Mails()
        {
            string folder = Path.Combine(HttpRuntime.AppDomainAppPath, "mail");
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.eml").OrderBy(f => f).Select(File.ReadAllText).ToArray() : new string[0];
        }

        private static string Trace()
        {
            return File.ReadAllText(Path.Combine(HttpRuntime.AppDomainAppPath, "LOGS", "trace.log"));
        }
    }
}
