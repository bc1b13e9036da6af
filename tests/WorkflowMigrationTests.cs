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
    public partial class WorkflowMigrationTests
    {
        [Fact]
        public void BrowsingShowsTheSubsitesListsContentTypesAndFormsServerAndAWrongUrlIsRefused()
        {
            using (Site site = new Site())
            {
                string shown = site.Example("browse");
                Assert.Contains("Subsite: Sales (http://127.0.0.1:" + site.Port + "/sales)", shown);
                Assert.DoesNotContain("Subsite: Team Site", shown);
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
                Assert.Contains("Workflow: Approve Order (SharePoint 2013 Workflow, List, 1 actions, list Orders)", site.Example("workflows"));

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
                Assert.Contains("Workflow: Approve Order (SharePoint 2013 Workflow, List, 1 actions, list Orders)", shown);
                Assert.Equal("Notify Sales:Tasks:History", site.Host.Run(SalesAssociation));

                Assert.Contains("Not imported: Approve Order: WorkflowAlreadyExistsException", site.Example("import", sales, package, "Cancel"));
                shown = site.Example("import", sales, package, "Rename");
                Assert.Contains("Imported: Notify Sales as Notify Sales1", shown);
                Assert.Contains("Imported: Approve Order as Approve Order1", shown);
                Assert.Contains("Imported: Approve Order as Approve Order", site.Example("import", sales, package, "Overwrite"));
                Assert.Equal(2, Regex.Matches(site.Example("workflows", sales), "Workflow: Approve Order").Count);
            }
        }

        [Fact]
        public void AnImportedWorkflowPointsAtTheTargetSitesListsFieldsAndFolderAndWhatTheTargetLacksIsReported()
        {
            using (Site site = new Site())
            {
                string customers = Site.Id(site.Host.Execute("list", "add", "Customers"));
                string suppliers = Site.Id(site.Host.Execute("list", "add", "Suppliers"));
                site.Lists("sales/", "Orders", "Customers");
                site.Host.Run(Regions);
                site.Add("Workflows/Update Customer", "Update Customer", "List", Lookup(customers, "Region") + Lookup(suppliers, "Title"));
                string package = Path.Combine(Path.GetTempPath(), "lookups-" + site.Port + ".zip");
                site.Example("export", package);

                string shown = site.Example("import", site.Url + "sales/", package);
                Assert.Contains("Imported: Update Customer as Update Customer", shown);
                Assert.Contains("Unavailable list: Suppliers", shown);
                string[] sales = site.Host.Run(SalesLists);
                string[] files = site.Host.Run(() => WorkflowFiles("http://localhost/sales", "Update Customer"));
                Assert.Contains(Lookup(sales[0], "Area"), files[0]);
                Assert.Contains(Lookup(suppliers, "Title"), files[0]);
                var config = new System.Xml.XmlDocument();
                config.LoadXml(files[1]);
                Assert.Equal("Workflows/Update Customer/Update Customer.xoml", config.SelectSingleNode("/WorkflowConfig/Template/@XomlHref").Value);
                Assert.NotEqual("{5F2C8A61-7E3B-4C1D-9A2E-3B6D0C4E8F11}", config.SelectSingleNode("/WorkflowConfig/Template/@BaseID").Value);
                Assert.Equal(sales[1], config.SelectSingleNode("/WorkflowConfig/Association/@ListID").Value, true);
                Assert.Equal(sales[2], config.SelectSingleNode("/WorkflowConfig/Association/@TaskListID").Value, true);
                Assert.Equal("Workflows/Update Customer/InitiationForm.aspx", config.SelectSingleNode("/WorkflowConfig/Initiation/@URL").Value);
                Assert.Equal("True", files[2]);
                Assert.Equal("False", site.Host.Run(() => WorkflowFiles("http://localhost/", "Update Customer"))[2]);
            }
        }

        [Fact]
        public void AnApprovalWorkflowGetsItsTaskContentTypeAndAssociationColumnOnTheTargetSite()
        {
            using (Site site = new Site())
            {
                site.Add("Workflows/Review Order", "Review Order", "List", sample: "Review Order", contentType: site.Host.Run(ReviewTask));
                string package = Path.Combine(Path.GetTempPath(), "approval-" + site.Port + ".zip");
                site.Example("export", package);
                site.Lists("sales/", "Orders");

                Assert.Contains("Imported: Review Order as Review Order", site.Example("import", site.Url + "sales/", package));
                string[] made = site.Host.Run(SalesReviewTask);
                string[] files = site.Host.Run(() => WorkflowFiles("http://localhost/sales", "Review Order"));
                var config = new System.Xml.XmlDocument();
                config.LoadXml(files[1]);
                Assert.Equal(made[0], config.SelectSingleNode("/WorkflowConfig/ContentTypes/ContentType/@ContentTypeID").Value);
                Assert.Equal(made[1], config.SelectSingleNode("/WorkflowConfig/ContentTypes/ContentType/@Name").Value);
                Assert.Equal(made[2], config.SelectSingleNode("/WorkflowConfig/Extended/Fields/Field[@Name='ReviewerNote']/@ID").Value, true);
                Assert.Contains("ContentTypeId=\"" + made[0] + "\"", files[0]);
                Assert.Equal("True", made[3]);
                Assert.Equal(made[1] + ".xsn", made[4]);
                Assert.Contains("publishUrl=\"" + site.Url + "sales/Workflows/Review Order/" + made[1] + ".xsn\"", made[5]);
                Assert.Contains("relativeUrlBase=\"" + site.Url + "sales/Workflows/Review Order/\"", made[5]);
            }
        }

        /// <summary>The site's task content type Review Order Task, on its Tasks list too, as SharePoint Designer makes it.</summary>
        private static string ReviewTask()
        {
            using (var site = new Microsoft.SharePoint.SPSite("http://localhost/"))
            {
                Microsoft.SharePoint.SPWeb web = site.RootWeb;
                Microsoft.SharePoint.SPContentType task = web.ContentTypes.Add(new Microsoft.SharePoint.SPContentType(web.AvailableContentTypes["Task"], web.ContentTypes, "Review Order Task"));
                web.Lists["Tasks"].ContentTypes.Add(task);
                return task.Id.ToString();
            }
        }

        /// <summary>
        /// The Sales site's Tasks list's Review Order Task content type (id, name), its ReviewerNote column's id, whether
        /// the type has each field once, and the workflow's task form (name, manifest).
        /// </summary>
        private static string[] SalesReviewTask()
        {
            using (var site = new Microsoft.SharePoint.SPSite("http://localhost/sales"))
            using (Microsoft.SharePoint.SPWeb web = site.OpenWeb())
            using (var cabinet = new Microsoft.Deployment.Compression.Cab.CabEngine())
            {
                Microsoft.SharePoint.SPContentType task = web.Lists["Tasks"].ContentTypes.Cast<Microsoft.SharePoint.SPContentType>().Single(c => c.Name.StartsWith("Review Order Task", StringComparison.Ordinal));
                bool once = task.Fields.Cast<Microsoft.SharePoint.SPField>().GroupBy(f => f.InternalName).All(g => g.Count() == 1);
                Microsoft.SharePoint.SPFile form = web.GetFolder("Workflows/Review Order").Files.Cast<Microsoft.SharePoint.SPFile>().Single(f => f.Name.EndsWith(".xsn", StringComparison.Ordinal));
                using (var manifest = new StreamReader(cabinet.Unpack(new MemoryStream(form.OpenBinary()), "manifest.xsf")))
                {
                    return new[] { task.Id.ToString(), task.Name, web.Fields.GetFieldByInternalName("ReviewerNote").Id.ToString("B"), once.ToString(), form.Name, manifest.ReadToEnd() };
                }
            }
        }

        [Fact]
        public void AWorkflowOfTheSameTitleInAnotherFolderIsAnExistingOneAndARenamedOneAvoidsEveryTitleAndFolder()
        {
            using (Site site = new Site())
            {
                string package = Path.Combine(Path.GetTempPath(), "titles-" + site.Port + ".zip");
                site.Example("export", package);
                site.Lists("sales/", "Orders");
                string sales = site.Url + "sales/";
                site.Example("import", sales, package);
                site.Host.Run(RetitledOnSales);
                site.Add("Workflows/Sales Mail", "Sales Mail", "List");
                site.Example("export", package);

                string shown = site.Example("import", sales, package);
                Assert.Contains("Not imported: Sales Mail: WorkflowAlreadyExistsException", shown);
                Assert.Contains("Not imported: Notify Sales: WorkflowAlreadyExistsException", shown);
                shown = site.Example("import", sales, package, "Rename");
                Assert.Contains("Imported: Sales Mail as Sales Mail1", shown);
                Assert.Contains("Imported: Notify Sales as Notify Sales1", shown);
            }
        }

        /// <summary>Renames the Sales site's Notify Sales workflow Sales Mail, as SharePoint Designer does: its folder keeps its name.</summary>
        private static bool RetitledOnSales()
        {
            using (var site = new Microsoft.SharePoint.SPSite("http://localhost/sales"))
            using (Microsoft.SharePoint.SPWeb web = site.OpenWeb())
            {
                Microsoft.SharePoint.SPFile config = web.GetFile("Workflows/Notify Sales/Notify Sales.xoml.wfconfig.xml");
                config.SaveBinary(System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(config.OpenBinary()).Replace("Name=\"Notify Sales\"", "Name=\"Sales Mail\"")));
                return true;
            }
        }

        /// <summary>A SharePoint Designer lookup action on a field of a list of the site.</summary>
        private static string Lookup(string listId, string field)
        {
            return "<ns0:LookupActivity ListId=\"{}" + listId.ToUpperInvariant() + "\" FieldName=\"" + field + "\" LookupFunction=\"LookupString\" __Context=\"{ActivityBind ROOT,Path=__context}\" />";
        }

        /// <summary>Gives the Customers lists a field titled Sales Region: Region on the site, Area on the Sales site.</summary>
        private static bool Regions()
        {
            foreach (string url in new[] { "http://localhost/", "http://localhost/sales" })
            {
                using (var site = new Microsoft.SharePoint.SPSite(url))
                using (Microsoft.SharePoint.SPWeb web = site.OpenWeb())
                {
                    web.Lists["Customers"].Fields.AddFieldAsXml("<Field Name=\"" + (web.IsRootWeb ? "Region" : "Area") + "\" DisplayName=\"Sales Region\" Type=\"Text\" />");
                }
            }

            return true;
        }

        /// <summary>The ids of the Sales site's Customers, Orders and Tasks lists.</summary>
        private static string[] SalesLists()
        {
            using (var site = new Microsoft.SharePoint.SPSite("http://localhost/sales"))
            using (Microsoft.SharePoint.SPWeb web = site.OpenWeb())
            {
                return new[] { "Customers", "Orders", "Tasks" }.Select(title => web.Lists[title].ID.ToString("B")).ToArray();
            }
        }

        /// <summary>A workflow's markup and configuration in the web's Workflows library, and whether its initiation form is there.</summary>
        private static string[] WorkflowFiles(string url, string name)
        {
            using (var site = new Microsoft.SharePoint.SPSite(url))
            using (Microsoft.SharePoint.SPWeb web = site.OpenWeb())
            {
                string folder = "Workflows/" + name + "/";
                Func<string, string> text = file => web.GetFile(folder + file).Exists ? System.Text.Encoding.UTF8.GetString(web.GetFile(folder + file).OpenBinary()) : null;
                return new[] { text(name + ".xoml"), text(name + ".xoml.wfconfig.xml"), web.GetFile(folder + "InitiationForm.aspx").Exists.ToString() };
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

        private static bool SalesCustomersHaveTheirOwnPermissions()
        {
            using (var site = new Microsoft.SharePoint.SPSite("http://localhost/sales"))
            using (Microsoft.SharePoint.SPWeb web = site.OpenWeb())
            {
                return web.Lists["Customers"].HasUniqueRoleAssignments;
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
                Assert.Contains("Permission: Alice Smith: Contribute", shown);
                Assert.Contains("Permission: Buyers: Read", shown);
                Assert.DoesNotContain("System Account", shown);

                Assert.Contains("List 'Invoices' does not exist", site.Example("permissions", site.Url, "Invoices", site.Url + "sales/"));

                // A list that inherits its permissions leaves the target's as they are.
                site.Lists(string.Empty, "Customers");
                site.Lists("sales/", "Customers");
                site.Example("permissions", site.Url, "Customers", site.Url + "sales/");
                Assert.False(site.Host.Run(SalesCustomersHaveTheirOwnPermissions));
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
            private readonly string tasks;
            private readonly string history;

            public Site()
            {
                Host = TestHost.Start();
                Orders = Id(Host.Execute("list", "add", "Orders"));
                tasks = Id(Host.Execute("list", "add", "Tasks", "Tasks"));
                history = Id(Host.Execute("list", "add", "Workflow History", "Workflow History"));
                Host.Execute("list", "add", "Workflows", "No Code Workflows");
                Host.Execute("web", "add", "sales", "STS#0", "Sales");
                Add("Workflows/Notify Sales", "Notify Sales", "List");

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

            /// <summary>
            /// Puts an example workflow into the folder under another name and category, with more actions, as
            /// SharePoint Designer saves one: its configuration points at the site's Orders, Tasks and Workflow History,
            /// its task process at the content type given.
            /// </summary>
            public void Add(string folder, string name, string category, string actions = "", string sample = "Notify Sales", string contentType = null)
            {
                const string None = "=\"{00000000-0000-0000-0000-000000000000}\"";
                const string NoContentType = "0x0108000000000000000000000000000000000000";
                foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sample)))
                {
                    string copy = Path.Combine(Path.GetTempPath(), Path.GetFileName(file).Replace(sample, name));
                    if (file.EndsWith(".xsn", StringComparison.Ordinal))
                    {
                        File.Copy(file, copy, true);
                    }
                    else
                    {
                        File.WriteAllText(copy, File.ReadAllText(file).Replace(sample, name).Replace("Category=\"List\"", "Category=\"" + category + "\"")
                            .Replace("TaskListID" + None, "TaskListID=\"" + tasks + "\"").Replace("HistoryListID" + None, "HistoryListID=\"" + history + "\"").Replace(" ListID" + None, " ListID=\"" + Orders + "\"")
                            .Replace(NoContentType, contentType ?? NoContentType).Replace("</SequenceActivity>", actions + "</SequenceActivity>"));
                    }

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

            public static string Id(string added)
            {
                return "{" + Regex.Match(added, "\\(([0-9a-f-]{36})\\)").Groups[1].Value + "}";
            }
        }
    }
}
