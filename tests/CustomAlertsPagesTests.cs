using System;
using System.Linq;
using HarePoint.CustomAlerts.Lib;
using Microsoft.SharePoint;
using SPHost;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// Part 005's pages, requested through the host as a browser would: settings and licence, the template editor
    /// and the template list's forms.
    /// </summary>
    public class CustomAlertsPagesTests
    {
        private const string Main = "ctl00$PlaceHolderMain$";
        private const string Settings = "/_layouts/HarePoint_CustomAlerts/Settings.aspx";
        private const string Editor = "/_layouts/HarePointCustomAlerts/AlertTemplateEditor.aspx?Mode=New&alertyype=Immediate&alertlisttypevalue=Announcements&templatetype=Content%20Type";

        [Fact]
        public void SettingsPageShowsTheTrialSavesTheScopeAndRejectsAMistypedKey()
        {
            Host host = Provisioned();
            host.Execute("stsadm", "-o", "addsolution", "-filename", "HarePointCustomAlerts.wsp");
            host.Execute("stsadm", "-o", "deploysolution", "-name", "HarePointCustomAlerts.wsp", "-immediate");

            string page = host.Execute("get", Settings);
            Assert.Contains("Version: 1.3.3918.1055", page);
            Assert.Contains("License status: 1 server was deployed", page);
            Assert.Contains("HarePoint Custom Alerts Trial will last 30 more days", page);

            string saved = host.Execute("post", Settings, Main + "chkUseTemplatesAccrosSC=on", Main + "txtLicenseKeys=ABCD-1234", Main + "cmdOK=OK");
            Assert.Contains("The key ABCD-1234 is an invalid format.", saved);
            Assert.True(host.Run(UsedAcrossSiteCollection));

            host.Execute("item", "add", "HarePoint Custom Alert Templates", "Title=One");
            Assert.Matches(@"0\|1;\d", host.Execute("post", Settings, "__CALLBACKID=__Page", "__CALLBACKPARAM=stats").TrimEnd().Split('\n').Last());
        }

        [Fact]
        public void ATemplateIsWrittenPreviewedSavedAsAListItemEditedAndCleaned()
        {
            Host host = Provisioned();
            Assert.Contains("has been #!EventType!# by #!ModifiedBy!#", host.Execute("get", Editor));
            Assert.Contains("commitPopup", host.Execute("post", Editor, Main + "txtSubject=New #!ItemName!#", "__EVENTARGUMENT=<DIV>#!ItemName!# by #!ModifiedBy!#</DIV>#!!#<DIV>added</DIV>#!!##!!#"));

            string list = host.Run(TemplatesListId);
            string form = "/_layouts/HarePointCustomAlerts/TemplateManager.aspx?List=" + list;
            host.Execute("get", form);
            Assert.EndsWith("0|New #!ItemName!#;All, Add", Callback(host, form, "Events;Announcements;Immediate"));
            Assert.EndsWith("0|<DIV>Johnson by Albert Forester</DIV>", Callback(host, form, "Preview;Announcements;Immediate"));
            string xml = Callback(host, form, "Get;Announcements;Immediate").Split(new[] { "0|" }, 2, StringSplitOptions.None)[1];

            Assert.Contains("302 Found", host.Execute("post", form, Main + "fieldTitle$Text=Announcements", Main + "field_TemplateType$Choice=Content Type", Main + "field_ListType$Choice=Announcement",
                Main + "field_AlertType$Choice=Immediate", Main + "field_TemplateXml$Text=" + xml, Main + "savebutton=Save"));
            Assert.Equal("Announcements|Content Type|Announcement|Immediate|New #!ItemName!#", host.Run(SavedTemplate));

            string display = "/_layouts/HarePointCustomAlerts/TemplateManagerDisplay.aspx?List=" + list + "&ID=1";
            Assert.Contains("Content Type", host.Execute("get", display));
            Assert.EndsWith("0|<DIV>Johnson by Albert Forester</DIV>", Callback(host, display, "PreviewL;Announcements;Immediate"));

            string edit = "/_layouts/HarePointCustomAlerts/TemplateManagerEditor.aspx?List=" + list + "&ID=1";
            host.Execute("get", edit);
            Assert.EndsWith("0|New #!ItemName!#", Callback(host, edit, "LS;Announcements;Immediate"));
            Assert.Contains("302 Found", host.Execute("post", edit, Main + "field_AlertType$Choice=Digest", Main + "savebutton=Save"));
            Assert.Equal("Announcements|Content Type|Announcement|Digest|New #!ItemName!#", host.Run(SavedTemplate));

            Callback(host, edit, "Clean;Announcements;Immediate");
            Assert.Equal(string.Empty, host.Run(StoredSubject));
        }

        private static string Callback(Host host, string url, string argument)
        {
            return host.Execute("post", url, "__CALLBACKID=__Page", "__CALLBACKPARAM=" + argument).TrimEnd();
        }

        /// <summary>A host with Custom Alerts' features active and a signed-in user.</summary>
        private static Host Provisioned()
        {
            Host host = TestHost.Start();
            host.Execute("stsadm", "-o", "activatefeature", "-name", "HarePointCustomAlerts_CustomAlertTemplatesWebbApp", "-url", "http://localhost/");
            host.Execute("stsadm", "-o", "activatefeature", "-name", "HarePointCustomAlerts_CustomAlertsTemplate", "-url", "http://localhost/");
            host.Execute("user", "CONTOSO\\admin");
            return host;
        }

        private static bool UsedAcrossSiteCollection()
        {
            HarePoint.CustomAlerts.Lib.Settings settings = new HarePoint.CustomAlerts.Lib.Settings();
            settings.RestoreSettings(new SPSite("http://localhost/").RootWeb);
            return settings.isActiveForSC;
        }

        private static string TemplatesListId()
        {
            return new SPSite("http://localhost/").RootWeb.Lists["HarePoint Custom Alert Templates"].ID.ToString();
        }

        private static string SavedTemplate()
        {
            SPListItem item = new SPSite("http://localhost/").RootWeb.Lists["HarePoint Custom Alert Templates"].GetItemById(1);
            AlertTemplate template = XmlSerilizeUtility.XmlStr2Obj<AlertTemplate>((string)item["Template Xml"]);
            return string.Join("|", item.Title, item["TemplateType"], item["List Type"], item["Alert Type"], template.Subject);
        }

        private static string StoredSubject()
        {
            CustomAlertTemplateCollection templates = XmlSerilizeUtility.XmlStr2Obj<CustomAlertTemplateCollection>((string)new SPSite("http://localhost/").RootWeb.AllProperties["8415c204-302c-436c-9f10-e8aefe3d0fed_AlertTemplates"]);
            return templates.FindByTemplateName("Announcements").GetAlertTemplateByType("Immediate").Subject;
        }
    }
}
