using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// Part 012: site and list columns and content types copied to another site collection, as the migration wizard
    /// copies them (the example's columns and contenttypes verbs).
    /// </summary>
    public partial class WorkflowMigrationTests
    {
        [Fact]
        public void ColumnsAreCopiedToAnotherSiteWithTheirLookupsAndFormulasPointingAtTheTargetsListsAndColumns()
        {
            using (Site site = new Site())
            {
                site.Host.Run(SalesColumns);
                string target = site.Url + "sites/target/";

                string shown = site.Example("columns", site.Url, "Line Total,UnitPrice,Quantity,Customer,Orders/Tax,Orders/Amount,Nope", target);
                Assert.Contains("Not copied: Nope: ArgumentException: Column 'Nope' does not exist.", shown);
                Assert.Contains("Copied: Customer (Customer)", shown);
                Assert.True(shown.IndexOf("Copied: Unit Price (UnitPrice)", StringComparison.Ordinal) < shown.IndexOf("Copied: Line Total (LineTotal)", StringComparison.Ordinal));
                Assert.True(shown.IndexOf("Copied: Quantity (Quantity)", StringComparison.Ordinal) < shown.IndexOf("Copied: Line Total (LineTotal)", StringComparison.Ordinal));
                Assert.True(shown.IndexOf("Copied: Orders/Amount (Amount)", StringComparison.Ordinal) < shown.IndexOf("Copied: Orders/Tax (Tax)", StringComparison.Ordinal));

                string[] copied = site.Host.Run(TargetColumns);
                Assert.Equal("=[Unit Price]*[Quantity]", copied[0]);
                Assert.Equal(copied[1], copied[2], true);
                Assert.Equal("Area", copied[3]);
                Assert.Equal("=[Amount]*0.2", copied[4]);

                Assert.Contains("Not copied: Customer: NoLookupListException: The lookup list 'Customers' of the column 'Customer' was not found on the target site.", site.Example("columns", site.Url, "Customer", site.Url + "sales/"));
            }
        }

        [Fact]
        public void ContentTypesAreCopiedWithTheirParentsColumnsResourceFilesDocumentSetSettingsAndListForms()
        {
            using (Site site = new Site())
            {
                site.Host.Run(SalesColumns);
                site.Host.Run(SalesContentTypes);
                string resource = Path.Combine(Path.GetTempPath(), "Order-" + site.Port + ".txt");
                File.WriteAllText(resource, "order template");
                site.Host.Execute("file", "add", "_cts/Sales Order/Order.txt", resource);
                site.Host.Execute("file", "add", "Lists/Orders/Sales Order/template.xsn", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Review Order", "Review Order Task.xsn"));

                string shown = site.Example("contenttypes", site.Url, "Large Order,Order Set,Orders/Sales Order,Nothing", site.Url + "sites/target/");
                Assert.Contains("Copied: Large Order as Large Order (", shown);
                Assert.Contains("Copied: Order Set as Order Set (0x0120D520", shown);
                Assert.Contains("Copied: Orders/Sales Order as Sales Order (", shown);
                Assert.Contains("Not copied: Nothing: ContentTypeNotFoundException: Could not find content type Nothing", shown);

                string[] copied = site.Host.Run(TargetContentTypes);
                Assert.StartsWith(copied[0] + "00", copied[1]);
                Assert.Equal("Title,UnitPrice,Quantity,LineTotal", copied[2]);
                Assert.Equal(copied[0], copied[3]);
                Assert.Equal(copied[4], copied[5], true);
                Assert.Equal("order template", copied[6]);
                Assert.Equal("True", copied[7]);
                Assert.Equal("True", copied[8]);
            }
        }

        [Fact]
        public void AContentTypeOfTheSameNameWithOtherColumnsOnTheTargetIsKeptAndTheCopyRenamed()
        {
            using (Site site = new Site())
            {
                site.Host.Run(SalesColumns);
                site.Host.Run(SalesContentTypes);
                site.Host.Run(TargetSalesOrder);

                Assert.Contains("Copied: Sales Order as Sales Order (1) (", site.Example("contenttypes", site.Url, "Sales Order", site.Url + "sites/target/"));
                Assert.Equal(new[] { "Sales Order: Title", "Sales Order (1): Title,UnitPrice,Quantity,LineTotal" }, site.Host.Run(TargetSalesOrders));
            }
        }

        /// <summary>
        /// The site's sales columns (Unit Price, Quantity, Line Total calculated from them by their internal names, a
        /// Customer lookup showing the Customers list's Region), the Orders list's Amount and Tax calculated from it, and
        /// a site collection /sites/target whose Customers list names its Region column Area.
        /// </summary>
        private static bool SalesColumns()
        {
            using (var site = new Microsoft.SharePoint.SPSite("http://localhost/"))
            {
                Microsoft.SharePoint.SPWeb web = site.RootWeb;
                Guid customers = web.Lists.Add("Customers", string.Empty, web.ListTemplates["Custom List"]);
                web.Lists[customers].Fields.AddFieldAsXml("<Field Name=\"Region\" DisplayName=\"Region\" Type=\"Text\" />");
                web.Fields.AddFieldAsXml("<Field Name=\"UnitPrice\" DisplayName=\"Unit Price\" Type=\"Currency\" Group=\"Sales\" />");
                web.Fields.AddFieldAsXml("<Field Name=\"Quantity\" DisplayName=\"Quantity\" Type=\"Number\" Group=\"Sales\" />");
                web.Fields.AddFieldAsXml("<Field Name=\"LineTotal\" DisplayName=\"Line Total\" Type=\"Calculated\" ResultType=\"Currency\" Group=\"Sales\"><Formula>=UnitPrice*Quantity</Formula><FieldRefs><FieldRef Name=\"UnitPrice\" /><FieldRef Name=\"Quantity\" /></FieldRefs></Field>");
                web.Fields.AddFieldAsXml("<Field Name=\"Customer\" DisplayName=\"Customer\" Type=\"Lookup\" List=\"" + customers.ToString("B") + "\" ShowField=\"Region\" Group=\"Sales\" />");
                web.Lists["Orders"].Fields.AddFieldAsXml("<Field Name=\"Amount\" DisplayName=\"Amount\" Type=\"Number\" />");
                web.Lists["Orders"].Fields.AddFieldAsXml("<Field Name=\"Tax\" DisplayName=\"Tax\" Type=\"Calculated\" ResultType=\"Number\"><Formula>=Amount*0.2</Formula><FieldRefs><FieldRef Name=\"Amount\" /></FieldRefs></Field>");

                Microsoft.SharePoint.SPWeb target = site.WebApplication.Sites.Add("/sites/target", "Target", string.Empty, 1033, "STS#0", "CONTOSO\\admin", "admin", string.Empty).RootWeb;
                target.Lists[target.Lists.Add("Customers", string.Empty, target.ListTemplates["Custom List"])].Fields.AddFieldAsXml("<Field Name=\"Area\" DisplayName=\"Region\" Type=\"Text\" />");
                target.Lists.Add("Orders", string.Empty, target.ListTemplates["Custom List"]);
                return true;
            }
        }

        /// <summary>
        /// The target's Line Total formula, its Customer lookup's list and shown field with the id of its Customers list,
        /// and its Orders list's Tax formula.
        /// </summary>
        private static string[] TargetColumns()
        {
            using (var site = new Microsoft.SharePoint.SPSite("http://localhost/sites/target"))
            {
                Microsoft.SharePoint.SPWeb web = site.RootWeb;
                Func<Microsoft.SharePoint.SPField, System.Xml.Linq.XElement> schema = field => System.Xml.Linq.XElement.Parse(field.SchemaXml);
                System.Xml.Linq.XElement customer = schema(web.Fields.GetFieldByInternalName("Customer"));
                return new[]
                {
                    (string)schema(web.Fields.GetFieldByInternalName("LineTotal")).Element("Formula"),
                    (string)customer.Attribute("List"),
                    web.Lists["Customers"].ID.ToString("B"),
                    (string)customer.Attribute("ShowField"),
                    (string)schema(web.Lists["Orders"].Fields.GetFieldByInternalName("Tax")).Element("Formula"),
                };
            }
        }

        /// <summary>
        /// SharePoint Server's Document Set content type on the site and the target (as its feature makes it); the site's
        /// Sales Order (Item with the sales columns), Large Order under it, Order Set (a document set allowing Sales Order
        /// and sharing Unit Price), and Sales Order on the Orders list.
        /// </summary>
        private static bool SalesContentTypes()
        {
            foreach (string url in new[] { "http://localhost/", "http://localhost/sites/target" })
            {
                using (var site = new Microsoft.SharePoint.SPSite(url))
                {
                    site.RootWeb.ContentTypes.Add(new Microsoft.SharePoint.SPContentType(new Microsoft.SharePoint.SPContentTypeId("0x0120D520"), site.RootWeb.ContentTypes, "Document Set"));
                }
            }

            using (var site = new Microsoft.SharePoint.SPSite("http://localhost/"))
            {
                Microsoft.SharePoint.SPWeb web = site.RootWeb;
                Microsoft.SharePoint.SPContentType order = web.ContentTypes.Add(new Microsoft.SharePoint.SPContentType(web.AvailableContentTypes["Item"], web.ContentTypes, "Sales Order"));
                foreach (string name in new[] { "UnitPrice", "Quantity", "LineTotal" })
                {
                    order.FieldLinks.Add(new Microsoft.SharePoint.SPFieldLink(web.Fields.GetFieldByInternalName(name)));
                }

                order.Update();
                web.ContentTypes.Add(new Microsoft.SharePoint.SPContentType(order, web.ContentTypes, "Large Order"));
                Microsoft.SharePoint.SPContentType set = web.ContentTypes.Add(new Microsoft.SharePoint.SPContentType(web.AvailableContentTypes["Document Set"], web.ContentTypes, "Order Set"));
                set.FieldLinks.Add(new Microsoft.SharePoint.SPFieldLink(web.Fields.GetFieldByInternalName("UnitPrice")));
                foreach (string settings in new[]
                {
                    "<act:AllowedContentTypes xmlns:act=\"http://schemas.microsoft.com/office/documentsets/allowedcontenttypes\"><AllowedContentType id=\"" + order.Id + "\" /></act:AllowedContentTypes>",
                    "<sf:SharedFields xmlns:sf=\"http://schemas.microsoft.com/office/documentsets/sharedfields\"><SharedField id=\"" + web.Fields.GetFieldByInternalName("UnitPrice").Id + "\" /></sf:SharedFields>",
                })
                {
                    var document = new System.Xml.XmlDocument();
                    document.LoadXml(settings);
                    set.XmlDocuments.Add(document);
                }

                set.Update();
                web.Lists["Orders"].ContentTypes.Add(order);
                return true;
            }
        }

        /// <summary>
        /// The target's Sales Order and Large Order ids, Sales Order's fields, Order Set's allowed content type and shared
        /// field with Unit Price's id, Sales Order's resource file, whether the Orders list has Sales Order and its form.
        /// </summary>
        private static string[] TargetContentTypes()
        {
            using (var site = new Microsoft.SharePoint.SPSite("http://localhost/sites/target"))
            {
                Microsoft.SharePoint.SPWeb web = site.RootWeb;
                Microsoft.SharePoint.SPContentType order = web.ContentTypes["Sales Order"];
                System.Xml.Linq.XElement[] settings = web.ContentTypes["Order Set"].XmlDocuments.Cast<string>().Select(System.Xml.Linq.XElement.Parse).ToArray();
                Microsoft.SharePoint.SPList orders = web.Lists["Orders"];
                return new[]
                {
                    order.Id.ToString(),
                    web.ContentTypes["Large Order"].Id.ToString(),
                    string.Join(",", order.Fields.Cast<Microsoft.SharePoint.SPField>().Select(f => f.InternalName)),
                    (string)settings.Single(s => s.Name.LocalName == "AllowedContentTypes").Element("AllowedContentType").Attribute("id"),
                    (string)settings.Single(s => s.Name.LocalName == "SharedFields").Element("SharedField").Attribute("id"),
                    web.Fields.GetFieldByInternalName("UnitPrice").Id.ToString(),
                    System.Text.Encoding.UTF8.GetString(web.GetFile("_cts/Sales Order/Order.txt").OpenBinary()),
                    orders.ContentTypes.Cast<Microsoft.SharePoint.SPContentType>().Any(c => c.Name == "Sales Order").ToString(),
                    web.GetFile(orders.RootFolder.Url + "/Sales Order/template.xsn").Exists.ToString(),
                };
            }
        }

        /// <summary>A Sales Order content type of the target's own, with no sales columns.</summary>
        private static bool TargetSalesOrder()
        {
            using (var site = new Microsoft.SharePoint.SPSite("http://localhost/sites/target"))
            {
                Microsoft.SharePoint.SPWeb web = site.RootWeb;
                web.ContentTypes.Add(new Microsoft.SharePoint.SPContentType(web.AvailableContentTypes["Item"], web.ContentTypes, "Sales Order"));
                return true;
            }
        }

        /// <summary>The target's content types named Sales Order..., with their fields.</summary>
        private static string[] TargetSalesOrders()
        {
            using (var site = new Microsoft.SharePoint.SPSite("http://localhost/sites/target"))
            {
                return site.RootWeb.ContentTypes.Cast<Microsoft.SharePoint.SPContentType>().Where(c => c.Name.StartsWith("Sales Order", StringComparison.Ordinal))
                    .Select(c => c.Name + ": " + string.Join(",", c.Fields.Cast<Microsoft.SharePoint.SPField>().Select(f => f.InternalName))).ToArray();
            }
        }
    }
}
