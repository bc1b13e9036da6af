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
        public void ListsAndALibraryAreCopiedWithTheirItemsFilesAndAttachmentsTheLookupListFirstAndAnExistingOneCancelledOrRenamed()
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
                using (var context = new Microsoft.SharePoint.Client.ClientContext(site.Url))
                {
                    var order = context.Web.Lists.GetByTitle("Orders").GetItemById(1);
                    order.AttachmentFiles.Add(new Microsoft.SharePoint.Client.AttachmentCreationInformation { FileName = "Quote.txt", ContentStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes("Quote")) });
                    context.ExecuteQuery();
                }

                string sales = site.Url + "sales/";
                string shown = site.Example("lists", site.Url, "Orders,Customers,Documents,Invoices", sales);
                Assert.Contains("Not copied: Invoices: ListNotFoundException", shown);
                Assert.Contains("Copied: Documents as Documents", shown);
                Assert.True(shown.IndexOf("Copied: Customers as Customers", StringComparison.Ordinal) >= 0
                    && shown.IndexOf("Copied: Customers", StringComparison.Ordinal) < shown.IndexOf("Copied: Orders as Orders", StringComparison.Ordinal), shown);
                Assert.Equal(new[] { "Order 1:Fabrikam:Quote.txt", "Order 2:Contoso:", "Spec.txt:Specification" }, site.Host.Run(SalesCopies));

                Assert.Contains("Not copied: Customers: MigrationItemAlreadyExistsException", site.Example("lists", site.Url, "Customers", sales));
                Assert.Contains("Copied: Customers as Customers1", site.Example("lists", site.Url, "Customers", sales, "Rename"));
            }
        }

        /// <summary>
        /// The Sales site's orders (title, the title of the Sales customer their lookup id points at, attachments) and its
        /// documents (name, content).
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
                var documents = web.Lists["Documents"].Items.Cast<Microsoft.SharePoint.SPListItem>().Select(i => i.File.Name + ":" + System.Text.Encoding.UTF8.GetString(i.File.OpenBinary()));
                return orders.Concat(documents).OrderBy(s => s).ToArray();
            }
        }
    }
}
