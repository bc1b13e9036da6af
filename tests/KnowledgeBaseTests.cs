using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using HarePoint.KnowledgeBase.Configuration;
using HarePoint.KnowledgeBase.Search;
using HarePoint.KnowledgeBase.Search.Query;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using SPHost;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// Part 008, HarePoint Knowledge Base, its setup: the web install feature, new Knowledge Base sites, the Central
    /// Administration feature and licence page, logging, view counting and the feed; and the configuration, roles and
    /// query parsing the pages rest on.
    /// </summary>
    public class KnowledgeBaseTests
    {
        private const string Main = "ctl00$PlaceHolderMain$";
        private const string Layouts = "/_layouts/15/HarePoint/KnowledgeBase/";
        private const string Licensing = "/_admin/HarePoint/KnowledgeBase/licensing.aspx";
        private static readonly Guid ClientWebPartFeature = new Guid("4cc8bc9b-0b0f-430b-9add-79ec4f82f8ef");

        [Fact]
        public void WebInstallFeatureRegistersModulesCreatesListsAndHomePageAndUninstallRetracts()
        {
            Host host = TestHost.Start();
            Assert.Contains("Operation completed successfully.", host.Execute("stsadm", "-o", "installfeature", "-name", "HarePointKnowledgeBase_WebInstaller", "-force"));
            Assert.Equal(3, host.Run(() => WebConfig().Split(new[] { "HarePointKnowledgeBase" }, StringSplitOptions.None).Length - 1));
            Assert.Equal("True", host.Run(() => (SPFarm.Local.GetChild<HarePoint.KnowledgeBase.Diagnostics.HKBDiagnosticsService>() != null).ToString()));

            host.Execute("stsadm", "-o", "activatefeature", "-name", "HarePointKnowledgeBase_WebInstaller", "-url", "http://localhost/");
            Assert.Equal("HKBArticle HKBArticleTemplate HKBAttachment HKBCategory HKBComment HKBStatistics HKBTag HKBType|True|True", host.Run(() =>
            {
                SPSite site = new SPSite("http://localhost/");
                return string.Join(" ", site.RootWeb.Lists.Select(l => l.Title).Where(t => t.StartsWith("HKB")).OrderBy(t => t)) + "|" + (site.Features[ClientWebPartFeature] != null) + "|" + site.RootWeb.Lists["HKBArticle"].EnableModeration;
            }));
            string home = host.Execute("get", "/default.aspx");
            Assert.Contains("Welcome to the <a href=\"/\">Knowledge Base</a>", home);
            Assert.Contains("href=\"_layouts/15/HarePoint/KnowledgeBase/Categories.aspx\"", home);
            Assert.Contains("<img src=\"/_layouts/15/images/HarePoint/KnowledgeBase/hkb-boxshot.png\"", home);
            Assert.Contains("Created list Lists/HKBArticle in http://localhost", host.Run(() => File.ReadAllText(Path.Combine(HttpRuntime.AppDomainAppPath, "LOGS", "trace.log"))));

            // Activated again (force), the lists and the home page stay as they are.
            host.Execute("stsadm", "-o", "activatefeature", "-name", "HarePointKnowledgeBase_WebInstaller", "-url", "http://localhost/", "-force");
            Assert.Single(host.Execute("get", "/default.aspx").Split(new[] { "Welcome to the" }, StringSplitOptions.None).Skip(1));

            host.Execute("stsadm", "-o", "uninstallfeature", "-name", "HarePointKnowledgeBase_WebInstaller", "-force");
            Assert.DoesNotContain("HarePointKnowledgeBase", host.Run(WebConfig));
            Assert.Equal("False", host.Run(() => (SPFarm.Local.GetChild<HarePoint.KnowledgeBase.Diagnostics.HKBDiagnosticsService>() != null).ToString()));
        }

        [Fact]
        public void NewSiteFromTheKnowledgeBaseTemplateIsProvisionedAsAKnowledgeBase()
        {
            Host host = Installed(false);
            Assert.Contains("web http://localhost/kb", host.Execute("web", "add", "kb", "HarePointKnowledgeBase#0", "Support KB"));
            Assert.Equal("True|8", host.Run(() =>
            {
                SPWeb web = new SPSite("http://localhost/kb").OpenWeb("/kb");
                return (web.Features[new Guid("38039650-8090-45a4-9ac1-ff77cc67f237")] != null) + "|" + web.Lists.Count(l => l.Title.StartsWith("HKB"));
            }));
            Assert.Contains("Welcome to the <a href=\"/kb\">Knowledge Base</a>", host.Execute("get", "/kb/default.aspx"));
            Assert.Contains("Error: The site template NoSuchTemplate#0 was not found.", host.Execute("web", "add", "other", "NoSuchTemplate#0"));
        }

        [Fact]
        public void CentralAdministrationFeatureKeepsTheInstallTimeUntilANewVersion()
        {
            Host host = Installed(false);
            host.Execute("stsadm", "-o", "activatefeature", "-name", "HarePointKnowledgeBase_CentralAdmin", "-url", "http://localhost/");
            Assert.Equal("1.0.937.1023|" + DateTime.Now.ToString("yyyy-MM-dd") + "|True", host.Run(() => FarmProperty<Version>("HarePointKnowledgeBaseVersion") + "|" + FarmProperty<DateTime>("HarePointKnowledgeBaseInstallTime").ToString("yyyy-MM-dd") + "|" + (SPFarm.Local.GetChild<HKBGlobalConfig>() != null)));

            host.Run(() => SetFarmProperty("HarePointKnowledgeBaseInstallTime", DateTime.Now.AddDays(-10)));
            host.Execute("stsadm", "-o", "activatefeature", "-name", "HarePointKnowledgeBase_CentralAdmin", "-url", "http://localhost/", "-force");
            Assert.Equal(DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd"), host.Run(() => FarmProperty<DateTime>("HarePointKnowledgeBaseInstallTime").ToString("yyyy-MM-dd")));

            host.Run(() => SetFarmProperty("HarePointKnowledgeBaseVersion", new Version(1, 0, 900, 0)));
            host.Execute("stsadm", "-o", "activatefeature", "-name", "HarePointKnowledgeBase_CentralAdmin", "-url", "http://localhost/", "-force");
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), host.Run(() => FarmProperty<DateTime>("HarePointKnowledgeBaseInstallTime").ToString("yyyy-MM-dd")));

            host.Execute("stsadm", "-o", "deactivatefeature", "-name", "HarePointKnowledgeBase_CentralAdmin", "-url", "http://localhost/");
            Assert.Equal("False", host.Run(() => (SPFarm.Local.GetChild<HKBGlobalConfig>() != null).ToString()));
        }

        [Fact]
        public void LicencePageShowsTheTrialDropsKeysItDoesNotKnowAndTheExpiredTrial()
        {
            Host host = Installed(false);
            host.Execute("stsadm", "-o", "activatefeature", "-name", "HarePointKnowledgeBase_CentralAdmin", "-url", "http://localhost/");
            string page = host.Execute("get", Licensing);
            Assert.Contains("Version 1.0.937.1023", page);
            Assert.Contains("Trial version: 30 days left.", page);
            Assert.Contains("1 server detected where the programme has to be licensed.", page);

            string saved = host.Execute("post", Licensing, Main + "txtLicenseKeys=ABCD-EFGH-1234", Main + "cmdSave=Save");
            Assert.Contains("Location: /_admin/HarePoint/KnowledgeBase/licensing.aspx?deploy=true", saved);
            Assert.Equal(string.Empty, host.Run(() => FarmProperty<string>("HarePointKnowledgeBaseKeys")));
            Assert.Contains("</textarea>", host.Execute("get", Licensing).Split(new[] { "txtLicenseKeys\">" }, StringSplitOptions.None)[1].Substring(0, 20));

            host.Run(() => SetFarmProperty("HarePointKnowledgeBaseInstallTime", DateTime.Now.AddDays(-31)));
            Assert.Contains("Trial version has expired.", host.Execute("get", Licensing));
        }

        [Fact]
        public void ReadingAnArticleCountsItsViewsThroughTheModule()
        {
            Host host = Installed(true);
            host.Execute("item", "add", "HKBArticle", "Title=VPN", "ArticleContent=Connect first.");

            // A new process of the web application, as after the web.config change: it loads the view-counting module.
            Host browser = Host.Start(Path.GetDirectoryName(Environment.GetEnvironmentVariable("SHAREPOINT_FARM_FILE")));
            browser.Execute("user", "CONTOSO\\reader");
            Assert.Contains("200 OK", browser.Execute("get", Layouts + "Article.aspx?HkbArticleID=1"));
            Thread.Sleep(2500);
            Assert.Equal("1|0", browser.Run(Views));

            browser.Execute("get", Layouts + "Article.aspx?HkbArticleID=1");
            browser.Execute("get", Layouts + "Article.aspx?HkbArticleID=1");
            browser.Execute("get", Layouts + "rss.aspx?HkbArticleID=1");
            Thread.Sleep(2500);
            Assert.Equal("1|2", browser.Run(Views));

            // The host's program, as its users run it, ends once its page is answered: the module's thread is stopped with the web application.
            using (Process sphost = Process.Start(new ProcessStartInfo("mono", "sphost.exe get /default.aspx") { WorkingDirectory = Path.GetDirectoryName(Environment.GetEnvironmentVariable("SHAREPOINT_FARM_FILE")), UseShellExecute = false, RedirectStandardOutput = true }))
            {
                System.Threading.Tasks.Task<string> output = sphost.StandardOutput.ReadToEndAsync();
                bool ended = sphost.WaitForExit(60000);
                if (!ended)
                {
                    sphost.Kill();
                }

                Assert.True(ended);
                Assert.Contains("200 OK", output.Result);
            }
        }

        [Fact]
        public void FeedListsTheApprovedArticlesAsAtomOrRss()
        {
            Host host = Installed(true);
            host.Execute("item", "add", "HKBCategory", "Title=Networking");
            host.Execute("item", "add", "HKBArticle", "Title=VPN", "ArticleSummary=How to <b>connect</b>", "ArticleCategory=1;#Networking");
            host.Execute("item", "add", "HKBArticle", "Title=Draft");
            host.Execute("item", "update", "HKBArticle", "1", "_ModerationStatus=0");

            string atom = host.Execute("get", Layouts + "rss.aspx");
            Assert.Contains("Content-Type: application/xml", atom);
            Assert.Contains("<feed xml:lang=\"en-US\" xmlns=\"http://www.w3.org/2005/Atom\"><title type=\"text\">HarePoint Knowledge Base</title>", atom);
            Assert.Contains("<title type=\"text\">VPN</title>", atom);
            Assert.Contains("<category term=\"Networking\" />", atom);
            Assert.Contains("href=\"http://localhost/_layouts/15/HarePoint/KnowledgeBase/Article.aspx?HkbArticleID=1\"", atom);
            Assert.DoesNotContain("Draft", atom);

            string rss = host.Execute("get", Layouts + "rss.aspx?Type=RSS");
            Assert.Contains("<rss xmlns:a10=\"http://www.w3.org/2005/Atom\" version=\"2.0\">", rss);
            Assert.Contains("<title>VPN</title>", rss);
            Assert.Contains("<description>How to &lt;b&gt;connect&lt;/b&gt;</description>", rss);
        }

        [Fact]
        public void SettingsPageKeepsRolesAndCommentRightsForTheSiteAdministratorOnly()
        {
            Host host = Installed(true);
            host.Execute("get", Layouts + "Settings.aspx");
            Assert.Contains("The settings have been saved.", host.Execute("post", Layouts + "Settings.aspx", Main + "roleEditor=CONTOSO\\bob; CONTOSO\\carol", Main + "commentPermissions=Nobody", Main + "RssFeedTitle=Support articles", Main + "save=Save"));
            Assert.Contains("<title type=\"text\">Support articles</title>", host.Execute("get", Layouts + "rss.aspx"));
            Assert.Equal("True|True|False|False|False", host.Run(() =>
            {
                HKBLocalConfig config = Config();
                SPWeb web = new SPSite("http://localhost/").RootWeb;
                return string.Join("|", config.UserRoles.IsUserInRole(web.EnsureUser("CONTOSO\\bob"), HKBUserRoles.UserRole.Editor), config.UserRoles.IsUserInRole(web.EnsureUser("CONTOSO\\carol"), HKBUserRoles.UserRole.Editor), config.UserRoles.IsUserInRole(web.EnsureUser("CONTOSO\\bob"), HKBUserRoles.UserRole.Administrator), config.UserRoles.IsUserInRole((SPUser)null, HKBUserRoles.UserRole.Editor), config.CanCurrentUserCommentArticles(null));
            }));

            host.Execute("user", "CONTOSO\\bob");
            Assert.Contains("403 Forbidden", host.Execute("get", Layouts + "Settings.aspx"));
            host.Execute("user");
            Assert.Contains("ReturnUrl=%2f_layouts%2f15%2fHarePoint%2fKnowledgeBase%2fSettings.aspx", host.Execute("get", Layouts + "Settings.aspx"));
        }

        [Fact]
        public void LocalConfigDefaultsAndCommentRights()
        {
            Host host = Installed(true);
            Assert.Equal("HarePoint Knowledge Base||HarePoint Knowledge Base|7|Authenticated", host.Run(() =>
            {
                HKBLocalConfig config = Config();
                return string.Join("|", config.Properties.GetValue<string>("RssFeedTitle"), config.Properties.GetValue<string>("ProductEmail"), config.Properties.GetValue("ProductFullName", "HarePoint Knowledge Base"), config.Properties.GetValue("Missing", 7), config.CommentPermissions);
            }));
            Assert.Equal("False|True|True|False", host.Run(() =>
            {
                HKBLocalConfig config = Config();
                string anonymous = Comment(config, null, HKBCommentPermissionsMode.Authenticated) + "|" + Comment(config, null, HKBCommentPermissionsMode.Everyone);
                return anonymous + "|" + Comment(config, "CONTOSO\\reader", HKBCommentPermissionsMode.Authenticated) + "|" + Comment(config, "CONTOSO\\reader", HKBCommentPermissionsMode.Nobody);
            }));
        }

        [Fact]
        public void QueryParserReadsWordsPhrasesOperatorsAndPropertyTerms()
        {
            QueryTokenParser parser = new QueryTokenParser();
            string query = "  vpn \"remote access\" AND tag=network || NOT title=\"Old guide\" =";
            string tokens = string.Empty;
            for (Token token = parser.Parse(query, 0); token != null; token = parser.Parse(query, token.End))
            {
                tokens += string.Format("[{0}{1}:{2}@{3}]", token.Property == null ? string.Empty : token.Property + "=", token.Value, token.Operator, token.Start);
            }

            Assert.Equal("[vpn:@2][remote access:@6][AND:And@22][tag=network:Equal@26][||:Or@38][NOT:Not@41][title=Old guide:Equal@45][=:@63]", tokens);
            Assert.Null(parser.Parse("   ", 0));
        }

        [Fact]
        public void SearcherCombinesTermsWithAndOrNot()
        {
            Host host = Installed(true);
            host.Execute("item", "add", "HKBArticle", "Title=VPN setup", "ArticleContent=<p>Remote access</p>", "ArticleTagsString=;network;");
            host.Execute("item", "add", "HKBArticle", "Title=Printer", "ArticleSummary=Paper jams", "ArticleTagsString=;office;");
            host.Execute("item", "add", "HKBArticle", "Title=VPN old guide", "ArticleTagsString=;network;legacy;");
            for (int id = 1; id <= 3; id++)
            {
                host.Execute("item", "update", "HKBArticle", id.ToString(), "_ModerationStatus=0");
            }

            Assert.Equal("VPN old guide,VPN setup|VPN setup|Printer,VPN setup|Printer||", host.Run(() =>
                string.Join("|", new[] { "vpn", "tag=network NOT legacy", "\"remote access\" OR jams", "NOT tag=network", "tag=net", string.Empty }.Select(q => Search(q, "CONTOSO\\admin")))));
        }

        [Fact]
        public void UnapprovedArticlesShowToTheirAuthorWithMyPagesAndToManagers()
        {
            Host host = Installed(true);
            host.Execute("user", "CONTOSO\\bob");
            host.Execute("item", "add", "HKBArticle", "Title=VPN draft");
            host.Execute("user", "CONTOSO\\admin");
            host.Execute("get", Layouts + "Settings.aspx");
            host.Execute("post", Layouts + "Settings.aspx", Main + "roleMyPages=CONTOSO\\admin; CONTOSO\\bob", Main + "roleManager=CONTOSO\\admin; CONTOSO\\carol", Main + "save=Save");

            // SharePoint shows the pending article only to its author and to those who may approve (the site's administrator), not to carol.
            Assert.Equal("VPN draft [Moderation Status: Pending]|VPN draft [Moderation Status: Pending]||", host.Run(() =>
                string.Join("|", new[] { "CONTOSO\\admin", "CONTOSO\\bob", null, "CONTOSO\\carol" }.Select(login => Search("vpn", login)))));
        }

        /// <summary>A host with the Knowledge Base installed (with activated on the root web) and its administrator signed in.</summary>
        private static Host Installed(bool activated)
        {
            Host host = TestHost.Start();
            host.Execute("stsadm", "-o", "installfeature", "-name", "HarePointKnowledgeBase_WebInstaller", "-force");
            if (activated)
            {
                host.Execute("stsadm", "-o", "activatefeature", "-name", "HarePointKnowledgeBase_WebInstaller", "-url", "http://localhost/");
            }

            host.Execute("stsadm", "-o", "siteowner", "-url", "http://localhost/", "-ownerlogin", "CONTOSO\\admin");
            host.Execute("user", "CONTOSO\\admin");
            return host;
        }

        private static string WebConfig()
        {
            return File.ReadAllText(Path.Combine(HttpRuntime.AppDomainAppPath, "web.config"));
        }

        private static T FarmProperty<T>(string name)
        {
            object value = SPFarm.Local.Properties[name];
            return value == null ? default(T) : (T)value;
        }

        private static bool SetFarmProperty(string name, object value)
        {
            SPFarm.Local.Properties[name] = value;
            SPFarm.Local.Update();
            return true;
        }

        private static HKBLocalConfig Config()
        {
            SPWeb web = new SPSite("http://localhost/").RootWeb;
            return HKBLocalConfig.GetConfig(web.Site.ID, web.ID);
        }

        /// <summary>Whether the user (anonymous for null) may comment articles when the mode is set.</summary>
        private static bool Comment(HKBLocalConfig config, string login, HKBCommentPermissionsMode mode)
        {
            HttpContext.Current = new HttpContext(new HttpRequest(string.Empty, "http://localhost/", string.Empty), new HttpResponse(TextWriter.Null));
            HttpContext.Current.User = login == null ? null : new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity(login, "NTLM"), new string[0]);
            config.CommentPermissions = mode;
            return config.CanCurrentUserCommentArticles(SPContext.Current);
        }

        /// <summary>The statistics rows and the view count of article 1.</summary>
        private static string Views()
        {
            SPList statistics = new SPSite("http://localhost/").RootWeb.Lists["HKBStatistics"];
            return statistics.ItemCount + "|" + string.Join(",", statistics.Items.Cast<SPListItem>().Select(i => i["ViewCount"]));
        }

        /// <summary>The titles of the articles the query finds for the user (anonymous for null).</summary>
        private static string Search(string query, string login)
        {
            HttpContext.Current = new HttpContext(new HttpRequest(string.Empty, "http://localhost/", string.Empty), new HttpResponse(TextWriter.Null));
            HttpContext.Current.User = login == null ? null : new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity(login, "NTLM"), new string[0]);
            HarePoint.KnowledgeBase.Data.HKBArticleInfoCollection found = (HarePoint.KnowledgeBase.Data.HKBArticleInfoCollection)new ArticleSearcher(Config()).SearchItems(SPContext.Current.Web, query);
            return string.Join(",", found.Select(a => a.Title).OrderBy(t => t));
        }
    }
}
