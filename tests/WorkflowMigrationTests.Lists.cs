using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>Part 012, list migration: lists and libraries copied to another site as the wizard copies them.</summary>
    public partial class WorkflowMigrationTests
    {
        [Fact]
        public void ListsAndALibraryAreCopiedWithTheirItemsFileVersionsAttachmentsPermissionsAndViewsTheLookupListFirstAndAnExistingOneCancelledOrRenamed()
        {
            using (Site site = new Site())
            {
                site.Host.Execute("list", "add", "Customers");
                site.Host.Execute("item", "add", "Customers", "Title=Northwind");
                site.Host.Execute("item", "add", "Customers", "Title=Contoso");
                site.Host.Execute("item", "add", "Customers", "Title=Fabrikam");
                site.Host.Execute("item", "delete", "Customers", "1");
                site.Host.Execute("field", "add", "Orders", "Customer", "Lookup", "Customers");
                site.Host.Execute("item", "add", "Orders", "Title=Order 1", "Customer=3;#Fabrikam");
                site.Host.Execute("item", "add", "Orders", "Title=Order 2", "Customer=2;#Contoso");
                site.Host.Execute("list", "add", "Documents", "Document Library");
                string spec = Path.Combine(Path.GetTempPath(), "Spec-" + site.Port + ".txt");
                File.WriteAllText(spec, "Specification");
                site.Host.Execute("file", "add", "Documents/Spec.txt", spec);
                site.Host.Execute("file", "add", "Documents/Old/Spec 1.txt", spec);
                site.Host.Run(SpecVersionAndBigOrdersView);
                using (var context = new Microsoft.SharePoint.Client.ClientContext(site.Url))
                {
                    var orders = context.Web.Lists.GetByTitle("Orders");
                    orders.GetItemById(1).AttachmentFiles.Add(new Microsoft.SharePoint.Client.AttachmentCreationInformation { FileName = "Quote.txt", ContentStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes("Quote")) });
                    orders.BreakRoleInheritance(false, true);
                    Grant(context, orders, context.Web.EnsureUser("CONTOSO\\alice"), Microsoft.SharePoint.Client.RoleType.Contributor);
                    context.ExecuteQuery();
                }

                string sales = site.Url + "sales/";
                string shown = site.Example("lists", site.Url, "Orders,Customers,Documents,Invoices", sales);
                Assert.Contains("Not copied: Invoices: ListNotFoundException", shown);
                Assert.Contains("Copied: Documents as Documents", shown);
                Assert.True(shown.IndexOf("Copied: Customers as Customers", StringComparison.Ordinal) >= 0
                    && shown.IndexOf("Copied: Customers", StringComparison.Ordinal) < shown.IndexOf("Copied: Orders as Orders", StringComparison.Ordinal), shown);
                Assert.Equal(new[] { "Content types: Item", "Order 1:Fabrikam:Quote.txt", "Order 2:Contoso:", "Permission: Alice Smith: Contribute", "Spec 1.txt:Specification", "Spec.txt:Specification,Spec 2", "View: Big Orders: Title,ID: 30: " + BigOrders }, site.Host.Run(SalesCopies));

                Assert.Contains("Not copied: Customers: MigrationItemAlreadyExistsException", site.Example("lists", site.Url, "Customers", sales));
                Assert.Contains("Copied: Customers as Customers1", site.Example("lists", site.Url, "Customers", sales, "Rename"));

                // Merged into the copy, which has the folder Partners already: that one item fails, and each of the
                // others is created once.
                AddFolder(site.Url, "Partners");
                AddFolder(sales, "Partners");
                site.Host.Execute("item", "add", "Customers", "Title=Adatum");
                Assert.Contains("could not be copied:\n/Lists/Customers/Partners", site.Example("lists", site.Url, "Customers", sales, "Merge"));
                using (var context = new Microsoft.SharePoint.Client.ClientContext(sales))
                {
                    var items = context.Web.Lists.GetByTitle("Customers").GetItems(Microsoft.SharePoint.Client.CamlQuery.CreateAllItemsQuery());
                    context.Load(items);
                    context.ExecuteQuery();
                    Assert.Equal("Adatum,Contoso,Contoso,Fabrikam,Fabrikam", string.Join(",", items.ToArray().Where(i => i.FileSystemObjectType != Microsoft.SharePoint.Client.FileSystemObjectType.Folder).Select(i => i["Title"]).OrderBy(t => t)));
                }
            }
        }

        /// <summary>Adds a folder to the Customers list of the web at the URL, as its New Folder command does.</summary>
        private static void AddFolder(string url, string name)
        {
            using (var context = new Microsoft.SharePoint.Client.ClientContext(url))
            {
                context.Web.Lists.GetByTitle("Customers").AddItem(new Microsoft.SharePoint.Client.ListItemCreationInformation { UnderlyingObjectType = Microsoft.SharePoint.Client.FileSystemObjectType.Folder, LeafName = name }).Update();
                context.ExecuteQuery();
            }
        }

        private const string BigOrders = "<Where><Gt><FieldRef Name=\"ID\"/><Value Type=\"Counter\">1</Value></Gt></Where>";

        /// <summary>Documents keeping versions, Spec.txt saved again ("Spec 2"); Orders with a view Big Orders besides its default one.</summary>
        private static bool SpecVersionAndBigOrdersView()
        {
            using (var site = new Microsoft.SharePoint.SPSite("http://localhost/"))
            using (Microsoft.SharePoint.SPWeb web = site.OpenWeb())
            {
                Microsoft.SharePoint.SPList documents = web.Lists["Documents"];
                documents.EnableVersioning = true;
                documents.Update();
                web.GetFile("Documents/Spec.txt").SaveBinary(System.Text.Encoding.UTF8.GetBytes("Spec 2"));
                web.Lists["Orders"].Views.Add("Big Orders", new System.Collections.Specialized.StringCollection { "Title", "ID" }, BigOrders, 30, true);
            }

            return true;
        }

        /// <summary>
        /// The Sales site's orders (title, the title of the Sales customer their lookup id points at, attachments), the
        /// role assignments and views besides the default one of its Orders list, its documents (name, the contents of
        /// their versions and the current one) and the content types of its Customers list.
        /// </summary>
        private static string[] SalesCopies()
        {
            using (var site = new Microsoft.SharePoint.SPSite("http://localhost/sales"))
            using (Microsoft.SharePoint.SPWeb web = site.OpenWeb())
            {
                Microsoft.SharePoint.SPList customers = web.Lists["Customers"];
                var orders = web.Lists["Orders"].Items.Cast<Microsoft.SharePoint.SPListItem>().Select(i =>
                {
                    string lookup = Convert.ToString(i["Customer"]);
                    int id = int.Parse(lookup.Substring(0, lookup.IndexOf(";#", StringComparison.Ordinal)));
                    return i.Title + ":" + customers.GetItemById(id).Title + ":" + string.Join(",", i.Attachments.Cast<string>());
                });
                var documents = web.Lists["Documents"].Items.Cast<Microsoft.SharePoint.SPListItem>().Where(i => Convert.ToString(i["FSObjType"]) != "1").Select(i => i.File.Name + ":"
                    + string.Join(",", Enumerable.Range(0, i.File.Versions.Count).Select(v => i.File.Versions[v].OpenBinary()).Concat(new[] { i.File.OpenBinary() }).Select(System.Text.Encoding.UTF8.GetString)));
                Microsoft.SharePoint.SPList copied = web.Lists["Orders"];
                var permissions = copied.RoleAssignments.Cast<Microsoft.SharePoint.SPRoleAssignment>()
                    .Select(a => "Permission: " + a.Member.Name + ": " + string.Join(",", a.RoleDefinitionBindings.Cast<Microsoft.SharePoint.SPRoleDefinition>().Select(d => d.Name)));
                var views = copied.Views.Where(v => !v.DefaultView).Select(v => "View: " + v.Title + ": " + string.Join(",", v.ViewFields.ToStringCollection().Cast<string>()) + ": " + v.RowLimit + ": " + v.Query);
                var contentTypes = new[] { "Content types: " + string.Join(",", customers.ContentTypes.Cast<Microsoft.SharePoint.SPContentType>().Select(c => c.Name)) };
                return orders.Concat(documents).Concat(permissions).Concat(views).Concat(contentTypes).OrderBy(s => s).ToArray();
            }
        }
    }
}
