using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LorvoDor;
using Microsoft.SharePoint;
using SPHost;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// Part 014: the HelpDesk utility's window, run as a program of its own on the farm a sphost script set up.
    /// </summary>
    public class HelpDeskUtilityTests
    {
        private static readonly string[][] Installed = DemoDataTests.HelpDeskSite.Concat(new[]
        {
            new[] { "stsadm", "-o", "addsolution", "-filename", "harepointhelpdesk.wsp" },
            new[] { "stsadm", "-o", "deploysolution", "-name", "harepointhelpdesk.wsp", "-immediate" }
        }).ToArray();

        [Fact]
        public void GeneralInformationReport()
        {
            DemoDataTests.HelpDesk(Installed);

            string report = Utility("click generalInfoBtn", "read reportTextBox").Item1;
            Assert.Matches(@"Installed version +\|14\.0\.0\.0 ", report);
            Assert.Matches(@"Deployed to +\|SharePoint - localhost \(http://localhost/\), ", report);
            Assert.Matches(@"Servers count +\|1 ", report);
            Assert.Matches(@"License status +\|Trial, 30 days left ", report);
        }

        [Fact]
        public void InstallationCheckReportsEachRowAsFound()
        {
            DemoDataTests.HelpDesk(Installed);

            string report = Utility("click installationCheckBtn", "read reportTextBox").Item1;
            Assert.Matches(@"HarePoint assemblies +\|HarePoint\.SharePoint\.HelpDesk\\14\.0\.0\.0__bc9ab9113e6369db\\HarePoint\.SharePoint\.HelpDesk\.dll +\|\S+ +\| +\|Fail +\|The method or operation is not implemented\. ", report);
            Assert.Matches(@"MLGlobalConfig +(\| +){3}\|Pass ", report);
            Assert.Matches(@"Feature definitions +\|HarePoint HelpDesk +(\| +){2}\|Pass ", report);
            Assert.Matches(@"Feature definitions +\|HarePoint HelpDesk E-mail Support +(\| +){2}\|Fail ", report);
            Assert.Matches(@"Timer jobs +\|Archiving +\| +\|SharePoint - localhost +\|Fail ", report);
            Assert.Matches(@"web\.config +\|/configuration/system\.webServer/modules/add\[@name='HarePointHelpDeskRedirectModule'\][^|]+\|\S+ +\|SharePoint - localhost +\|Fail +\|Could not find a part of the path ", report);
            Assert.Matches(@"Resources +\|HarePointHelpDesk\.en-US\.resx +\|\S+ +\|SharePoint - localhost +\|Fail +\|The resources of HelpDesk are missing on server ", report);
        }

        [Fact]
        public void LocalizationOverridesAreCreatedChangedSearchedDeployedAndRemoved()
        {
            DemoDataTests.HelpDesk(Installed);
            string folder = Path.Combine(Root(), "Resources", "HarePointHelpdesk");
            string siteFile = "custom.site." + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("http://localhost")) + ".resx";

            Tuple<string, string[]> created = Utility("tab resourcesTab", "click newBtn", "select commonBox HelpdeskDE", "click okBtn", "rows", "cell 0 Neu", "click deployRes",
                "click cancelBtn2", "click newBtn", "select commonBox HelpdeskFR", "click okBtn", "check radioButton2", "text urlTextBox http://localhost/", "click deployRes",
                "text urlTextBox http://nowhere.invalid/", "click deployRes");
            Assert.Contains("DemoDataRequestsExist=Die Demodaten können nicht bereitgestellt werden: die Liste der Anfragen enthält bereits Anfragen.", created.Item1);
            Assert.Equal(new[] { ": Deploy succeded! custom.resx", ": Deploy succeded! " + siteFile, ": http://nowhere.invalid/ doesn't exists." }, created.Item2);
            Assert.Equal(new[] { "custom.resx", siteFile }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f).ToArray());
            Assert.Contains("<value>Neu</value>", File.ReadAllText(Path.Combine(folder, "custom.resx")));

            Tuple<string, string[]> changed = Utility("tab resourcesTab", "click changeBtn", "select commonBox custom.resx", "click okBtn", "text searchTextBox DemoPackT", "rows", "text searchTextBox Type Name",
                "cell 0 Geändert", "click deployRes", "click cancelBtn2", "click changeBtn", "select commonBox http://localhost", "click okBtn", "click deleteBtn");
            Assert.Equal("DemoPackTechSignature=<br/>Mit freundlichen Grüßen,<br/>{0};", changed.Item1.Trim());
            Assert.Equal(new[] { "Sure?: File already exists. Replace?", ": Deploy succeded! custom.resx", "Sure?: Delete file?" }, changed.Item2);
            Assert.Contains("<value>Geändert</value>", File.ReadAllText(Path.Combine(folder, "custom.resx")));
            Assert.Equal(new[] { "custom.resx" }, Directory.GetFiles(folder).Select(Path.GetFileName).ToArray());

            Utility("tab resourcesTab", "click changeBtn", "select commonBox custom.resx", "click okBtn", "text searchTextBox DemoPackT", "click deployRes");
            Assert.Contains("<value>Geändert</value>", File.ReadAllText(Path.Combine(folder, "custom.resx")));

            Utility("tab resourcesTab", "click retractAllRes");
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void BuiltInListsAreDeletedFromAReachableSite()
        {
            DemoDataTests.HelpDesk(Installed);

            string refused = "HarePoint HelpDesk Utility: Cannot connect to SharePoint at this URL.";
            Assert.Equal(new[] { refused, refused, refused }, Utility("tab repairTab", "text listsUrlTextBox http://nowhere.invalid/", "click deleteListsBtn", "text listsUrlTextBox ", "click deleteListsBtn", "text listsUrlTextBox helpdesk", "click deleteListsBtn").Item2.Select(m => m.Trim()).ToArray());
            Assert.Contains("HHDRequests", Host.Start(Root()).Run(ListTitles));
            Assert.Contains("Lists/HHDRequests", Utility("tab repairTab", "click deleteListsBtn").Item2.Single());
            Assert.Equal(string.Empty, Host.Start(Root()).Run(ListTitles));
        }

        [Fact]
        public void RepairCommandsCopyAppBinContentAndReinstallTheFeature()
        {
            DemoDataTests.HelpDesk(Installed);

            Assert.Empty(Utility("tab repairTab", "click repairResourcesBtn", "click reinstallFeatureBtn").Item2);
            Assert.Subset(new HashSet<string>(Directory.GetFiles(Path.Combine(Root(), "App_GlobalResources")).Select(Path.GetFileName)), new HashSet<string> { "HarePointHelpDesk.en-US.resx", "HarePointHelpDesk.resx" });

            Directory.Delete(Path.Combine(Root(), "TEMPLATE", "FEATURES", "HarePointHelpDesk_HarePointHelpDesk"), true);
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HelpDeskUtil.log");
            int logged = File.Exists(log) ? File.ReadAllText(log).Length : 0;
            Assert.StartsWith("HarePoint HelpDesk Utility: Error executing", Utility("tab repairTab", "click reinstallFeatureBtn").Item2.Single());
            Assert.Contains("Reinstall feature failed" + Environment.NewLine + "System.Management.Automation.RuntimeException: Cannot find a Feature object with Path or Id: HarePointHelpDesk_HarePointHelpDesk", File.ReadAllText(log).Substring(logged));
        }

        /// <summary>The web root of the last host the tests started (the folder of the farm file).</summary>
        private static string Root()
        {
            return Path.GetDirectoryName(Environment.GetEnvironmentVariable("SHAREPOINT_FARM_FILE"));
        }

        private static string ListTitles()
        {
            return string.Join(",", new SPSite("http://localhost/").RootWeb.Lists.Select(l => l.Title));
        }

        /// <summary>
        /// Runs the utility's main window in an app domain of its own on the saved farm, does the steps on its controls
        /// and returns what "read" and "rows" saw, and the message boxes it showed (each answered Yes).
        /// </summary>
        private static Tuple<string, string[]> Utility(params string[] steps)
        {
            AppDomain domain = AppDomain.CreateDomain("HelpDeskUtil", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            try
            {
                domain.SetData("steps", steps);
                domain.DoCallBack(() => WindowCloser.Start(typeof(MainForm)));
                domain.DoCallBack(RunSteps);
                return Tuple.Create((string)domain.GetData("output"), WindowCloser.Seen(domain));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>Starts the utility through its entry point and, once its window is idle, does the steps on it and closes it.</summary>
        private static void RunSteps()
        {
            string output = string.Empty;
            bool started = false;
            Application.Idle += (sender, e) =>
            {
                if (started)
                {
                    return;
                }

                started = true;
                MainForm form = Application.OpenForms.OfType<MainForm>().Single();
                output = DoSteps(form);
                form.Close();
            };
            typeof(MainForm).Assembly.EntryPoint.Invoke(null, null);
            AppDomain.CurrentDomain.SetData("output", output);
        }

        private static string DoSteps(MainForm form)
        {
            string output = string.Empty;
            foreach (string[] step in ((string[])AppDomain.CurrentDomain.GetData("steps")).Select(s => s.Split(new[] { ' ' }, 3)))
            {
                Control control = step.Length > 1 ? form.FindControl(step[1]) : null;
                switch (step[0])
                {
                    case "tab":
                        TabPage page = (TabPage)control;
                        ((TabControl)page.Parent).SelectedTab = page;
                        break;
                    case "click":
                        ((Button)control).PerformClick();
                        break;
                    case "text":
                        control.Text = step[2];
                        break;
                    case "select":
                        ComboBox box = (ComboBox)control;
                        box.SelectedIndex = box.Items.IndexOf(box.Items.Cast<object>().First(i => i.ToString() == step[2]));
                        break;
                    case "check":
                        ((RadioButton)control).Checked = true;
                        break;
                    case "cell":
                        DataGridView grid = (DataGridView)form.FindControl("resourcesDataGrid");
                        grid.CurrentCell = grid.Rows[int.Parse(step[1])].Cells[1];
                        grid.BeginEdit(true);
                        grid.EditingControl.Text = step[2];
                        grid.EndEdit();
                        break;
                    case "rows":
                        output += string.Concat(((DataGridView)form.FindControl("resourcesDataGrid")).Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + "=" + r.Cells[1].Value + ";"));
                        break;
                    case "read":
                        output += control.Text;
                        break;
                }

                Application.DoEvents();
            }

            return output;
        }
    }
}
