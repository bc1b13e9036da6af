using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using HarePoint.WorkflowMonitor;
using HarePoint.WorkflowMonitor.LicensingWFM;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using SPHost;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// Part 013: Workflow Monitor's farm feature, statistics jobs, log manager, weekly mail, settings, licence banner and
    /// ASMX service on Central Administration, through the host.
    /// </summary>
    public class WorkflowMonitorTests
    {
        private const string Feature = "HarePoint.WorkflowMonitor_WorkflowMonitorActivation";
        private const string Admin = "/_admin/HarePoint/";
        private const string Main = "ctl00$PlaceHolderMain$";

        [Fact]
        public void TheFarmFeatureInstallsActivatesDeactivatesAndUninstalls()
        {
            Host host = TestHost.Start();

            Assert.Contains("Operation completed successfully.", host.Execute("stsadm", "-o", "installfeature", "-name", Feature, "-force"));
            Assert.Contains("HarePointWorkflowMonitorASPxHttpHandlerModule", host.Run(WebConfig));
            host.Execute("stsadm", "-o", "activatefeature", "-name", Feature);
            Assert.Equal("HarePoint_WorkflowMonitor_DiagramArchive,HarePoint_WorkflowMonitor_Graph_Daily,HarePoint_WorkflowMonitor_Graph_Hourly,HarePoint_WorkflowMonitor_Graph_Minutely,HarePoint_WorkflowMonitor_Vsos_Log", host.Run(MonitorLists));
            Assert.Equal("Graph_Daily:off,Graph_Hourly:off,Graph_Minutely:off,Notification:on,Vsos:off", host.Run(Jobs));

            host.Execute("stsadm", "-o", "deactivatefeature", "-name", Feature);
            Assert.Equal(string.Empty, host.Run(Jobs));
            Assert.Contains("Graph_Minutely", host.Run(MonitorLists));
            host.Execute("stsadm", "-o", "activatefeature", "-name", Feature);
            host.Run(AskToRemoveData);
            host.Execute("stsadm", "-o", "deactivatefeature", "-name", Feature);
            Assert.Equal(string.Empty, host.Run(MonitorLists));

            Assert.Contains("Operation completed successfully.", host.Execute("stsadm", "-o", "uninstallfeature", "-name", Feature, "-force"));
            Assert.DoesNotContain("HarePointWorkflowMonitorASPxHttpHandlerModule", host.Run(WebConfig));
        }

        [Fact]
        public void TheMinutelyJobCountsFinishedWorkflowsByStateAndStopsWhenTheTrialHasEnded()
        {
            Host host = Monitored();
            WaitForTheNextMinute();

            Assert.Contains("Ran HarePoint_WorkflowMonitor_Graph_Minutely", host.Execute("timer", "HarePoint_WorkflowMonitor_Graph_Minutely"));
            Assert.Equal("Approve completed 1 canceled 1 error 1 total 3", host.Run(MinutelyRows));
            host.Execute("timer", "HarePoint_WorkflowMonitor_Graph_Hourly");
            Assert.Equal(0, host.Run(HourlyCount));

            host.Run(EndTrial);
            host.Execute("timer", "HarePoint_WorkflowMonitor_Graph_Minutely");
            host.Execute("timer", "HarePoint_WorkflowMonitor_Graph_Hourly");
            string log = host.Run(MonitorLog);
            Assert.Contains("minutely statistics: HarePoint Workflow Monitor is not licensed, the job did nothing.", log);
            Assert.DoesNotContain("hourly statistics: HarePoint Workflow Monitor is not licensed", log);
        }

        [Fact]
        public void TheLogManagerBuildsTheHistoryFromTheWelcomeDialogAndSwitchesTheJobs()
        {
            Host host = Monitored();

            Assert.Contains("Welcome to HarePoint Workflow Monitor.", host.Execute("get", Admin + "WFMLogManager.aspx"));
            host.Execute("post", Admin + "WFMLogManager.aspx", Main + "OkB=OK");
            Assert.Equal("Graph_Daily:on,Graph_Hourly:on,Graph_Minutely:on,Notification:on,Vsos:on", host.Run(Jobs));
            WaitForTheNextMinute();
            host.Execute("timer", "HarePoint_WorkflowMonitor_Vsos");
            string page = host.Execute("get", Admin + "WFMLogManager.aspx");
            Assert.Contains("1 items were added to HarePoint_WorkflowMonitor_Graph_Minutely.", page);
            Assert.Contains("0 items were added to HarePoint_WorkflowMonitor_Graph_Hourly.", page);
            Assert.Contains("0 items were added to HarePoint_WorkflowMonitor_Graph_Daily.", page);
            Assert.Equal("Approve completed 1 canceled 1 error 1 total 3", host.Run(MinutelyRows));

            host.Execute("post", Admin + "WFMLogManager.aspx", "__EVENTTARGET=" + Main + "Button1");
            host.Execute("post", Admin + "WFMLogManager.aspx", "__EVENTTARGET=" + Main + "CancelButton");
            host.Execute("timer", "HarePoint_WorkflowMonitor_Vsos");
            Assert.Contains("Vsos:off", host.Run(Jobs));

            host.Execute("post", Admin + "WFMLogManager.aspx", "__EVENTTARGET=" + Main + "StopJobButton");
            Assert.Equal("Graph_Daily:off,Graph_Hourly:off,Graph_Minutely:off,Notification:on,Vsos:off", host.Run(Jobs));
        }

        [Fact]
        public void AWorkflowEndingLaterInTheRebuildsMinuteIsCountedByTheMinutelyJob()
        {
            Host host = Monitored();
            if (DateTime.UtcNow.Second > 40)
            {
                WaitForTheNextMinute();
            }

            // Workflows that end (faulting: no task list) before and after the history's rebuild, in its minute.
            host.Execute("item", "add", "Docs", "Title=Four");
            host.Execute("workflow", "start", "Docs", "4", "Approve");
            host.Execute("get", Admin + "WFMLogManager.aspx");
            host.Execute("post", Admin + "WFMLogManager.aspx", Main + "OkB=OK");
            host.Execute("timer", "HarePoint_WorkflowMonitor_Vsos");
            host.Execute("item", "add", "Docs", "Title=Five");
            host.Execute("workflow", "start", "Docs", "5", "Approve");

            WaitForTheNextMinute();
            host.Execute("timer", "HarePoint_WorkflowMonitor_Graph_Minutely");
            Assert.Equal(5, host.Run(() => Log("HarePoint_WorkflowMonitor_Graph_Minutely").Items.Cast<SPListItem>().Sum(i => (int)(double)i["Total"])));
        }

        [Fact]
        public void TheWeeklyJobMailsTheChartOfLastWeek()
        {
            string mail = Path.Combine(Path.GetTempPath(), "wfm-mail-" + Guid.NewGuid().ToString("N"));
            new SmtpServer.SmtpServer(25, mail).Start();
            Host host = Welcomed(false);
            host.Execute("get", Admin + "wfmsetting.aspx");
            host.Execute("post", Admin + "wfmsetting.aspx", "__EVENTTARGET=" + Main + "cmdSave", Main + "txtSendMail=admin@contoso.local, ops@contoso.local");

            Assert.Contains("Ran HarePoint_WorkflowMonitor_Notification", host.Execute("timer", "HarePoint_WorkflowMonitor_Notification"));
            string message = File.ReadAllText(Directory.GetFiles(mail).Single());
            DateTime monday = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
            Assert.Contains("To: admin@contoso.local, ops@contoso.local", message);
            Assert.Contains(string.Format("Subject: Chart from {0} to {1}", monday.AddDays(-7).ToShortDateString(), monday.ToShortDateString()), message);
            Assert.Contains("content-disposition: attachment; filename=WeeklyChart.jpeg", message);
            Assert.Contains("/9j/", message);
        }

        [Fact]
        public void TheSettingsPageSumsTheLogsAgainInANewTimeZoneReportsAMistypedKeyAndClearsTheLogs()
        {
            Host host = Welcomed(true);
            host.Run(TwoDaysAgo);

            Assert.Contains("ctl00_PlaceHolderMain_RangeValidator1.controltovalidate = \"ctl00_PlaceHolderMain_LogLimitMinutly\"", host.Execute("get", Admin + "wfmsetting.aspx"));
            string page = host.Execute("post", Admin + "wfmsetting.aspx", "__EVENTTARGET=" + Main + "cmdSave", Main + "ddlTimeZone=10", Main + "txtLicenseKeys=WFM-1234-TYPO", Main + "LogLimitMinutly=4000");
            Assert.Contains(">Key WFM-1234-TYPO is invalid.<", page);
            Assert.Contains("The time zone has changed", page);
            Assert.Contains("<option selected=\"selected\" value=\"10\">", page);
            Assert.Contains("value=\"4000\"", page);
            Assert.Contains("Summing the hourly and daily logs again.", host.Execute("timer", "HarePoint_WorkflowMonitor_Vsos") + host.Execute("get", Admin + "WFMLogManager.aspx"));
            TimeZoneInfo newYork = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
            Assert.Equal(TimeZoneInfo.ConvertTimeToUtc(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow.AddDays(-2), newYork).Date, newYork).ToString("s"), host.Run(FirstDaily).ToString("s"));

            host.Execute("get", Admin + "wfmsetting.aspx");
            host.Execute("post", Admin + "wfmsetting.aspx", "__EVENTTARGET=" + Main + "ClearLogsButton");
            host.Execute("timer", "HarePoint_WorkflowMonitor_Vsos");
            Assert.Equal(string.Empty, host.Run(MinutelyRows));
        }

        [Fact]
        public void TheExcludedSiteCollectionIsNotCounted()
        {
            Host host = Welcomed(false);
            host.Execute("get", Admin + "wfmsetting.aspx");
            host.Execute("post", Admin + "wfmsetting.aspx", "__EVENTTARGET=" + Main + "cmdSave", "ctl00_PlaceHolderMain_TreeView1_cs_0", "ctl00_PlaceHolderMain_TreeView1_cs_0_0", "ctl00_PlaceHolderMain_TreeView1_cs_0_0_0");
            host.Execute("get", Admin + "WFMLogManager.aspx");
            host.Execute("post", Admin + "WFMLogManager.aspx", "__EVENTTARGET=" + Main + "Button1");
            host.Execute("timer", "HarePoint_WorkflowMonitor_Vsos");

            Assert.Equal(string.Empty, host.Run(MinutelyRows));
        }

        [Fact]
        public void TheBannerShowsTheTrialAndThenTheViolationThatLocksTheLicensedSettings()
        {
            Host host = Welcomed(false);

            Assert.Contains("HarePoint Workflow Monitor trial version: 30 days left.", host.Execute("get", Admin + "WFMLogManager.aspx"));
            host.Run(EndTrial);
            string page = host.Execute("get", Admin + "wfmsetting.aspx");
            Assert.Contains("HarePoint Workflow Monitor is not licensed.", page);
            Assert.Contains("The trial period has expired.", page);
            Assert.Contains("id=\"ctl00_PlaceHolderMain_ddlTimeZone\" class=\"aspNetDisabled\"", page);
        }

        [Fact]
        public void TheStatisticsChartPlotsTheLogsOfTheChosenWebApplication()
        {
            Host empty = Welcomed(false);
            Assert.Contains("Location: /_admin/HarePoint/WFMChart.aspx?field1=error&field2=NotData", empty.Execute("get", Admin + "WFMChart.aspx"));

            Host host = Welcomed(true);
            Assert.Contains("src=\"data:image/png;base64,", host.Execute("get", Admin + "WFMChart.aspx"));
            string chosen = host.Execute("post", Admin + "WFMChart.aspx", Main + "CascadingDropDown1=" + host.Run(AdminWebApplication) + ":::SharePoint Central Administration v4", Main + "ddlPeriodView=Daily", "__EVENTTARGET=" + Main + "bRefresh");
            Assert.Contains("name=\"" + Main + "localErrorString\" value=\"There is no data for the period.;\"", chosen);
            chosen = host.Execute("post", Admin + "WFMChart.aspx", Main + "CascadingDropDown1=" + host.Run(ContentWebApplication) + ":::SharePoint - localhost", Main + "ddlPeriodView=Daily", "__EVENTTARGET=" + Main + "bRefresh");
            Assert.DoesNotContain("There is no data for the period.", chosen);
            Assert.Contains("Set-Cookie: userFiltersGraph=ddlWebApp=" + host.Run(ContentWebApplication), chosen);

            string[] ids = host.Run(SiteWebAndDocs).Split('|');
            Assert.Contains("<value>" + ids[1] + "</value>", host.Execute("post", Lookup(chosen, "ddlWeb", "method"), "knownCategoryValues=SiteCol:" + ids[0] + ";", "category=Web"));
            Assert.Contains("<value>Approve</value>", host.Execute("post", Lookup(chosen, "ddlAssoc", "method"), "knownCategoryValues=Web:" + ids[1] + ";WFL:1;" + Lookup(chosen, "ddlList", "category") + ":" + ids[2] + ";", "category=Assoc"));
            string[] filters = { Main + "CascadingDropDown2=" + ids[0] + ":::http://localhost", Main + "CascadingDropDown3=" + ids[1] + ":::Home", Main + "CascadingDropDown6=1:::List workflow", Main + "CascadingDropDown4=" + ids[2] + ":::Docs", Main + "ddlPeriodView=Daily", "__EVENTTARGET=" + Main + "bRefresh" };
            Assert.DoesNotContain("There is no data for the period.", host.Execute(new[] { "post", Admin + "WFMChart.aspx", Main + "CascadingDropDown5=Approve:::Approve" }.Concat(filters).ToArray()));
            Assert.Contains("There is no data for the period.", host.Execute(new[] { "post", Admin + "WFMChart.aspx", Main + "CascadingDropDown5=Review:::Review" }.Concat(filters).ToArray()));
        }

        /// <summary>The cascading list's method (with the service's path) or category, as the page's script has it.</summary>
        private static string Lookup(string page, string target, string field)
        {
            Match script = Regex.Match(page, "target: 'ctl00_PlaceHolderMain_" + target + "'.*?category: '(\\w+)'.*?path: '([^']+)', method: '(\\w+)'");
            return field == "category" ? script.Groups[1].Value : script.Groups[2].Value + "/" + script.Groups[3].Value;
        }

        [Fact]
        public void TheActivityBrowserGroupsFiltersAndCancelsAndShowsNothingUnlicensed()
        {
            Host host = Running();
            const string Page = Admin + "WFMActivity.aspx";

            Assert.Contains("<td class=\"ms-vb2\">Running</td><td class=\"ms-vb2\">In Progress</td>", Scan(host, Page));
            host.Execute("post", Page, "__EVENTTARGET=" + Main + "groupButton");
            string page = host.Execute("post", Page, Main + "OkB=OK", Main + "ddlLevel1=State");
            Assert.Contains("State: Completed (Count=1)", page);
            Assert.Contains("State: Running (Count=2)", page);
            page = host.Execute("post", Page, "__EVENTTARGET=" + Main + "grid", "__EVENTARGUMENT=HF11|[State] = 'Running'");
            Assert.DoesNotContain("State: Completed", page);
            Assert.Contains("State: Running (Count=1)", host.Execute("post", Page, "__EVENTTARGET=" + Main + "menu", "__EVENTARGUMENT=1", Main + "selectedGridIndex=0"));
            Assert.Equal(1, host.Run(RunningCount));

            host.Run(EndTrial);
            page = Scan(host, Page);
            Assert.Contains("HarePoint Workflow Monitor is not licensed.", page);
            Assert.Contains("No data to display", page);
        }

        [Fact]
        public void TheSearchKeepsTheInstancesThatMeetTheConditions()
        {
            Host host = Running();

            string page = Scan(host, Admin + "WFMQueryWF.aspx?name=rev&author=adm&state=Runnining");
            Assert.Contains("Search result: name contains rev, author contains adm, state Runnining", page);
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(page, "<td class=\"ms-vb2\">Running</td>").Count);
            Assert.Contains("No data to display", Scan(host, Admin + "WFMQueryWF.aspx?name=Nothing"));
        }

        [Fact]
        public void TheInstancePageShowsTasksAndHistoryAndCancels()
        {
            Host host = Running();
            string page = Admin + "WFMInformWF.aspx?WorkflowInstanceID=" + host.Run(FirstRunning) + "&" + host.Run(SiteAndWeb);

            string shown = host.Execute("get", page);
            Assert.Contains("StateField\">Running", shown);
            Assert.Contains("Please approve One", shown);
            Assert.Contains("WorkflowStarted", shown);
            Assert.Contains("302 Found", host.Execute("post", page, "__EVENTTARGET=" + Main + "CancelButton"));
            shown = host.Execute("get", page);
            Assert.Contains("StateField\">Cancelled", shown);
            Assert.Contains("WorkflowCancelled", shown);
            Assert.Equal(1, host.Run(RunningCount));
            Assert.Contains("Invalid WorkflowInstanceID parameter in URL.", host.Execute("get", Admin + "WFMInformWF.aspx?WorkflowInstanceID=" + Guid.NewGuid() + "&" + host.Run(SiteAndWeb)));
        }

        [Fact]
        public void ThePerformanceChartTicksWithNoCountersWhereWmiIsMissingAndSoftwareManagementOpens()
        {
            Host host = Welcomed(false);
            const string Page = Admin + "WFMPerfomanceChart.aspx";

            string shown = host.Execute("get", Page);
            Assert.Contains("value=\"Workflows Aborted\"", shown);
            Assert.Contains("\"enabled\":true,\"interval\":5000", shown);
            string ticked = host.Execute("post", Page, "__EVENTTARGET=" + Main + "timerUpdate");
            Assert.Contains("Set-Cookie: userFiltersPerfomance=updateTimeSpan=1&durationTimeSpan=1", ticked);
            Assert.Contains("src=\"data:image/png;base64,", ticked);
            Assert.Contains("<h1>Software management</h1>", host.Execute("get", Admin + "SoftwareManagement.aspx"));
        }

        [Fact]
        public void TheTemplateInventoryCountsAssociationsGroupsAndFiltersByType()
        {
            Host host = Welcomed(false);
            host.Execute("workflow", "add", "-", "Approval - SharePoint 2010", "SiteApprove");
            const string Page = Admin + "WFMWorkflows.aspx";

            string page = Scan(host, Page);
            Assert.Contains("<td class=\"ms-vb2\">Approval - SharePoint 2010</td>", page);
            Assert.Contains("<td class=\"ms-vb2\">2</td>", page);
            host.Execute("post", Page, "__EVENTTARGET=" + Main + "groupButton");
            Assert.Contains("Type: Feature (Count=2)", host.Execute("post", Page, Main + "ddlLevel1=Type", Main + "OkB=OK"));
            host.Execute("post", Page, Main + "filterWFTTypes=List", "__EVENTTARGET=" + Main + "buttonRefresh");
            host.Execute("post", Page, Main + "HiddenRefreshButton=", Main + "sborId=" + Guid.NewGuid());
            Assert.Contains("No data to display", host.Execute("post", Page, Main + "HiddenHardRefreshButton="));
        }

        [Fact]
        public void TheTemplateAndAssociationPagesShowDetailsAndChangeTheAutoStartAndCleanup()
        {
            Host host = Welcomed(false);
            string template = host.Execute("get", Admin + "WFMInformTemplate.aspx?WorkflowTempID=8ad4d8f0-93a7-4941-9657-cf3706f00409&" + host.Run(SiteAndWeb).Split('&')[0] + "&WebID=" + Guid.Empty);
            Assert.Contains("descField\">Routes a document for approval.", template);
            Assert.Matches("<title>\\s*Workflow template\\s*</title>", host.Execute("get", Admin + "WFMInformTemplate.aspx?" + host.Run(SiteAndWeb).Split('&')[0] + "&WorkflowTempID=8ad4d8f0-93a7-4941-9657-cf3706f00409&WebID=" + Guid.Empty));

            string association = HttpUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(template, "/_admin/HarePoint/WFMInformAssoc.aspx\\?[^<\"']*WFType=0").Value);
            Assert.Contains("StartCreateValue\">False", host.Execute("get", association));
            Assert.Contains("302 Found", host.Execute("post", association, "__EVENTTARGET=" + Main + "startCreateButton"));
            Assert.Contains("StartCreateValue\">True", host.Execute("get", association));
            host.Execute("post", association, "__EVENTTARGET=" + Main + "autoCleanupButton");
            Assert.Contains("302 Found", host.Execute("post", association, "__EVENTTARGET=" + Main + "autoCleanupButton", Main + "autoCleanupDays=14"));
            Assert.Contains("AutoCleanupValue\">14", host.Execute("get", association));
            Assert.Matches("<title>\\s*Workflow association\\s*</title>", host.Execute("get", association.Replace("?WorkflowAsscocID=", "?X=")));

            host.Execute("workflow", "add", "Docs", "Approval - SharePoint 2010", "ItemReview", "Item");
            host.Execute("workflow", "start", "Docs", "1", "ItemReview");
            string onContentType = HttpUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(host.Execute("get", Admin + "WFMInformTemplate.aspx?WorkflowTempID=8ad4d8f0-93a7-4941-9657-cf3706f00409&" + host.Run(SiteAndWeb).Split('&')[0] + "&WebID=" + Guid.Empty), "/_admin/HarePoint/WFMInformAssoc.aspx\\?[^<\"']*Content=Item&amp;WFType=\\d").Value);
            Assert.Contains("contentTypeField\">Item<", host.Execute("get", onContentType));
        }

        [Fact]
        public void TheTemplatePageTogglesTheActivityDetailsOfASharePointDesignerWorkflow()
        {
            Host host = Welcomed(false);
            host.Execute("list", "add", "Workflows", "Document Library");
            foreach (string file in new[] { "Notify Sales.xoml", "Notify Sales.xoml.wfconfig.xml" })
            {
                host.Execute("file", "add", "Workflows/Notify Sales/" + file, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Notify Sales", file));
            }

            string page = Admin + "WFMInformTemplate.aspx?WorkflowTempID=5f2c8a61-7e3b-4c1d-9a2e-3b6d0c4e8f11&" + host.Run(SiteAndWeb).Split('&')[0] + "&WebID=" + host.Run(SiteAndWeb).Split('=').Last();
            Assert.Contains("activityDetalsField\">False<", host.Execute("get", page));
            Assert.Contains("activityDetalsField\">True<", host.Execute("post", page, "__EVENTTARGET=" + Main + "activityDetalsButton"));
            Assert.Contains("activityDetalsField\">False<", host.Execute("post", page, "__EVENTTARGET=" + Main + "activityDetalsButton"));
            host.Run(XomlDeleted);
            string failed = host.Execute("post", page, "__EVENTTARGET=" + Main + "activityDetalsButton");
            Assert.Contains("activityDetalsField\">False<", failed);
            Assert.Contains("activityDetalsError", failed);
        }

        [Fact]
        public void TheCascadingLookupsAnswerWithTheFarmsWebApplicationsAndSites()
        {
            Host host = Monitored();
            const string Service = "/_layouts/15/HarePoint/CascadingDropDownService.asmx/";

            string webApps = host.Execute("post", Service + "GetAllWebApp", "knownCategoryValues=", "category=WebApp");
            Assert.Contains("<name>SharePoint - localhost</name>", webApps);
            Assert.Contains("<name>SharePoint Central Administration v4</name>", webApps);
            string content = host.Run(ContentWebApplication);
            Assert.Contains("<name>http://localhost</name>", host.Execute("post", Service + "GetAllSiteCol", "knownCategoryValues=WebApp:" + content + ";", "category=SiteCol"));
            Assert.Contains("xsi:nil=\"true\"", host.Execute("post", Service + "GetWFL", "knownCategoryValues=WebApp:" + content + ";", "category=WFL"));
            Assert.Contains("<name>List workflow</name>", host.Execute("post", Service + "GetWFL", "knownCategoryValues=WebApp:" + content + ";Web:" + content + ";", "category=WFL"));
            Assert.Contains("System.FormatException", host.Execute("post", Service + "GetAllSiteCol", "knownCategoryValues=WebApp:none;", "category=SiteCol"));
        }

        [Fact]
        public void ALicenceIsATrialOfThirtyDaysThatAMistypedKeyShowsAsAViolation()
        {
            LicenseInfo fresh = new LicenseInfo(new string[0], DateTime.Now.AddDays(-10), new string[0]);
            Assert.Equal(20, fresh.TrialDaysLeft);
            Assert.True(fresh.Licensed);
            Assert.Equal(LicenseSummary.Trial, fresh.LicenseSummary);

            LicenseInfo mistyped = new LicenseInfo(new[] { "WFM-1234-TYPO" }, DateTime.Now.AddDays(-10), new string[0]);
            Assert.Empty(mistyped.Keys);
            Assert.Equal(LicenseType.People, mistyped.LicenseType);
            Assert.True(mistyped.Licensed);
            Assert.Equal(LicenseSummary.Violation, mistyped.LicenseSummary);

            LicenseInfo expired = new LicenseInfo(new string[0], DateTime.Now.AddDays(-31), new string[0]);
            Assert.False(expired.Licensed);
            Assert.Equal(LicenseSummary.Violation, expired.LicenseSummary);
        }

        /// <summary>
        /// A farm with the product installed and activated, and on the site three workflows of one association that ended
        /// in one minute: completed (its task done), cancelled, and faulting (its task list deleted).
        /// </summary>
        private static Host Monitored()
        {
            Host host = TestHost.Start();
            host.Execute("user", "CONTOSO\\admin");
            host.Execute("stsadm", "-o", "installfeature", "-name", Feature, "-force");
            host.Execute("stsadm", "-o", "activatefeature", "-name", Feature);
            host.Execute("stsadm", "-o", "addsolution", "-filename", "HarePoint.workflowmonitor.wsp");
            host.Execute("stsadm", "-o", "deploysolution", "-name", "HarePoint.workflowmonitor.wsp");
            host.Execute("stsadm", "-o", "activatefeature", "-name", "Workflows", "-url", "http://localhost/");
            host.Execute("list", "add", "Docs");
            host.Execute("item", "add", "Docs", "Title=One");
            host.Execute("item", "add", "Docs", "Title=Two");
            host.Execute("item", "add", "Docs", "Title=Three");
            Assert.Contains("workflow association Approve", host.Execute("workflow", "add", "Docs", "Approval - SharePoint 2010", "Approve"));
            if (DateTime.UtcNow.Second > 40)
            {
                WaitForTheNextMinute();
            }

            host.Execute("workflow", "start", "Docs", "1", "Approve");
            host.Execute("item", "update", "Tasks", "1", "Status=Completed");
            host.Execute("workflow", "start", "Docs", "2", "Approve");
            host.Run(CancelRunning);
            host.Run(DeleteTasks);
            Assert.Contains("Faulting", host.Execute("workflow", "start", "Docs", "3", "Approve"));
            return host;
        }

        /// <summary>The monitored farm after the first page's welcome dialog, building the log history or not.</summary>
        private static Host Welcomed(bool buildTheHistory)
        {
            Host host = Monitored();
            host.Execute("get", Admin + "WFMLogManager.aspx");
            host.Execute("post", Admin + "WFMLogManager.aspx", Main + "RadioButtonList1=" + (buildTheHistory ? "Build the log history now" : "Later"), Main + "RadioButtonList2=Later", Main + "OkB=OK");
            if (buildTheHistory)
            {
                // The history holds the minutes that have ended.
                WaitForTheNextMinute();
            }

            host.Execute("timer", "HarePoint_WorkflowMonitor_Vsos");
            return host;
        }

        /// <summary>The welcomed farm with two running workflows of a second association, Review, on items One and Two.</summary>
        private static Host Running()
        {
            Host host = Welcomed(false);
            host.Execute("workflow", "add", "Docs", "Approval - SharePoint 2010", "Review");
            host.Execute("workflow", "start", "Docs", "1", "Review");
            host.Execute("workflow", "start", "Docs", "2", "Review");
            return host;
        }

        /// <summary>Opens the page and scans as its script does: the hidden refresh button with a new scan id, then the hard one.</summary>
        private static string Scan(Host host, string page)
        {
            host.Execute("get", page);
            host.Execute("post", page, Main + "HiddenRefreshButton=", Main + "sborId=" + Guid.NewGuid());
            return host.Execute("post", page, Main + "HiddenHardRefreshButton=");
        }

        private static void WaitForTheNextMinute()
        {
            Thread.Sleep(TimeSpan.FromSeconds(61 - DateTime.UtcNow.Second));
        }

        private static string WebConfig()
        {
            return File.ReadAllText(Path.Combine(HttpRuntime.AppDomainAppPath, "web.config"));
        }

        private static string MonitorLists()
        {
            return string.Join(",", SPAdministrationWebApplication.Local.Sites[0].RootWeb.Lists.Cast<SPList>().Select(l => l.Title).Where(t => t.StartsWith("HarePoint_WorkflowMonitor_")).OrderBy(t => t));
        }

        private static string Jobs()
        {
            return string.Join(",", SPAdministrationWebApplication.Local.JobDefinitions.Where(j => j.Name.StartsWith("HarePoint_WorkflowMonitor_")).Select(j => j.Name.Substring("HarePoint_WorkflowMonitor_".Length) + (j.IsDisabled ? ":off" : ":on")).OrderBy(j => j));
        }

        private static string AskToRemoveData()
        {
            SPFarm.Local.Properties["harepoint_installer_removedata_HWM"] = "remove";
            SPFarm.Local.Update();
            return null;
        }

        private static string MinutelyRows()
        {
            return string.Join(";", Log("HarePoint_WorkflowMonitor_Graph_Minutely").Items.Cast<SPListItem>().Select(i => string.Format("{0} completed {1} canceled {2} error {3} total {4}", i["WFName"], i["Completed"], i["Canceled"], i["ErrorOccurred"], i["Total"])));
        }

        private static int HourlyCount()
        {
            return Log("HarePoint_WorkflowMonitor_Graph_Hourly").ItemCount;
        }

        private static DateTime FirstDaily()
        {
            return (DateTime)Log("HarePoint_WorkflowMonitor_Graph_Daily").Items[0]["Time"];
        }

        private static SPList Log(string title)
        {
            return SPAdministrationWebApplication.Local.Sites[0].RootWeb.Lists[title];
        }

        private static string MonitorLog()
        {
            return string.Concat(Directory.GetFiles(Path.Combine(HttpRuntime.AppDomainAppPath, "LOGS"), "WorkflowMonitorLog-*.txt", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        private static string EndTrial()
        {
            PropertyCollectionConst settings = new PropertyCollectionConst().GetSaveProperty();
            settings.Licensing = new LicenseInfo(new string[0], DateTime.Now.AddDays(-31), new string[0]);
            settings.UpdateProperty();
            return null;
        }

        private static string CancelRunning()
        {
            SPWeb web = new SPSite("http://localhost/").RootWeb;
            SPWorkflowManager.CancelWorkflow(new SPWorkflowCollection(web.Lists["Docs"]).Cast<SPWorkflow>().Single(w => w.InternalState == SPWorkflowState.Running));
            return null;
        }

        private static int RunningCount()
        {
            return new SPWorkflowCollection(new SPSite("http://localhost/").RootWeb.Lists["Docs"]).Cast<SPWorkflow>().Count(w => w.InternalState == SPWorkflowState.Running);
        }

        private static string FirstRunning()
        {
            return new SPWorkflowCollection(new SPSite("http://localhost/").RootWeb.Lists["Docs"]).Cast<SPWorkflow>().First(w => w.InternalState == SPWorkflowState.Running).InstanceId.ToString();
        }

        private static string SiteAndWeb()
        {
            SPSite site = new SPSite("http://localhost/");
            return string.Format("SiteColID={0}&WebID={1}", site.ID, site.RootWeb.ID);
        }

        /// <summary>The workflow's markup deleted from the Workflows library, its configuration left.</summary>
        private static bool XomlDeleted()
        {
            new SPSite("http://localhost/").RootWeb.GetFile("Workflows/Notify Sales/Notify Sales.xoml").Delete();
            return true;
        }

        private static string SiteWebAndDocs()
        {
            SPWeb web = new SPSite("http://localhost/").RootWeb;
            return string.Join("|", web.Site.ID, web.ID, web.Lists["Docs"].ID);
        }

        /// <summary>The minutely log's rows moved two days back: workflows that ended in a day that has ended.</summary>
        private static string TwoDaysAgo()
        {
            foreach (SPListItem item in Log("HarePoint_WorkflowMonitor_Graph_Minutely").Items)
            {
                item["Time"] = ((DateTime)item["Time"]).AddDays(-2);
                item.Update();
            }

            return null;
        }

        private static string DeleteTasks()
        {
            new SPSite("http://localhost/").RootWeb.Lists["Tasks"].Delete();
            return null;
        }

        private static string AdminWebApplication()
        {
            return SPAdministrationWebApplication.Local.Id.ToString();
        }

        private static string ContentWebApplication()
        {
            return SPWebService.ContentService.WebApplications.First().Id.ToString();
        }
    }
}
