using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using SPHost;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// Part 007, the Discussion Board, through the host as a browser and an administrator would.
    /// </summary>
    public class DiscussionBoardTests
    {
        private const string Main = "ctl00$PlaceHolderMain$";
        private static readonly string[] Activate = { "stsadm", "-o", "activatefeature", "-name", "HarePoint.DiscussionBoard_Feature1", "-url", "http://localhost/" };

        [Fact]
        public void WebPartsStartTheClientWithTheirSettingsOnceTheFeatureIsActive()
        {
            Host host = TestHost.Start();
            host.Execute("user", "CONTOSO\\admin");
            string tree = AddWebPart(host, "HP_DB_Tree");
            string flat = AddWebPart(host, "HP_DB_Flat");
            string manage = AddWebPart(host, "HP_DB_Manage");
            Assert.Equal(3, Regex.Matches(host.Execute("get", "/default.aspx"), "Product is not activated on this web").Count);

            host.Execute(Activate);
            string page = host.Execute("get", "/default.aspx");
            Assert.Contains("start(\"ctl00_PlaceHolderMain_" + tree + "_HPDB_Main\", \"Tree\", {}, {\"showRoot\":false,", page);
            Assert.Contains("start(\"ctl00_PlaceHolderMain_" + flat + "_HPDB_Main\", \"Flat\", {}, {\"maxDeep\":10000,\"InitChildsOnDemand\":true,", page);
            Assert.Contains("start(\"ctl00_PlaceHolderMain_" + manage + "_HPDB_Main\", \"Block\", {}, {\"ChooseEntryPoint\":false,", page);
        }

        [Fact]
        public void ToolPaneChangesTheSettingsTheWebPartRenders()
        {
            Host host = Activated();
            string tree = AddWebPart(host, "HP_DB_Tree");
            string edit = "/default.aspx?MSOTlPn_SelectedWpId=" + tree;
            string editor = Main + tree + "_editor$";
            string form = host.Execute("get", edit);
            Assert.Contains(">Tree View Settings<", form);
            Assert.Contains("\"maxDeep\":0,\"InitChildsOnDemand\":false}, true, false)", form);

            host.Execute("post", edit, editor + "maxDeepControl=5", editor + "countDiscStart=10", editor + "countReplyStart=3", editor + "countDiscLoad=20", editor + "countReplyLoad=6", editor + "whiteDomainList=contoso.com,,example.org ", Main + "MSOTlPn_OK=OK");
            string page = host.Execute("get", "/default.aspx");
            Assert.Contains("\"TimeAutoUpdate\":1000,\"CountStartDisc\":10,\"CountStartReply\":3,\"CountLoadDisc\":20,\"CountLoadReply\":6,\"WhiteDomainList\":[\"contoso.com\",\"example.org\"],", page);
            Assert.Contains("\"maxDeep\":5,\"InitChildsOnDemand\":false}, false, false)", page);

            host.Execute("get", edit);
            string refused = host.Execute("post", edit, editor + "maxDeepControl=five", Main + "MSOTlPn_OK=OK");
            Assert.StartsWith("500", refused);
            Assert.Contains("Input string was not in a correct format.", refused);
            Assert.Contains("\"maxDeep\":5,", host.Execute("get", "/default.aspx"));

            string manage = AddWebPart(host, "HP_DB_Manage");
            host.Execute("get", "/default.aspx?MSOTlPn_SelectedWpId=" + manage);
            host.Execute("post", "/default.aspx?MSOTlPn_SelectedWpId=" + manage, Main + manage + "_editor$countDBOnPage=4", Main + manage + "_editor$countDiscStart=2", Main + manage + "_editor$countReplyStart=2", Main + manage + "_editor$countDiscLoad=2", Main + manage + "_editor$countReplyLoad=2", Main + "MSOTlPn_OK=OK");
            Assert.Contains("\"ChooseEntryPoint\":false,\"OrderDBAsc\":false,\"CountStartDB\":4,\"CountLoadDB\":4,", host.Execute("get", "/default.aspx"));
        }

        [Fact]
        public void BoardViewStartsTheClientOnTheChosenList()
        {
            Host host = Activated();
            string list = host.Execute("list", "add", "Team", "Discussion Board").Split('(', ')')[1];

            string tree = host.Execute("get", "/_layouts/MeldaTo/Pages/View.aspx?viewname=Tree&listid=" + list + "&rootitemid=3&showroot=true");
            Assert.Contains("src='http://localhost/_layouts/MeldaTo/Images/bigLoader.gif'", tree);
            Assert.Contains("HarePointDiscussionBoard.start(\"ctl00_PlaceHolderMain_HPDB_Main\", \"Tree\", {\"listIdentificator\":\"" + list + "\", \"rootItemId\":\"3\"}, {\"showRoot\":true,", tree);

            string choose = host.Execute("get", "/_layouts/MeldaTo/Pages/Choose.aspx");
            Assert.Contains("\"List\", {}, {\"ChooseEntryPoint\":true,", choose);
        }

        [Fact]
        public void BoardViewExplainsWhatIsMissing()
        {
            Host host = TestHost.Start();
            host.Execute("user", "CONTOSO\\admin");
            string view = "/_layouts/MeldaTo/Pages/View.aspx?viewname=Flat&listid=" + Guid.NewGuid();
            Assert.Contains("HarePoint Discussion Board is not activated on this web.", host.Execute("get", view));

            host.Execute(Activate);
            string missing = host.Execute("get", view);
            Assert.Contains("The discussion board does not exist.", missing);
            Assert.DoesNotContain("HarePointDiscussionBoard.start", missing);

            string wrong = host.Execute("get", "/_layouts/MeldaTo/Pages/View.aspx?viewname=Spiral");
            Assert.StartsWith("500", wrong);
            Assert.Contains("Wrong query string parameters.", wrong);
        }

        [Fact]
        public void UploadedFilesLandInTheAttachmentsLibrary()
        {
            Host host = Activated();
            string notes = TempFile("notes.txt", "hello board");
            string upload = "/_layouts/MeldaTo/Upload.aspx";

            Assert.Contains(">MeldaToAttachStore</option>", host.Execute("get", upload));
            string saved = host.Execute("post", upload, Main + "InputFile=@" + notes, Main + "btnOK=OK");
            Assert.StartsWith("302 Found", saved);
            Assert.Contains("Location: http://localhost/MeldaToAttachStore/Forms/EditForm.aspx?Mode=Upload&CheckInComment=&ID=1&RootFolder=%2FMeldaToAttachStore", saved);

            string library = host.Run(AttachmentsLibraryId);
            Assert.EndsWith("[\"1\",\"1\"]", host.Execute("post", upload + "?List=" + library + "&IsAjax=1", "first=@" + TempFile("a.txt", "A"), "second=@" + notes).TrimEnd());
            Assert.Equal("a.txt=A;notes.txt=hello board", host.Run(AttachmentFiles));
        }

        [Fact]
        public void UploadRefusesWhatItCannotStore()
        {
            Host host = Activated();
            string upload = "/_layouts/MeldaTo/Upload.aspx";
            host.Execute("get", upload);
            Assert.StartsWith("200", host.Execute("post", upload, Main + "InputFile=@" + TempFile("a#b.txt", "x"), Main + "btnOK=OK"));
            Assert.Equal(string.Empty, host.Run(AttachmentFiles));

            Assert.Contains("The list is not a document library.", host.Execute("get", upload + "?List=" + host.Execute("list", "add", "Team", "Discussion Board").Split('(', ')')[1]));
            Assert.Contains("Uploading multiple files is not supported on this page.", host.Execute("get", upload + "?MultipleUpload=1"));
        }

        [Fact]
        public void LicensingPageReportsMistypedKeysAndStoresNone()
        {
            Host host = Activated();
            string page = "/_layouts/MeldaTo/Licensing.aspx";
            host.Execute("get", page);

            string saved = host.Execute("post", page, Main + "txtLicenseKeys=ABCD-1234, XYZ;Q1", Main + "cmdSave=Save");
            Assert.Contains("key ABCD-1234 is invalid, key Q1 is invalid, key XYZ is invalid.", saved);
            Assert.Null(host.Run(StoredLicence));
        }

        [Fact]
        public void DeactivationRemovesTheAttachmentsFolderAndLibrary()
        {
            Host host = Activated();
            host.Run(StoreAttachments);
            Assert.Equal("MeldaTo|MeldaToAttachStore", host.Run(AttachmentStores));

            Assert.Contains("Operation completed successfully.", host.Execute("stsadm", "-o", "deactivatefeature", "-name", "HarePoint.DiscussionBoard_Feature1", "-url", "http://localhost/"));
            Assert.Equal("|", host.Run(AttachmentStores));
        }

        [Fact]
        public void ServicesAnswerFromTheWebTheyAreCalledOn()
        {
            Host host = Activated();
            string services = "/_vti_bin/MeldaTo/";
            Assert.EndsWith("{\"uploadUrl\":\"http:\\/\\/localhost\\/_layouts\\/MeldaTo\\/Upload.aspx?List=" + host.Run(AttachmentsLibraryId) + "&IsAjax=1\",\"webUrl\":\"http:\\/\\/localhost\"}", host.Execute("get", services + "DiscussionBoard.svc/GetDestinationUrl").TrimEnd());

            host.Execute("group", "add", "Members");
            string bob = host.Execute("group", "adduser", "Members", "CONTOSO\\bob").Split('(', ')')[1];
            string users = host.Execute("get", services + "DiscussionBoardClient.svc/GetUserItems?ids=[1," + bob + "]");
            Assert.Contains("\"id\":1,\"login\":\"SHAREPOINT\\\\system\"", users);
            Assert.Contains("{\"__type\":\"User:#HarePoint.DiscussionBoard\",\"email\":\"bob@contoso.local\",\"id\":" + bob + ",\"login\":\"CONTOSO\\\\bob\",\"name\":\"Bob Jones\",\"url\":\"http:\\/\\/localhost\\/_layouts\\/15\\/userdisp.aspx?ID=" + bob + "\"}]}", users);
            Assert.EndsWith("{\"d\":true}", host.Execute("post", services + "DiscussionBoardClient.svc/IsEmailServerSet").TrimEnd());
            host.Execute("stsadm", "-o", "email", "-outsmtpserver", string.Empty, "-fromaddress", "sharepoint@localhost", "-replytoaddress", "sharepoint@localhost");
            Assert.EndsWith("{\"d\":false}", host.Execute("post", services + "DiscussionBoardClient.svc/IsEmailServerSet").TrimEnd());

            string unknown = host.Execute("get", services + "DiscussionBoardClient.svc/GetUserItem?id=99");
            Assert.StartsWith("500", unknown);
            Assert.Contains("jsonerror: true", unknown);
            Assert.EndsWith("{\"ExceptionType\":\"Microsoft.SharePoint.SPException\",\"Message\":\"User cannot be found.\"}", unknown.TrimEnd());

            // A subsite's board calls its own web's services.
            host.Execute("web", "add", "team", "STS#0", "Team");
            host.Execute("stsadm", "-o", "activatefeature", "-name", "HarePoint.DiscussionBoard_Feature1", "-url", "http://localhost/team");
            Assert.EndsWith("\"webUrl\":\"http:\\/\\/localhost\\/team\"}", host.Execute("get", "/team" + services + "DiscussionBoard.svc/GetDestinationUrl").TrimEnd());
        }

        /// <summary>Adds the board's web part to the home page, as from the web part gallery; returns its ID.</summary>
        private static string AddWebPart(Host host, string name)
        {
            return host.Execute("webpart", "add", "default.aspx", "HarePoint.DiscussionBoard.WebParts." + name + "." + name + ", HarePoint.DiscussionBoard").Split(' ')[2];
        }

        /// <summary>A host with the Discussion Board's web feature active and a signed-in user.</summary>
        private static Host Activated()
        {
            Host host = TestHost.Start();
            host.Execute(Activate);
            host.Execute("user", "CONTOSO\\alice");
            return host;
        }

        private static string TempFile(string name, string content)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name), content);
            return Path.Combine(folder, name);
        }

        private static SPWeb RootWeb()
        {
            return new SPSite("http://localhost/").RootWeb;
        }

        private static string AttachmentsLibraryId()
        {
            return RootWeb().Lists["MeldaToAttachStore"].ID.ToString();
        }

        private static string AttachmentFiles()
        {
            SPList library = RootWeb().Lists["MeldaToAttachStore"];
            return string.Join(";", library.RootFolder.Files.Select(f => f.Item.Name + "=" + Encoding.UTF8.GetString(f.OpenBinary())).OrderBy(f => f));
        }

        private static string StoredLicence()
        {
            return (string)RootWeb().AllProperties["ee039948-c512-4433-a0f7-b9d468733e02"];
        }

        /// <summary>What the board's client keeps in the web: a folder of attachments with a subfolder, and a file in its library.</summary>
        private static bool StoreAttachments()
        {
            SPFolder folder = RootWeb().Folders.Add("MeldaTo");
            folder.Files.Add("a.png", new byte[] { 1 });
            folder.SubFolders.Add("2014").Files.Add("b.png", new byte[] { 2 });
            RootWeb().Lists["MeldaToAttachStore"].RootFolder.Files.Add("client.txt", new byte[] { 3 });
            return true;
        }

        private static string AttachmentStores()
        {
            SPWeb web = RootWeb();
            return (web.GetFolder("MeldaTo").Exists || web.GetFile("MeldaTo/2014/b.png").Exists ? "MeldaTo" : string.Empty) + "|" + (web.Lists.TryGetList("MeldaToAttachStore") != null || web.GetFile("MeldaToAttachStore/client.txt").Exists ? "MeldaToAttachStore" : string.Empty);
        }
    }
}
