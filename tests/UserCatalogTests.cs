using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Web;
using HarePoint.UserCatalog;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using SPHost;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// Parts 011 and 001: User Catalog's site feature, configuration lists and their receivers, the two field types on the
    /// lists' forms, the settings page, the directory cache job and the photo handler, through the host and against the
    /// directory that stubs/ad/start runs.
    /// </summary>
    public class UserCatalogTests
    {
        private const string Feature = "HarePoint.UserCatalog_Feature1";
        private const string PropertyForm = "/Lists/HarepointUserCatalogPropertyList/NewForm.aspx";
        private const string LayoutForm = "/Lists/UserCatalogUserPropertiesLayout/NewForm.aspx";
        private const string SettingsPage = "/_layouts/HarepointUserCatalog/SettingsPage.aspx";
        private const string Fields = "ctl00$PlaceHolderMain$Fields$";
        private const string Main = "ctl00$PlaceHolderMain$";

        [Fact]
        public void TheSiteFeatureCreatesTheConfigurationListsTheJobAndTheModuleAndDeactivationRemovesThem()
        {
            Host host = Activated();

            Assert.Equal("Harepoint User Catalog Property List:19:8,Harepoint User Catalog Search Property List:1:7,UserCatalog User Properties Layout:3:7", host.Run(ConfigurationLists));
            Assert.Equal("General=AD:First Name,AD:Last Name,AD:Title,AD:Description,AD:Department,AD:Office,AD:Manager,AD:Picture;Telephones=AD:Mobile,AD:Fax,AD:Telephone;Address=AD:Street,AD:City,AD:State/province,AD:Country/region", host.Run(Layout));
            Assert.Equal("SP:Name,AD:First Name,AD:Last Name", host.Run(SearchProperties));
            Assert.Contains("DevExpress.Web.v9.2", host.Run(WebConfig));
            Assert.Equal("HarePoint User Catalog Timer Job", host.Run(CacheJob));

            host.Execute("stsadm", "-o", "deactivatefeature", "-name", Feature, "-url", "http://localhost/");
            Assert.DoesNotContain("DevExpress.Web.v9.2", host.Run(WebConfig));
            Assert.Contains("Harepoint User Catalog Property List", host.Run(ConfigurationLists));

            host.Execute("stsadm", "-o", "activatefeature", "-name", "HarePoint.MFA_Activation", "-url", "http://localhost/");
            host.Execute("stsadm", "-o", "activatefeature", "-name", Feature, "-url", "http://localhost/");
            Assert.Contains("mappedUrl=\"~/_layouts/JALTEREN/Default.aspx\"", host.Run(WebConfig));
            host.Execute("property", "set", "harepoint_installer_removedata_HUC", "remove");
            host.Execute("stsadm", "-o", "deactivatefeature", "-name", Feature, "-url", "http://localhost/");
            Assert.Equal(string.Empty, host.Run(ConfigurationLists));
        }

        [Fact]
        public void ThePropertyFormFiltersTheNamesByTypeAndTheReceiverNamesTheNewProperty()
        {
            Host host = Activated();

            string form = host.Execute("get", PropertyForm);
            Assert.Contains(">givenName<", form);
            Assert.DoesNotContain(">Department<", form);
            form = host.Execute("post", PropertyForm, Fields + "PropertyType$DropDownChoice=SharePoint");
            Assert.Contains(">Department<", form);
            Assert.DoesNotContain(">givenName<", form);
            host.Execute("post", PropertyForm, Fields + "PropertyDispalyName$DropDownChoice=Department", Fields + "PropertyInternalName$Text=Department", Main + "Save=Save");

            Assert.Equal("Department|SP:Department|SharePoint|None", host.Run(LastProperty));
        }

        [Fact]
        public void TheLayoutFieldMovesPropertiesBetweenItsListsAndSavesThemInOrder()
        {
            Host host = Activated();
            host.Execute("list", "add", "Cards");
            host.Execute("field", "add", "Cards", "Shown", "UserPropertiesLayoutField");
            const string Form = "/Lists/Cards/NewForm.aspx";

            Assert.Contains("value=\"AD:Telephone\"", host.Execute("get", Form));
            host.Execute("post", Form, Fields + "Shown$lstBoxADProperties=AD:Telephone", Fields + "Shown$btnADAdd=Add");
            host.Execute("post", Form, Fields + "Shown$lstBoxADProperties=AD:Mobile", Fields + "Shown$btnADAdd=Add");
            host.Execute("post", Form, Fields + "Shown$lstBoxADProperties=AD:Fax", Fields + "Shown$btnADAdd=Add");
            host.Execute("post", Form, Fields + "Shown$lstBoxSelectedProperties=AD:Mobile", Fields + "Shown$btnADRemove=Remove");
            host.Execute("post", Form, Fields + "Title$Text=Phones", Main + "Save=Save");

            Assert.Equal("Phones=AD:Telephone,AD:Fax", host.Run(Cards));
        }

        [Fact]
        public void TheConfigurationListsKeepTheirColumnsAndTheSearchListItsOneItem()
        {
            Host host = Activated();

            Assert.Contains("cannot be added, changed or deleted", host.Run(AddAColumn));
            Assert.Equal("1", host.Run(AddASearchItem));
        }

        [Fact]
        public void TheLayoutListsFormSavesThePropertiesChosenInItsLookup()
        {
            Host host = Activated();
            string form = host.Execute("get", LayoutForm);
            Assert.DoesNotContain("UserProperies$", form);

            string lookup = Select(form, "\\d+;#AD:Fax");
            Func<string, string> option = id => Regex.Match(form, "value=\"(\\d+;#" + id + ")\"").Groups[1].Value;
            host.Execute("post", LayoutForm, Fields + "PropertyGroupName$Text=Phones", lookup + "=" + option("AD:Mobile"), lookup + "=" + option("AD:Fax"), Main + "Save=Save");

            Assert.EndsWith("Phones=AD:Mobile,AD:Fax", host.Run(Layout));

            // A form saved as it stands posts every option chosen in the lookup, and none where none is chosen.
            host.Execute("get", "/Lists/UserCatalogUserPropertiesLayout/EditForm.aspx?ID=2");
            host.Execute("post", "/Lists/UserCatalogUserPropertiesLayout/EditForm.aspx?ID=2", Main + "Save=Save");
            host.Execute("get", LayoutForm);
            host.Execute("post", LayoutForm, Fields + "PropertyGroupName$Text=Other", Main + "Save=Save");
            Assert.Contains("Telephones=AD:Mobile,AD:Fax,AD:Telephone;", host.Run(Layout));
            Assert.EndsWith("Phones=AD:Mobile,AD:Fax;Other=", host.Run(Layout));
        }

        [Fact]
        public void TheSettingsPageRefusesWrongCredentialsAndAMistypedKeyAndSavesTheRest()
        {
            Host host = Activated();
            host.Execute("get", SettingsPage);

            Assert.Contains("Invalid username or password.", host.Execute("post", SettingsPage, Main + "txtAdminName=CONTOSO\\Administrator", Main + "txtAdminPassword=wrong", Main + "cmdSave=Save"));
            Assert.Null(host.Run(SavedLogin));

            string page = host.Execute("post", SettingsPage, Main + "txtAdminName=CONTOSO\\Administrator", Main + "txtAdminPassword=Contoso-Admin1", Main + "txtLicenseKeys=HUC-1234-TYPO", Main + "Search=rdbBeginning", Main + "drpDefaultGrouping=idAlphabetical", Main + "cmdSave=Save");
            Assert.Contains("HUC-1234-TYPO key is invalid and was not accepted.", page);
            Assert.Equal("CONTOSO\\Administrator|DispayNameStartWithValue|Alphabetical;True", host.Run(SavedLogin));

            Assert.Contains("visibility:hidden;color:Red;\">The application pool account is local", host.Execute("get", SettingsPage));
            page = host.Execute("post", SettingsPage, Main + "txtAdminPassword=AC0B0D26", Main + "Source=radioInclideBoth", Main + "txtContainers=contoso.local/Sales; contoso.local/Nowhere", Main + "txtLDAPFilter=(department=Sales)", Main + "cmdSave=Save");
            Assert.Contains("Canonical name contoso.local/Nowhere is invalid.", page);
            Assert.Equal("ou=sales,dc=contoso,dc=local|(department=Sales)|Both", host.Run(SavedSources));
        }

        [Fact]
        public void TheCacheJobLoadsTheDirectorysUsersForTheCatalog()
        {
            Host host = Configured();

            Assert.Contains("Ran 24345123-4833-4482-a04f-b798c36a6d32_HarepointUserCatalogJob", host.Execute("timer", "24345123-4833-4482-a04f-b798c36a6d32_HarepointUserCatalogJob"));
            Assert.Equal("Administrator,Alice Smith,Bob Jones,Carol Brown,dns-DC1,SharePoint Farm", host.Run(CachedUsers));
            Assert.Contains("Sales Manager", host.Run(CachedDetails));
        }

        [Fact]
        public void ThePhotoHandlerReturnsAUsersThumbnailPhoto()
        {
            Host host = Configured();

            string photo = host.Execute("get", "/_layouts/HarepointUserCatalog/GetImage.ashx?dn=" + HttpUtility.UrlEncode("CN=Alice Smith,OU=Sales,DC=contoso,DC=local"));
            Assert.Contains("Content-Type: image/jpeg", photo);

            // Bob has no photo: the handler answers SharePoint's placeholder, which it fetches from its own site, served by `sphost serve`.
            TcpListener free = new TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using (Process server = Process.Start(new ProcessStartInfo("mono", "sphost.exe serve " + port) { WorkingDirectory = Path.GetDirectoryName(Environment.GetEnvironmentVariable("SHAREPOINT_FARM_FILE")), UseShellExecute = false, RedirectStandardOutput = true }))
            using (WebClient browser = new WebClient())
            {
                server.StandardOutput.ReadLine();
                byte[] placeholder = browser.DownloadData("http://127.0.0.1:" + port + "/_layouts/HarepointUserCatalog/GetImage.ashx?dn=" + HttpUtility.UrlEncode("CN=Bob Jones,OU=Engineering,DC=contoso,DC=local"));
                server.Kill();
                Assert.Equal("image/gif", browser.ResponseHeaders["Content-Type"]);
                Assert.Equal("GIF89a", System.Text.Encoding.ASCII.GetString(placeholder, 0, 6));
            }
        }

        [Fact]
        public void TheCatalogShowsTheSitesGroupsWithTheirMembersDirectoryDetailsAndTheDirectorysUsers()
        {
            Host host = Catalog();

            string page = host.Execute("get", "/default.aspx");
            Assert.Contains("Trial mode: 30 days left.", page);
            Assert.Equal("Non-SharePoint Users,Administrator,Carol Brown,dns-DC1,SharePoint Farm,Sales,Alice Smith,Bob Jones", string.Join(",", Nodes(page).Select(n => n.Item2)));

            // Sales' member, matched to the directory's user by SID.
            page = host.Execute("post", "/default.aspx", "__EVENTTARGET=" + Tree(page), "__EVENTARGUMENT=FOCUS|" + Key(page, "Alice Smith"));
            Assert.Contains("Sales Manager", page);
            Assert.Contains("555-0101", page);
            Assert.Contains("GetImage.ashx?dn=cn%3dalice+smith%2cou%3dsales%2cdc%3dcontoso%2cdc%3dlocal", page);
        }

        [Fact]
        public void TheCatalogGroupsByOrganizationalUnitAndAlphabeticallyAndSearchesByDisplayName()
        {
            Host host = Catalog();
            string page = host.Execute("get", "/default.aspx");
            string list = Tree(page).Replace("treelist", "dropDownList");

            page = host.Execute("post", "/default.aspx", "__EVENTTARGET=" + list, list + "=idOrganization");
            Assert.Contains("Sales", string.Join(",", Nodes(page).Select(n => n.Item2)));
            page = host.Execute("post", "/default.aspx", "__EVENTTARGET=" + list, list + "=idAlphabetical");
            Assert.Equal("admin,Administrator,Alice Smith,Bob Jones,Carol Brown,dns-DC1,SharePoint Farm", string.Join(",", Nodes(page).Select(n => n.Item2)));

            Assert.Equal("Bob Jones", Search(host, page, "Jones"));
        }

        [Fact]
        public void TheSearchTypeOfTheSettingsDecidesWhereTheTextMatches()
        {
            Host host = Catalog();
            host.Execute("get", SettingsPage);
            host.Execute("post", SettingsPage, Main + "txtAdminPassword=AC0B0D26", Main + "Search=rdbBeginning", Main + "cmdSave=Save");

            Assert.Equal("Sales,Bob Jones", Search(host, host.Execute("get", "/default.aspx"), "Bob"));
            Assert.Equal(string.Empty, Search(host, host.Execute("get", "/default.aspx"), "ones"));
        }

        [Fact]
        public void AfterTheTrialTheCatalogShowsItsUsersButNoneCanBeChosen()
        {
            Host host = Catalog();
            host.Run(EndTrial);

            string page = host.Execute("get", "/default.aspx");
            Assert.Contains("Trial mode has expired.", page);
            Assert.Contains(">Alice Smith<", page);
            Assert.Empty(Nodes(page));
        }

        [Fact]
        public void TheToolPartSetsTheTreeWidthOnOkAndLeavesItOnCancel()
        {
            string id;
            Host host = Catalog(out id);
            string pane = host.Execute("get", "/default.aspx?MSOTlPn_SelectedWpId=" + id);
            Assert.Contains("Set desired tree view width:", pane);

            host.Execute("post", "/default.aspx?MSOTlPn_SelectedWpId=" + id, Input(pane, "txtBox") + "=300", Select(pane, "in") + "=px", "ctl00$PlaceHolderMain$MSOTlPn_Cancel=Cancel");
            Assert.Contains("width:22%", host.Execute("get", "/default.aspx"));

            pane = host.Execute("get", "/default.aspx?MSOTlPn_SelectedWpId=" + id);
            host.Execute("post", "/default.aspx?MSOTlPn_SelectedWpId=" + id, Input(pane, "txtBox") + "=60000", Select(pane, "in") + "=px", "ctl00$PlaceHolderMain$MSOTlPn_OK=OK");
            Assert.Contains("width:22%", host.Execute("get", "/default.aspx"));

            pane = host.Execute("get", "/default.aspx?MSOTlPn_SelectedWpId=" + id);
            host.Execute("post", "/default.aspx?MSOTlPn_SelectedWpId=" + id, Input(pane, "txtBox") + "=", Select(pane, "in") + "=px", "ctl00$PlaceHolderMain$MSOTlPn_OK=OK");
            Assert.Contains("width:22%", host.Execute("get", "/default.aspx"));

            pane = host.Execute("get", "/default.aspx?MSOTlPn_SelectedWpId=" + id);
            host.Execute("post", "/default.aspx?MSOTlPn_SelectedWpId=" + id, Input(pane, "txtBox") + "=300", Select(pane, "in") + "=px", "ctl00$PlaceHolderMain$MSOTlPn_OK=OK");
            Assert.Contains("width:300px", host.Execute("get", "/default.aspx"));
        }

        [Fact]
        public void AThemeOfTheSitesGalleryChosenOnTheSettingsPageColoursTheCatalog()
        {
            Host host = Catalog();
            Assert.DoesNotContain("background-color:#8FBF9F", host.Execute("get", "/default.aspx"));

            Assert.Contains("value=\"/_catalogs/theme/Plain.thmx\" groupcolor=\"#8FBF9F\" rowcolor=\"#E8EEF4\">Plain<", host.Execute("get", SettingsPage));
            host.Execute("post", SettingsPage, Main + "txtAdminPassword=AC0B0D26", Main + "drdTheme=/_catalogs/theme/Plain.thmx", Main + "cmdSave=Save");
            Assert.Contains("background-color:#8FBF9F", host.Execute("get", "/default.aspx"));
        }

        /// <summary>Searches the catalog on the home page as its search box does (an asynchronous postback of the tree); the nodes found.</summary>
        private static string Search(Host host, string page, string text)
        {
            string tree = Tree(page);
            page = host.Execute("post", "/default.aspx", "ctl00$PlaceHolderMain$ScriptManager=" + tree.Replace("treelist", "treeviewupdatepanel") + "|" + tree, "__EVENTTARGET=" + tree.Replace('$', '_'), "__EVENTARGUMENT=" + text);
            return string.Join(",", Nodes(page).Select(n => n.Item2));
        }

        /// <summary>The configured farm with the directory's containers as the catalog's second source, the cache loaded, a site group of two users, and the catalog on the home page.</summary>
        private static Host Catalog()
        {
            string id;
            return Catalog(out id);
        }

        private static Host Catalog(out string webPartId)
        {
            Host host = Configured();
            host.Execute("get", SettingsPage);
            host.Execute("post", SettingsPage, Main + "txtAdminPassword=AC0B0D26", Main + "Source=radioInclideBoth", Main + "txtContainers=contoso.local", Main + "cmdSave=Save");
            host.Execute("timer", "24345123-4833-4482-a04f-b798c36a6d32_HarepointUserCatalogJob");
            host.Execute("group", "add", "Sales");
            host.Execute("group", "adduser", "Sales", "CONTOSO\\alice");
            host.Execute("group", "adduser", "Sales", "CONTOSO\\bob");
            webPartId = Regex.Match(host.Execute("webpart", "add", "default.aspx", "HarePoint.UserCatalog.VisualWebPart.UserCatalogWebPart, HarePoint.UserCatalog"), "web part (\\S+) added").Groups[1].Value;
            return host;
        }

        /// <summary>The tree's nodes in the page's order: key and name.</summary>
        private static Tuple<string, string>[] Nodes(string page)
        {
            return Regex.Matches(page, "FOCUS\\|(\\d+)&#39;\\)\"[^>]*>([^<]*)<").Cast<Match>().Select(m => Tuple.Create(m.Groups[1].Value, HttpUtility.HtmlDecode(m.Groups[2].Value))).ToArray();
        }

        private static string Key(string page, string name)
        {
            return Nodes(page).First(n => n.Item2 == name).Item1;
        }

        /// <summary>The tree's unique id, as its nodes post back.</summary>
        private static string Tree(string page)
        {
            return Regex.Match(page, "__doPostBack\\(&#39;([^&]*\\$treelist)&#39;").Groups[1].Value;
        }

        private static string Input(string page, string id)
        {
            return Regex.Match(page, "name=\"([^\"]*\\$" + id + ")\"").Groups[1].Value;
        }

        /// <summary>The name of the list that offers the value.</summary>
        private static string Select(string page, string value)
        {
            return Regex.Matches(page, "<select name=\"([^\"]*)\"[^>]*>(?:(?!</select>).)*value=\"" + value + "\"", RegexOptions.Singleline).Cast<Match>().Last().Groups[1].Value;
        }

        /// <summary>A farm with the site feature active, as CONTOSO\admin, the directory running.</summary>
        private static Host Activated()
        {
            Host host = TestHost.Start();
            host.Execute("user", "CONTOSO\\admin");
            Assert.Contains("Operation completed successfully.", host.Execute("stsadm", "-o", "activatefeature", "-name", Feature, "-url", "http://localhost/"));
            return host;
        }

        /// <summary>The activated farm with the directory's administrator saved on the settings page.</summary>
        private static Host Configured()
        {
            Host host = Activated();
            host.Execute("get", SettingsPage);
            host.Execute("post", SettingsPage, Main + "txtAdminName=CONTOSO\\Administrator", Main + "txtAdminPassword=Contoso-Admin1", Main + "cmdSave=Save");
            return host;
        }

        private static SPWeb Root()
        {
            return new SPSite("http://localhost/").RootWeb;
        }

        private static string ConfigurationLists()
        {
            return string.Join(",", Root().Lists.Cast<SPList>().Where(l => l.Title.Contains("User Catalog") || l.Title.StartsWith("UserCatalog")).OrderBy(l => l.Title)
                .Select(l => string.Format("{0}:{1}:{2}", l.Title, l.Items.Count, l.EventReceivers.Count)));
        }

        private static string Layout()
        {
            return string.Join(";", Root().Lists["UserCatalog User Properties Layout"].Items.Cast<SPListItem>().Select(i => i["PropertyGroupName"] + "=" + i["UserProperies"]));
        }

        private static string SearchProperties()
        {
            return (string)Root().Lists["Harepoint User Catalog Search Property List"].Items[0]["UserSearchProperies"];
        }

        private static string WebConfig()
        {
            return File.ReadAllText(Path.Combine(HttpRuntime.AppDomainAppPath, "web.config"));
        }

        private static string CacheJob()
        {
            return new SPSite("http://localhost/").WebApplication.JobDefinitions.Where(j => j.Name == "24345123-4833-4482-a04f-b798c36a6d32_HarepointUserCatalogJob").Select(j => j.Description).SingleOrDefault();
        }

        private static string LastProperty()
        {
            SPListItem item = Root().Lists["Harepoint User Catalog Property List"].Items.Cast<SPListItem>().Last();
            return string.Join("|", item["Title"], item["PropertyInternalID"], item["PropertyType"], item["AdditionalProperty"]);
        }

        private static string EndTrial()
        {
            SPWeb web = Root();
            web.Properties["b6630ad8-4b25-4e37-a557-cf30c3e9209a_LicenseInfo"] = string.Format("<LicenseInfo InstallationTime=\"{0:s}\" LastCheck=\"0001-01-01T00:00:00\"><Keys /></LicenseInfo>", DateTime.Now.AddDays(-31));
            web.Properties.Update();
            return null;
        }

        private static string Cards()
        {
            return string.Join(";", Root().Lists["Cards"].Items.Cast<SPListItem>().Select(i => i["Title"] + "=" + i["Shown"]));
        }

        private static string AddAColumn()
        {
            try
            {
                Root().Lists["Harepoint User Catalog Property List"].Fields.Add("Extra", SPFieldType.Text, false);
                return "added";
            }
            catch (SPException e)
            {
                return e.Message;
            }
        }

        private static string AddASearchItem()
        {
            SPList list = Root().Lists["Harepoint User Catalog Search Property List"];
            SPListItem item = list.AddItem();
            item["Title"] = "Second";
            item.Update();
            return list.Items.Count.ToString();
        }

        /// <summary>Chooses the General group's properties in its lookup, as SharePoint's form of the layout list does.</summary>
        private static string SavedLogin()
        {
            string credentials = Setting("AdminCredentials");
            return credentials == null ? null
                : string.Join("|", XmlSerilizeUtility.XmlStr2Obj<Credentials>(credentials).Login, Setting("UserCatalogSearchType"), Setting("Grouping"));
        }

        private static string SavedSources()
        {
            return string.Join("|", Setting("UserListDNSource"), Setting("LDAPFilter"), Setting("UserListSourceType"));
        }

        private static string Setting(string name)
        {
            return Root().Properties["b6630ad8-4b25-4e37-a557-cf30c3e9209a_" + name];
        }

        private static string CachedUsers()
        {
            string cache = (string)new SPSite("http://localhost/").WebApplication.Properties["HarePointUserCatlogb6630ad8-4b25-4e37-a557-cf30c3e9209a"];
            usercatalogDS.UsersDataTable users = new usercatalogDS.UsersDataTable();
            users.ReadXml(new StringReader(XmlSerilizeUtility.XmlStr2Obj<System.Collections.Generic.List<UserData>>(cache).Single().Data));
            return string.Join(",", users.Select(u => u.Name).OrderBy(n => n));
        }

        private static string CachedDetails()
        {
            return (string)new SPSite("http://localhost/").WebApplication.Properties["HarePointUserCatlogSPb6630ad8-4b25-4e37-a557-cf30c3e9209a"];
        }
    }
}
