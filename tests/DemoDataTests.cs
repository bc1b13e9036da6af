using System;
using System.IO;
using System.Linq;
using HarePoint.SharePoint.HelpDesk.Deployment.ProductSettings;
using HarePoint.SharePoint.HelpDesk.Extensions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using SPHost;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// Part 004: the Demo_Data feature, activated from SharePoint's "Manage features" page on a HelpDesk site.
    /// </summary>
    public class DemoDataTests
    {
        private const string DemoData = "5e4b0c9d-7a7e-4d3b-9b0e-2f6f8b1c3d21";

        /// <summary>HelpDesk installed on the farm and its site set up as HelpDesk's own setup would.</summary>
        internal static readonly string[][] HelpDeskSite =
        {
            new[] { "stsadm", "-o", "activatefeature", "-name", "HarePointHelpDesk_HarePointHelpDesk" },
            new[] { "user", "CONTOSO\\admin" },
            new[] { "list", "add", "HHDStatus" },
            new[] { "field", "add", "HHDStatus", "StaticId", "Text" },
            new[] { "list", "add", "HHDRequests" },
            new[] { "field", "add", "HHDRequests", "Requester", "User" },
            new[] { "field", "add", "HHDRequests", "SupportRep", "User" },
            new[] { "field", "add", "HHDRequests", "RequestDescription", "Note" },
            new[] { "field", "add", "HHDRequests", "RequestStatus", "Lookup", "HHDStatus" },
            new[] { "list", "add", "HHDRequestComments" },
            new[] { "field", "add", "HHDRequestComments", "Request", "Lookup", "HHDRequests" },
            new[] { "field", "add", "HHDRequestComments", "CommentAuthor", "User" },
            new[] { "field", "add", "HHDRequestComments", "RequestCommentBody", "Note" },
            new[] { "list", "add", "HHDSignature" },
            new[] { "field", "add", "HHDSignature", "SignatureBody", "Note" },
            new[] { "field", "add", "HHDSignature", "SignatureOwner", "User" },
            new[] { "list", "add", "HHDSLASettings", "Document Library" },
            new[] { "group", "add", "Technicians" },
            new[] { "group", "adduser", "Technicians", "CONTOSO\\tech1" },
            new[] { "group", "adduser", "Technicians", "CONTOSO\\tech2" },
            new[] { "group", "add", "HelpDeskUsers" },
            new[] { "group", "adduser", "HelpDeskUsers", "CONTOSO\\user1" },
            new[] { "property", "set", "hhd_technicians", "3" },
            new[] { "property", "set", "hhd_users", "6" }
        };

        [Fact]
        public void DemoDataFillsTheHelpDeskSite()
        {
            Host host = HelpDesk(HelpDeskSite);

            Assert.Contains("Activate: done.", Activate(host, "Activate"));
            Assert.Equal(
                "The printer does not print|user1|Open|False;New laptop for the sales team|user1|Resolved|True;Password reset|user1|Completed|True",
                host.Run(Requests));
            Assert.Equal("Nothing comes out of the printer on the second floor.", host.Run(() => (string)Web().TryGetList("Lists/HHDRequests").Items[0]["RequestDescription"]));
            Assert.Equal("New laptop for the sales team|Hello user1,<br/>The laptop is ordered and will arrive on Monday.<br/>Regards,<br/>tech", host.Run(FirstComment).Replace("tech1", "tech").Replace("tech2", "tech"));
            Assert.Equal("Demo signature|Best regards,<br/>tech1, HelpDesk;Demo signature|Best regards,<br/>tech2, HelpDesk", host.Run(Signatures));
            Assert.Equal("High and Urgent requests|Rules for high and urgent requests.;Medium requests|If Priority of request is equal", host.Run(SlaRules));
            Assert.Equal("HarePoint.SharePoint.HelpDesk.WebPart.MLClientWebPart|http://localhost/Support.aspx", host.Run(SupportPage));
            Assert.Matches("^200 OK[\\s\\S]*<title>\\s*Support\\s*</title>[\\s\\S]*<div id=\"ctl00_PlaceHolderMain_g_", host.Execute("get", "/Support.aspx"));

            Assert.Contains("Deactivate: done.", Activate(host, "Deactivate"));
            Assert.Contains("Error: Demo data cannot be deployed: the Requests list already has requests.", Activate(host, "Activate"));
        }

        [Fact]
        public void WithoutTechniciansOrUsersTheActivationFails()
        {
            Host host = HelpDesk(HelpDeskSite.Where(line => line[0] != "property" || line[2] != "hhd_technicians").ToArray());
            Assert.Contains("Error: Demo data cannot be deployed: HelpDesk has no technicians.", Activate(host, "Activate"));
            Assert.Equal(0, host.Run(RequestCount));

            host = HelpDesk(HelpDeskSite.Where(line => line[0] != "property").ToArray());
            Assert.Contains("Error: Demo data cannot be deployed: HelpDesk has no technicians and no users.", Activate(host, "Activate"));
        }

        [Fact]
        public void ListsAreDeployedAfterTheListsTheyLookUpAndACycleIsRefused()
        {
            Host host = HelpDesk(HelpDeskSite);
            Activate(host, "Activate");
            Assert.Equal(new[] { "New laptop for the sales team", "Password reset" }, host.Run(CommentRequests));

            string cycle = "<List Url=\"Lists/HHDStatus\"><MetaData><Fields><Field ID=\"{2a7d3c51-0c8e-4a4f-9a35-4d1e5b6c7a99}\" Name=\"Escalated\" Type=\"Lookup\" List=\"Lists/HHDRequests\" /></Fields></MetaData></List>";
            host = HelpDesk(HelpDeskSite, root => File.WriteAllText(Path.Combine(root, "HarePoint", "HelpDesk", "Deployment", "DemoPack", "Lists", "en-US", "HHDStatus.xml"), cycle));
            Assert.Contains("Error: Reference buzz. Remained lists: ", Activate(host, "Activate"));
        }

        internal static Host HelpDesk(string[][] script, Action<string> prepare = null)
        {
            Host host = TestHost.Start(prepare);
            foreach (string[] line in script)
            {
                host.Execute(line);
            }

            return host;
        }

        private static string Activate(Host host, string action)
        {
            return host.Execute("post", "/_layouts/ManageFeatures.aspx", "FeatureId=" + DemoData, "Action=" + action);
        }

        private static SPWeb Web()
        {
            return new SPSite("http://localhost/").RootWeb;
        }

        private static int RequestCount()
        {
            return Web().TryGetList("Lists/HHDRequests").ItemCount;
        }

        private static string Requests()
        {
            return string.Join(";", Web().TryGetList("Lists/HHDRequests").Items.Select(i => string.Join("|",
                i.Title,
                new SPFieldLookupValue((string)i["Requester"]).LookupValue,
                Web().TryGetList("Lists/HHDStatus").GetItemById(new SPFieldLookupValue((string)i["RequestStatus"]).LookupId).Title,
                (DateTime)i["Created"] < DateTime.Now.AddDays(-1))));
        }

        private static string FirstComment()
        {
            SPListItem comment = Web().TryGetList("Lists/HHDRequestComments").Items.First();
            return comment.Title + "|" + comment["RequestCommentBody"];
        }

        private static string[] CommentRequests()
        {
            SPList requests = Web().TryGetList("Lists/HHDRequests");
            return Web().TryGetList("Lists/HHDRequestComments").Items.Select(c => requests.GetItemById(new SPFieldLookupValue((string)c["Request"]).LookupId).Title).ToArray();
        }

        private static string Signatures()
        {
            return string.Join(";", Web().TryGetList("Lists/HHDSignature").Items.Select(i => i.Title + "|" + i["SignatureBody"]));
        }

        private static string SlaRules()
        {
            return string.Join(";", Web().TryGetList("HHDSLASettings").Items.Select(i => i.Title + "|" + string.Join(" ", ((string)i["SLARuleDescription"]).Split(' ').Take(6))));
        }

        private static string SupportPage()
        {
            SPWeb web = Web();
            MLHelpDeskConfig config = MLHelpDeskConfig.GetConfig(web.Site.ID, web.ID);
            return string.Join(",", web.GetFile("Support.aspx").GetLimitedWebPartManager(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared).WebParts.Select(w => w.Split(',')[0])) + "|" + config.properties["userrequestview"];
        }
    }
}
