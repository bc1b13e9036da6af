using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using SPHost;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// Part 012: the Workflow Migration library, called as its example calls it, on a site that the host set up and
    /// serves (`sphost serve`) in a process of its own, as a user runs them.
    /// </summary>
    public class WorkflowMigrationTests
    {
        [Fact]
        public void BrowsingShowsTheSubsitesListsContentTypesAndFormsServerAndAWrongUrlIsRefused()
        {
            using (Site site = new Site())
            {
                string shown = site.Example("browse");
                Assert.Contains("Subsite: Sales (http://127.0.0.1:" + site.Port + "/sales)", shown);
                Assert.Contains("List: Orders", shown);
                Assert.Contains("Content type: Task", shown);
                Assert.Contains("Forms server version: 15", shown);

                Assert.Contains("(404) Not Found", site.Example("browse", site.Url + "nowhere/"));
            }
        }

        [Fact]
        public void TheSharePointDesigner2010WorkflowIsFoundWithItsListsAndActions()
        {
            using (Site site = new Site())
            {
                Assert.Contains("Workflow: Notify Sales (SharePoint 2010 Workflow, List, 3 actions, list Orders)", site.Example("workflows"));
            }
        }

        [Fact]
        public void TheSharePoint2013WorkflowIsFoundWhereTheFarmHasWorkflowServices()
        {
            using (Site site = new Site())
            {
                site.Publish2013();
                Assert.Matches("Workflow: Approve Order \\(SharePoint 2013 Workflow, List, [0-9]+ actions, list Orders\\)", site.Example("workflows"));

                site.Host.Run(WithoutWorkflowServices);
                string shown = site.Example("workflows");
                Assert.Contains("Workflow: Notify Sales", shown);
                Assert.DoesNotContain("Approve Order", shown);
                Assert.Contains("workflow services) is not configured", shown);
            }
        }

        [Fact]
        public void TheFoundWorkflowsAreSavedToAPackageAndReadBack()
        {
            using (Site site = new Site())
            {
                site.Publish2013();
                string package = Path.Combine(Path.GetTempPath(), "workflows-" + site.Port + ".zip");
                string shown = site.Example("export", package);
                Assert.Contains("Packaged: Notify Sales (SharePoint 2010 Workflow, 3 files)", shown);
                Assert.Contains("Packaged: Approve Order (SharePoint 2013 Workflow, 1 files)", shown);
                using (var zip = Ionic.Zip.ZipFile.Read(package))
                {
                    Assert.Contains("Workflows/Notify Sales/Notify Sales.xoml.wfconfig.xml", zip.EntryFileNames);
                }
            }
        }

        [Fact]
        public void ExportedWorkflowsArePublishedOnAnotherSiteAndAnExistingOneCancelledRenamedOrOverwritten()
        {
            using (Site site = new Site())
            {
                site.Publish2013();
                string package = Path.Combine(Path.GetTempPath(), "workflows-" + site.Port + ".zip");
                site.Example("export", package);
                site.Lists("sales/", "Orders");
                string sales = site.Url + "sales/";

                string shown = site.Example("import", sales, package);
                Assert.Contains("Imported: Notify Sales as Notify Sales", shown);
                Assert.Contains("Imported: Approve Order as Approve Order", shown);
                shown = site.Example("workflows", sales);
                Assert.Contains("Workflow: Notify Sales (SharePoint 2010 Workflow, List, 3 actions, list Orders)", shown);
                Assert.Matches("Workflow: Approve Order \\(SharePoint 2013 Workflow, List, [0-9]+ actions, list Orders\\)", shown);
                Assert.Equal("Notify Sales:Tasks:History", site.Host.Run(SalesAssociation));

                Assert.Contains("Not imported: Approve Order: WorkflowAlreadyExistsException", site.Example("import", sales, package, "Cancel"));
                shown = site.Example("import", sales, package, "Rename");
                Assert.Contains("Imported: Notify Sales as Notify Sales1", shown);
                Assert.Contains("Imported: Approve Order as Approve Order1", shown);
                Assert.Contains("Imported: Approve Order as Approve Order", site.Example("import", sales, package, "Overwrite"));
                Assert.Equal(2, Regex.Matches(site.Example("workflows", sales), "Workflow: Approve Order").Count);
            }
        }

        /// <summary>The association on the Sales site's Orders list, with its task and history lists.</summary>
        private static string SalesAssociation()
        {
            using (var site = new Microsoft.SharePoint.SPSite("http://localhost/sales"))
            using (Microsoft.SharePoint.SPWeb web = site.OpenWeb())
            {
                var association = web.Lists["Orders"].WorkflowAssociations.Cast<Microsoft.SharePoint.Workflow.SPWorkflowAssociation>().First();
                return string.Join(":", association.Name, web.Lists.Cast<Microsoft.SharePoint.SPList>().First(l => l.ID == association.TaskListId).Title, web.Lists.Cast<Microsoft.SharePoint.SPList>().First(l => l.ID == association.HistoryListId).Title);
            }
        }

        [Fact]
        public void DeletedWorkflowsAreGoneAndAnUnknownOneIsReported()
        {
            using (Site site = new Site())
            {
                site.Publish2013();
                Assert.Contains("Deleted: Notify Sales", site.Example("delete", site.Url, "Notify Sales"));
                Assert.Contains("Deleted: Approve Order", site.Example("delete", site.Url, "Approve Order"));
                Assert.DoesNotContain("Workflow:", site.Example("workflows"));
                Assert.Contains("No workflow named Notify Sales.", site.Example("delete", site.Url, "Notify Sales"));
            }
        }

        [Fact]
        public void AListsRoleAssignmentsReplaceTheTargetListsWithThePrincipalsFoundThereAndAMissingListIsReported()
        {
            using (Site site = new Site())
            {
                site.Host.Execute("group", "add", "Buyers");
                site.Host.Execute("group", "adduser", "Buyers", "CONTOSO\\bob");
                using (var context = new Microsoft.SharePoint.Client.ClientContext(site.Url))
                {
                    Microsoft.SharePoint.Client.List orders = context.Web.Lists.GetByTitle("Orders");
                    orders.BreakRoleInheritance(false, true);
                    Microsoft.SharePoint.Client.Web web = context.Web;
                    Grant(context, orders, web.EnsureUser("CONTOSO\\alice"), Microsoft.SharePoint.Client.RoleType.Contributor);
                    Grant(context, orders, web.SiteGroups.GetByName("Buyers"), Microsoft.SharePoint.Client.RoleType.Reader);
                    context.ExecuteQuery();
                }

                site.Lists("sales/", "Orders");

                string shown = site.Example("permissions", site.Url, "Orders", site.Url + "sales/");
                Assert.Contains("Permission: alice: Contribute", shown);
                Assert.Contains("Permission: Buyers: Read", shown);
                Assert.DoesNotContain("System Account", shown);

                Assert.Contains("List 'Invoices' does not exist", site.Example("permissions", site.Url, "Invoices", site.Url + "sales/"));
            }
        }

        [Fact]
        public void TheCamlQueryPagesThroughTheListByItsRowLimit()
        {
            Host host = TestHost.Start();
            host.Execute("list", "add", "Orders");
            for (int order = 1; order <= 5; order++)
            {
                host.Execute("item", "add", "Orders", "Title=Order " + order);
            }

            using (var context = new HarePoint.WorkflowMigrator.Common.ClaimsAuth.ClientContextEx("http://localhost/"))
            {
                var query = new HarePoint.WorkflowManagement.CsomHelpers.Caml.CamlGetItemsFactory(context.Web.Lists.GetByTitle("Orders"))
                    .CreateAllItemsQuery(new string[0], HarePoint.WorkflowManagement.CsomHelpers.Caml.CamlQueryScope.RecursiveAll, 2, "ID", "Title");
                var pages = new System.Collections.Generic.List<string>();
                while (query.HasMoreItems)
                {
                    query.DownloadNextPage();
                    pages.Add(string.Join(",", query.Items.Select(i => i["Title"])));
                }

                Assert.Equal(new[] { "Order 1,Order 2", "Order 3,Order 4", "Order 5" }, pages);
            }
        }

        [Fact]
        public void AWorkflowsTypeFollowsItsConfigurationsCategoryAndLibrary()
        {
            using (Site site = new Site())
            {
                site.Host.Execute("list", "add", "wfpub", "No Code Public Workflows");
                site.Add("wfpub/Review", "Review", "List;#ContentType");
                site.Add("Workflows/Clean Up", "Clean Up", "Site");
                site.Add("Workflows/Draft", "Draft", "Unknown");

                string shown = site.Example("workflows");
                Assert.Contains("Workflow: Review (SharePoint 2010 Workflow, GloballyReusable,", shown);
                Assert.Contains("Workflow: Clean Up (SharePoint 2010 Workflow, Site,", shown);
                Assert.Contains("Workflow: Draft (SharePoint 2010 Workflow, Unknown,", shown);
            }
        }

        private static void Grant(Microsoft.SharePoint.Client.ClientContext context, Microsoft.SharePoint.Client.List list, Microsoft.SharePoint.Client.Principal principal, Microsoft.SharePoint.Client.RoleType level)
        {
            var bindings = new Microsoft.SharePoint.Client.RoleDefinitionBindingCollection(context) { context.Web.RoleDefinitions.GetByType(level) };
            list.RoleAssignments.Add(principal, bindings);
        }

        private static bool WithoutWorkflowServices()
        {
            Microsoft.SharePoint.Administration.SPFarm farm = Microsoft.SharePoint.Administration.SPFarm.Local;
            farm.Properties["WorkflowServicesConfigured"] = false;
            farm.Update();
            return true;
        }

        /// <summary>
        /// A site of the host with an Orders list, task and history lists, a Sales subsite and the example's Notify
        /// Sales workflow in its Workflows library (its configuration pointing at those lists), served on a port of
        /// its own by a `sphost serve` process.
        /// </summary>
        private sealed class Site : IDisposable
        {
            private readonly Process server;

            public Site()
            {
                Host = TestHost.Start();
                string orders = Orders = Id(Host.Execute("list", "add", "Orders"));
                string tasks = Id(Host.Execute("list", "add", "Tasks", "Tasks"));
                string history = Id(Host.Execute("list", "add", "Workflow History", "Workflow History"));
                Host.Execute("list", "add", "Workflows", "No Code Workflows");
                Host.Execute("web", "add", "sales", "STS#0", "Sales");
                const string None = "=\"{00000000-0000-0000-0000-000000000000}\"";
                foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Notify Sales")))
                {
                    string text = File.ReadAllText(file).Replace("TaskListID" + None, "TaskListID=\"" + tasks + "\"").Replace("HistoryListID" + None, "HistoryListID=\"" + history + "\"").Replace(" ListID" + None, " ListID=\"" + orders + "\"");
                    string copy = Path.Combine(Path.GetTempPath(), Path.GetFileName(file));
                    File.WriteAllText(copy, text);
                    Host.Execute("file", "add", "Workflows/Notify Sales/" + Path.GetFileName(file), copy);
                }

                var free = new TcpListener(System.Net.IPAddress.Loopback, 0);
                free.Start();
                Port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                string root = Path.GetDirectoryName(Environment.GetEnvironmentVariable("SHAREPOINT_FARM_FILE"));
                Directory.CreateDirectory(Path.Combine(root, "tmp"));
                var start = new ProcessStartInfo("mono", "sphost.exe serve " + Port) { WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true };
                start.EnvironmentVariables["TMPDIR"] = Path.Combine(root, "tmp");
                server = Process.Start(start);
                server.StandardOutput.ReadLine();
                Url = "http://127.0.0.1:" + Port + "/";
            }

            public Host Host { get; private set; }

            /// <summary>Puts the example's workflow into the folder under another name and category, as SharePoint Designer saves one.</summary>
            public void Add(string folder, string name, string category)
            {
                foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Notify Sales")))
                {
                    string copy = Path.Combine(Path.GetTempPath(), Path.GetFileName(file).Replace("Notify Sales", name));
                    File.WriteAllText(copy, File.ReadAllText(file).Replace("Notify Sales", name).Replace("Category=\"List\"", "Category=\"" + category + "\""));
                    Host.Execute("file", "add", folder + "/" + Path.GetFileName(copy), copy);
                }
            }

            /// <summary>The Orders list's id.</summary>
            public string Orders { get; private set; }

            /// <summary>Creates custom lists of those titles in the web (a URL relative to the site), through the client object model.</summary>
            public void Lists(string web, params string[] titles)
            {
                using (var context = new Microsoft.SharePoint.Client.ClientContext(Url + web))
                {
                    foreach (string title in titles)
                    {
                        context.Web.Lists.Add(new Microsoft.SharePoint.Client.ListCreationInformation { Title = title, TemplateType = 100 });
                    }

                    context.ExecuteQuery();
                }
            }

            /// <summary>Publishes a SharePoint 2013 list workflow on Orders, as SharePoint Designer 2013 does, through the client object model.</summary>
            public void Publish2013()
            {
                using (var context = new Microsoft.SharePoint.Client.ClientContext(Url))
                {
                    var deployment = new Microsoft.SharePoint.Client.WorkflowServices.WorkflowServicesManager(context, context.Web).GetWorkflowDeploymentService();
                    var definition = new Microsoft.SharePoint.Client.WorkflowServices.WorkflowDefinition(context)
                    {
                        DisplayName = "Approve Order",
                        Xaml = "<Activity xmlns=\"http://schemas.microsoft.com/netfx/2009/xaml/activities\" xmlns:p=\"http://schemas.microsoft.com/workflow/2012/07/xaml/activities\"><Sequence><p:WriteToHistory Message=\"Approved\" /></Sequence></Activity>",
                    };
                    definition.SetProperty("RestrictToType", "List");
                    definition.SetProperty("RestrictToScope", Orders.Trim('{', '}'));
                    var id = deployment.SaveDefinition(definition);
                    context.ExecuteQuery();
                    deployment.PublishDefinition(id.Value);
                    context.ExecuteQuery();
                }
            }

            public int Port { get; private set; }

            public string Url { get; private set; }

            /// <summary>What the example prints for the verb on the site (or on the URL given).</summary>
            public string Example(string verb, params string[] more)
            {
                TextWriter console = Console.Out;
                var output = new StringWriter();
                Console.SetOut(output);
                Console.SetError(output);
                try
                {
                    HarePoint.WorkflowManagement.Example.Program.Main(new[] { verb }.Concat(more.Length > 0 && more[0].StartsWith("http") ? more : new[] { Url }.Concat(more)).ToArray());
                }
                finally
                {
                    Console.SetOut(console);
                    Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
                }

                return output.ToString();
            }

            public void Dispose()
            {
                server.Kill();
                server.WaitForExit();
            }

            private static string Id(string added)
            {
                return "{" + Regex.Match(added, "\\(([0-9a-f-]{36})\\)").Groups[1].Value + "}";
            }
        }
    }
}
