using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.SharePoint;
using SPHost;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// Part 008, HarePoint Knowledge Base, its users' jobs through its pages as readers, editors and administrators
    /// use them: categories, article lists, reading, comments and ratings, export, authoring, search, templates, the
    /// client web part and the home-page lists.
    /// </summary>
    public class KnowledgeBasePagesTests
    {
        private const string Layouts = "/_layouts/15/HarePoint/KnowledgeBase/";
        private const string Main = "ctl00$PlaceHolderMain$";
        private const string Edit = Main + "articleEdit$";
        private const string Details = Main + "articleDetails$";

        [Fact]
        public void CategoriesAreCreatedEditedBrowsedAndDeletedUnlessInUse()
        {
            Host host = KnowledgeBase();
            Assert.Contains("Articles.aspx?HkbCategoryID=1", NewCategory(host, "Networking"));
            NewCategory(host, "Printers");
            NewCategory(host, string.Empty);
            Assert.Equal(2, host.Run(() => Web().Lists["HKBCategory"].ItemCount));

            host.Execute("get", Layouts + "CategoryEdit.aspx?HkbCategoryID=2");
            Assert.Contains("value=\"Printers\"", host.Execute("get", Layouts + "CategoryEdit.aspx?HkbCategoryID=2"));
            host.Execute("post", Layouts + "CategoryEdit.aspx?HkbCategoryID=2", Main + "categoryEdit$ctl06=Printing", Main + "categoryEdit$buttonSave=Save");
            NewArticle(host, "VPN", "0", "vpn");

            string tree = host.Execute("get", Layouts + "Categories.aspx");
            Assert.Contains(">Networking (1)</a>", tree);
            Assert.Contains(">Printing (0)</a>", tree);

            Assert.Contains("The category Networking has 1 articles and cannot be deleted.", host.Execute("get", Layouts + "CategoryDelete.aspx?HkbCategoryID=1"));
            Assert.Contains("Delete the category Printing?", host.Execute("get", Layouts + "CategoryDelete.aspx?HkbCategoryID=2"));
            Assert.Contains("Categories.aspx", host.Execute("post", Layouts + "CategoryDelete.aspx?HkbCategoryID=2", Main + "categoryDelete$buttonDelete=Delete"));
            Assert.Equal(1, host.Run(() => Web().Lists["HKBCategory"].ItemCount));

            host.Execute("user", "CONTOSO\\reader");
            Assert.Contains("403 Forbidden", host.Execute("get", Layouts + "CategoryNew.aspx"));
            Assert.Contains("403 Forbidden", host.Execute("get", Layouts + "CategoryDelete.aspx?HkbCategoryID=1"));
        }

        [Fact]
        public void ArticlesAreListedByCategoryAndByTagAsTheReaderMaySeeThem()
        {
            Host host = KnowledgeBase();
            NewCategory(host, "Networking");
            NewArticle(host, "VPN", "0", "vpn; remote");
            NewArticle(host, "Proxy", "0", "web");
            NewArticle(host, "Draft", "0", "vpn");
            Approve(host, 1);
            Approve(host, 2);

            host.Execute("user", "CONTOSO\\reader");
            string category = host.Execute("get", Layouts + "Articles.aspx?HkbCategoryID=1");
            Assert.Contains("<h1>Articles - Networking</h1>", category);
            Assert.Contains("<b>VPN</b>", category);
            Assert.Contains("<b>Proxy</b>", category);
            Assert.DoesNotContain("Draft", category);

            string tag = host.Execute("get", Layouts + "Articles.aspx?HkbTag=" + Convert.ToBase64String(Encoding.UTF8.GetBytes("vpn")));
            Assert.Contains("<h1>Articles - vpn</h1>", tag);
            Assert.Contains("<b>VPN</b>", tag);
            Assert.DoesNotContain("<b>Proxy</b>", tag);
            Assert.DoesNotContain("<b>VP</b>", host.Execute("get", Layouts + "Articles.aspx?HkbTag=" + Convert.ToBase64String(Encoding.UTF8.GetBytes("vp"))));

            // Its author sees the unapproved article with the role MyPages, as a manager does.
            host.Execute("user", "CONTOSO\\editor");
            Assert.DoesNotContain("Draft", host.Execute("get", Layouts + "Articles.aspx?HkbCategoryID=1"));
            host.Execute("user", "CONTOSO\\admin");
            host.Execute("get", Layouts + "Settings.aspx");
            host.Execute("post", Layouts + "Settings.aspx", Main + "roleMyPages=CONTOSO\\editor", Main + "save=Save");
            host.Execute("user", "CONTOSO\\editor");
            Assert.Contains("Draft [Moderation Status: Pending]", host.Execute("get", Layouts + "Articles.aspx?HkbCategoryID=1"));
        }

        [Fact]
        public void AnArticleShowsItsDetailsAndAttachmentsAndTheAdministratorApprovesRejectsAndDeletesIt()
        {
            Host host = KnowledgeBase();
            NewCategory(host, "Networking");
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "client settings");
            NewArticle(host, "VPN", "0", "vpn", Edit + "attachmentUpload=@" + file);

            string article = host.Execute("get", Layouts + "Article.aspx?HkbArticleID=1");
            Assert.Contains("<h1>VPN [Moderation Status: Pending]</h1>", article);
            Assert.Contains("Category:&nbsp;<a href=\"http://localhost/_layouts/15/HarePoint/KnowledgeBase/Articles.aspx?HkbCategoryID=1\">Networking</a>", article);
            Assert.Contains(">vpn</a>", article);
            Assert.Contains("<p>Open the client.</p>", article);
            Assert.Contains("&nbsp;" + Path.GetFileName(file) + "&nbsp;</a>", article);
            Assert.Contains("<span>editor</span>", article);

            host.Execute("user", "CONTOSO\\admin");
            Assert.Contains("BtnApproveArticle.Click", host.Execute("get", Layouts + "Article.aspx?HkbArticleID=1"));
            Assert.Contains("302 Found", host.Execute("post", Layouts + "Article.aspx?HkbArticleID=1", "__EVENTTARGET=HkbApproveArticle", "__EVENTARGUMENT=1"));
            Assert.Contains("<h1>VPN</h1>", host.Execute("get", Layouts + "Article.aspx?HkbArticleID=1"));

            // The editor's edit of the approved article waits for approval again.
            host.Execute("user", "CONTOSO\\editor");
            host.Execute("get", Layouts + "ArticleEdit.aspx?HkbArticleID=1");
            host.Execute("post", Layouts + "ArticleEdit.aspx?HkbArticleID=1", Edit + "textTitle=VPN client", Edit + "buttonSave=Save");
            host.Execute("user", "CONTOSO\\admin");
            Assert.Contains("<h1>VPN client [Moderation Status: Pending]</h1>", host.Execute("get", Layouts + "Article.aspx?HkbArticleID=1"));
            host.Execute("post", Layouts + "Article.aspx?HkbArticleID=1", "__EVENTTARGET=HkbRejectArticle", "__EVENTARGUMENT=1");
            Assert.Contains("<h1>VPN client [Moderation Status: Denied]</h1>", host.Execute("get", Layouts + "Article.aspx?HkbArticleID=1"));

            Assert.Contains("Location: http://localhost/_layouts/15/HarePoint/KnowledgeBase/Articles.aspx?HkbCategoryID=1", host.Execute("post", Layouts + "Article.aspx?HkbArticleID=1", "__EVENTTARGET=HkbDeleteArticle", "__EVENTARGUMENT=1"));
            Assert.Equal("0|0", host.Run(() => Web().Lists["HKBArticle"].ItemCount + "|" + Web().Lists["HKBAttachment"].ItemCount));
        }

        [Fact]
        public void ReadersCommentAndRateAsTheSettingsAllowAndTheAverageShows()
        {
            Host host = KnowledgeBase();
            NewArticle(host, "VPN", "-1", string.Empty);
            Approve(host, 1);
            Comment(host, "CONTOSO\\reader", "Works fine", "4");
            Comment(host, "CONTOSO\\other", "Too short", "2");
            Comment(host, "CONTOSO\\third", string.Empty, "0");

            string article = host.Execute("get", Layouts + "Article.aspx?HkbArticleID=1");
            Assert.Contains("<h3>Works fine</h3>", article);
            Assert.Contains("<h3>Too short</h3>", article);
            Assert.Contains("title=\"Average rating: 3.00\"", article);
            Assert.Contains("(2 votes)", article);
            Assert.Equal("reader,other", host.Run(() => string.Join(",", Web().Lists["HKBComment"].Items.Cast<SPListItem>().Select(i => new SPFieldLookupValue(i["Author"].ToString()).LookupValue))));

            host.Execute("user", "CONTOSO\\admin");
            host.Execute("get", Layouts + "Settings.aspx");
            host.Execute("post", Layouts + "Settings.aspx", Main + "commentPermissions=Nobody", Main + "save=Save");
            host.Execute("user", "CONTOSO\\reader");
            Assert.DoesNotContain("textComment", host.Execute("get", Layouts + "Article.aspx?HkbArticleID=1"));
        }

        [Fact]
        public void AnArticleIsDownloadedAsPdfMailedAsPdfAndPrinted()
        {
            int port = FreePort();
            string mail = Path.Combine(Path.GetTempPath(), "kb-mail-" + Guid.NewGuid().ToString("N"));
            new SmtpServer.SmtpServer(port, mail).Start();
            Host host = KnowledgeBase(config => config.Replace("<network port=\"2525\" />", "<network port=\"" + port + "\" />"));
            NewArticle(host, "VPN", "-1", string.Empty);

            // A new process of the web application, as after the web.config change, runs with the part's modules.
            host = Host.Start(Path.GetDirectoryName(Environment.GetEnvironmentVariable("SHAREPOINT_FARM_FILE")));
            host.Execute("user", "CONTOSO\\editor");
            string page = host.Execute("get", Layouts + "Article.aspx?HkbArticleID=1");
            Assert.Contains("HkbPrintArticle(s, e)", page);
            Assert.Contains("class=\"ml-print-tag\"", page);
            string pdf = host.Execute("post", Layouts + "Article.aspx?HkbArticleID=1", Details + "ctl17$buttonPdf=PDF");
            Assert.Contains("Content-Type: application/pdf", pdf);
            Assert.Contains("Content-Disposition: attachment;filename=\"VPN.pdf\"", pdf);
            Assert.Contains("%PDF-", pdf);
            Assert.EndsWith("%%EOF", pdf.TrimEnd());

            host.Execute("get", Layouts + "Article.aspx?HkbArticleID=1");
            host.Execute("post", Layouts + "Article.aspx?HkbArticleID=1", "__CALLBACKID=" + Details + "ctl17$callbackPanelArticleInfo", "__CALLBACKPARAM=sendArticleEmail:bob@contoso.local;carol@contoso.local");
            string message = File.ReadAllText(Directory.GetFiles(mail).Single());
            Assert.Contains("To: bob@contoso.local, carol@contoso.local", message);
            Assert.Contains("Subject: HarePoint Knowledge Base: VPN", message);
            Assert.Contains("From: sharepoint@localhost", message);
            Assert.Contains("content-type: application/pdf", message.ToLowerInvariant());
            Assert.Contains("JVBERi0", message);
        }

        [Fact]
        public void EditorsWriteEditCopyAndStartArticlesFromTemplatesThroughTheRibbon()
        {
            Host host = KnowledgeBase();
            NewCategory(host, "Networking");
            NewArticle(host, string.Empty, "0", "vpn");
            Assert.Equal(0, host.Run(() => Web().Lists["HKBArticle"].ItemCount));
            Assert.Contains("Article.aspx?HkbArticleID=1", NewArticle(host, "VPN", "0", "vpn; remote"));
            Assert.Equal("VPN|1;#Networking|;vpn;remote;|<p>Open the client.</p>", host.Run(() => Article(1)));

            host.Execute("user", "CONTOSO\\admin");
            string ribbon = host.Execute("get", Layouts + "Article.aspx?HkbArticleID=1");
            Assert.Contains("openPopupWithSize('http://localhost/_layouts/15/HarePoint/KnowledgeBase/ArticleEdit.aspx?HkbArticleID=1', 'Edit Article', 1024, 768);", ribbon);
            Assert.Contains("openPopup('http://localhost/_layouts/15/HarePoint/KnowledgeBase/ArticleNew.aspx?HkbArticleCopyID=1', 'Copy Article');", ribbon);

            host.Execute("user", "CONTOSO\\editor");
            Assert.Contains("value=\"vpn; remote; \"", host.Execute("get", Layouts + "ArticleEdit.aspx?HkbArticleID=1"));
            host.Execute("post", Layouts + "ArticleEdit.aspx?HkbArticleID=1", Edit + "textTitle=VPN client", Edit + "buttonSave=Save");
            Assert.Equal("VPN client|1;#Networking|;vpn;remote;|<p>Open the client.</p>", host.Run(() => Article(1)));

            Assert.Contains("value=\"VPN client - Copy\"", host.Execute("get", Layouts + "ArticleNew.aspx?HkbArticleCopyID=1"));
            host.Execute("post", Layouts + "ArticleNew.aspx?HkbArticleCopyID=1", Edit + "buttonSave=Save");
            Assert.Equal("VPN client - Copy|1;#Networking|;vpn;remote;|<p>Open the client.</p>", host.Run(() => Article(2)));

            NewTemplate(host, "Howto", "<p>Steps:</p>");
            Assert.Contains("&lt;p&gt;Steps:&lt;/p&gt;", host.Execute("get", Layouts + "ArticleNew.aspx?HkbArticleNewSrcIdParam=1"));
            host.Execute("post", Layouts + "ArticleNew.aspx?HkbArticleNewSrcIdParam=1", Edit + "textTitle=Proxy", Edit + "buttonSave=Save");
            Assert.Equal("Proxy||;howto;|<p>Steps:</p>", host.Run(() => Article(3)));

            host.Execute("user", "CONTOSO\\admin");
            host.Execute("group", "add", "KBEditors");
            host.Execute("group", "adduser", "KBEditors", "CONTOSO\\bob");
            host.Execute("get", Layouts + "Settings.aspx");
            host.Execute("post", Layouts + "Settings.aspx", Main + "roleEditor=CONTOSO\\editor;KBEditors", Main + "save=Save");
            host.Execute("user", "CONTOSO\\bob");
            Assert.StartsWith("200 OK", host.Execute("get", Layouts + "ArticleNew.aspx"));
        }

        [Fact]
        public void SearchPageListsTheArticlesTheQueryFinds()
        {
            Host host = KnowledgeBase();
            NewArticle(host, "VPN", "-1", "network");
            NewArticle(host, "Proxy", "-1", "network");
            NewArticle(host, "Printer", "-1", "office");
            Approve(host, 1);
            Approve(host, 2);
            Approve(host, 3);

            host.Execute("get", Layouts + "ArticlesSearch.aspx");
            Assert.Contains("Enter the words to search for.", host.Execute("post", Layouts + "ArticlesSearch.aspx", Main + "articleSearch$textQuery=", Main + "articleSearch$buttonSearch=Search"));
            string found = host.Execute("post", Layouts + "ArticlesSearch.aspx", Main + "articleSearch$textQuery=tag=network NOT proxy", Main + "articleSearch$buttonSearch=Search");
            Assert.Contains("1 articles found.", found);
            Assert.Contains("<b>VPN</b>", found);
            Assert.DoesNotContain("Printer", found);
        }

        [Fact]
        public void TemplatesAreListedViewedWrittenEditedCopiedTakenFromArticlesAndDeleted()
        {
            Host host = KnowledgeBase();
            NewCategory(host, "Networking");
            NewTemplate(host, "Howto", "<p>Steps:</p>");
            NewTemplate(host, string.Empty, "<p>Nothing</p>");
            NewArticle(host, "VPN", "0", "vpn");

            string list = host.Execute("get", Layouts + "ArticleTemplates.aspx");
            Assert.Contains("<b>Howto</b>", list);
            Assert.Contains("Added on " + DateTime.Now.ToShortDateString(), list);
            Assert.Contains(">editor</a>", list);
            string view = host.Execute("get", Layouts + "ArticleTemplate.aspx?HkbArticleTemplateID=1");
            Assert.Contains("<h1>Howto</h1>", view);
            Assert.Contains("<p>Steps:</p>", view);

            host.Execute("get", Layouts + "ArticleTemplateEdit.aspx?HkbArticleTemplateID=1");
            host.Execute("post", Layouts + "ArticleTemplateEdit.aspx?HkbArticleTemplateID=1", Main + "articleTemplateEdit$ctl06=How to", Main + "articleTemplateEdit$buttonSave=Save");
            Assert.Contains("value=\"How to - Copy\"", host.Execute("get", Layouts + "ArticleTemplateNew.aspx?HkbArticleTemplateCopyID=1"));
            host.Execute("post", Layouts + "ArticleTemplateNew.aspx?HkbArticleTemplateCopyID=1", Main + "articleTemplateNew$buttonSave=Save");
            host.Execute("get", Layouts + "ArticleTemplateNew.aspx?HkbArticleTemplateNewSrcIdParam=1");
            host.Execute("post", Layouts + "ArticleTemplateNew.aspx?HkbArticleTemplateNewSrcIdParam=1", Main + "articleTemplateNew$buttonSave=Save");
            Assert.Equal("How to,How to - Copy,VPN - (template)", host.Run(() => string.Join(",", Web().Lists["HKBArticleTemplate"].Items.Cast<SPListItem>().Select(i => i.Title))));

            host.Execute("get", Layouts + "ArticleTemplate.aspx?HkbArticleTemplateID=2");
            host.Execute("post", Layouts + "ArticleTemplate.aspx?HkbArticleTemplateID=2", "__EVENTTARGET=HkbDeleteArticleTemplate", "__EVENTARGUMENT=2");
            Assert.Equal("How to,VPN - (template)", host.Run(() => string.Join(",", Web().Lists["HKBArticleTemplate"].Items.Cast<SPListItem>().Select(i => i.Title))));

            host.Execute("user", "CONTOSO\\reader");
            Assert.Contains("403 Forbidden", host.Execute("get", Layouts + "ArticleTemplateNew.aspx"));
        }

        [Fact]
        public void ClientWebPartShowsTheKnowledgeBaseOfAnotherWebInItsModes()
        {
            Host host = TestHost.Start();
            host.Execute("stsadm", "-o", "installfeature", "-name", "HarePointKnowledgeBase_WebInstaller", "-force");
            host.Execute("stsadm", "-o", "siteowner", "-url", "http://localhost/", "-ownerlogin", "CONTOSO\\admin");
            host.Execute("user", "CONTOSO\\admin");
            host.Execute("web", "add", "kb", "HarePointKnowledgeBase#0", "Support");
            string id = host.Execute("webpart", "add", "default.aspx", "HarePoint.KnowledgeBase.WebParts.HarePointKnowledgeBaseClientWebPart, HarePoint.KnowledgeBase").Split(' ')[2];
            Assert.Contains("The web at the Knowledge Base web URL is not a Knowledge Base site.", host.Execute("get", "/default.aspx"));

            Assert.Contains("Knowledge Base web URL", host.Execute("get", "/default.aspx?MSOTlPn_SelectedWpId=" + id));
            host.Execute("post", "/default.aspx?MSOTlPn_SelectedWpId=" + id, Main + "KbWebUrl=http://localhost/kb", Main + "MSOTlPn_OK=OK");
            host.Execute("get", "/kb" + Layouts + "Settings.aspx");
            host.Execute("post", "/kb" + Layouts + "Settings.aspx", Main + "roleEditor=CONTOSO\\admin", Main + "save=Save");

            string kb = "&HkbWebUrl=" + Convert.ToBase64String(Encoding.UTF8.GetBytes("http://localhost/kb"));
            string form = host.Execute("get", "/default.aspx?HkbClientMode=CategoryNew" + kb);
            host.Execute("post", "/default.aspx?HkbClientMode=CategoryNew" + kb, Field(form, "ctl06") + "=Networking", Field(form, "buttonSave") + "=Save");
            form = host.Execute("get", "/default.aspx?HkbClientMode=ArticleNew" + kb);
            Assert.Contains("default.aspx?HkbClientMode=ArticleDetails&HkbArticleID=1", host.Execute("post", "/default.aspx?HkbClientMode=ArticleNew" + kb, Field(form, "textTitle") + "=VPN", Field(form, "comboCategory") + "=0", Field(form, "htmlEditorContent") + "=<p>Open the client.</p>", Field(form, "buttonSave") + "=Save"));
            string categories = host.Execute("get", "/default.aspx");
            Assert.Contains("id=\"ctl00_PlaceHolderMain_" + id + "\"", categories);
            Assert.Contains("default.aspx?HkbClientMode=ArticlesList&amp;HkbCategoryID=1&amp;HkbWebUrl=", categories);
            Assert.Contains(">Networking (1)</a>", categories);

            string article = host.Execute("get", "/default.aspx?HkbClientMode=ArticleDetails&HkbArticleID=1" + kb);
            Assert.Contains("<h1>VPN [Moderation Status: Pending]</h1>", article);
            Assert.Contains("<p>Open the client.</p>", article);
        }

        [Fact]
        public void HomePageListsShowTheTopRatedMostViewedAndRecentlyAddedArticles()
        {
            Host host = KnowledgeBase();
            NewArticle(host, "VPN", "-1", string.Empty);
            NewArticle(host, "Proxy", "-1", string.Empty);
            NewArticle(host, "Printer", "-1", string.Empty);
            Approve(host, 1);
            Approve(host, 2);
            Approve(host, 3);
            NewArticle(host, "Draft", "-1", string.Empty);
            Comment(host, "CONTOSO\\reader", "Good", "2");
            Comment(host, "CONTOSO\\reader", "Better", "5", 2);

            Host browser = Host.Start(Path.GetDirectoryName(Environment.GetEnvironmentVariable("SHAREPOINT_FARM_FILE")));
            browser.Execute("user", "CONTOSO\\reader");
            browser.Execute("get", Layouts + "Article.aspx?HkbArticleID=3");
            browser.Execute("get", Layouts + "Article.aspx?HkbArticleID=3");
            Thread.Sleep(2500);

            // The draft waits for approval: its author's and the approvers' only, the reader neither opens it nor sees it added.
            Assert.DoesNotContain("<h1>Draft", browser.Execute("get", Layouts + "Article.aspx?HkbArticleID=4"));
            Assert.DoesNotContain("Draft", browser.Execute("get", Layouts + "Categories.aspx"));

            browser.Execute("user", "CONTOSO\\editor");
            string home = browser.Execute("get", Layouts + "Categories.aspx");
            string[] lists = home.Split(new[] { "Top Rated Articles", "Most Viewed Articles", "Recently Added Articles" }, StringSplitOptions.None);
            Assert.Matches("(?s)Proxy.*VPN", lists[1]);
            Assert.Matches("(?s)Printer.*", lists[2]);
            Assert.Matches("(?s)Printer.*Proxy.*VPN", lists[3]);
        }

        /// <summary>
        /// A host with the Knowledge Base on the root web: CONTOSO\admin its site and Knowledge Base administrator,
        /// CONTOSO\editor its editor (set on the settings page); the editor signed in.
        /// </summary>
        private static Host KnowledgeBase(Func<string, string> editWebConfig = null)
        {
            Host host = editWebConfig == null ? TestHost.Start() : TestHost.Start(editWebConfig);
            host.Execute("stsadm", "-o", "installfeature", "-name", "HarePointKnowledgeBase_WebInstaller", "-force");
            host.Execute("stsadm", "-o", "activatefeature", "-name", "HarePointKnowledgeBase_WebInstaller", "-url", "http://localhost/");
            host.Execute("stsadm", "-o", "siteowner", "-url", "http://localhost/", "-ownerlogin", "CONTOSO\\admin");
            host.Execute("user", "CONTOSO\\admin");
            host.Execute("get", Layouts + "Settings.aspx");
            host.Execute("post", Layouts + "Settings.aspx", Main + "roleAdministrator=CONTOSO\\admin", Main + "roleEditor=CONTOSO\\editor", Main + "save=Save");
            host.Execute("user", "CONTOSO\\editor");
            return host;
        }

        private static string NewCategory(Host host, string title)
        {
            host.Execute("get", Layouts + "CategoryNew.aspx");
            return host.Execute("post", Layouts + "CategoryNew.aspx", Main + "categoryNew$ctl06=" + title, Main + "categoryNew$ctl12=About " + title, Main + "categoryNew$buttonSave=Save");
        }

        /// <summary>Writes an article (category: the index of the combo's option, -1 for none) and returns the page's answer.</summary>
        private static string NewArticle(Host host, string title, string category, string tags, params string[] fields)
        {
            host.Execute("get", Layouts + "ArticleNew.aspx");
            return host.Execute(new[] { "post", Layouts + "ArticleNew.aspx", Edit + "textTitle=" + title, Edit + "comboCategory=" + category, Edit + "htmlEditorSummary=<p>About " + title + "</p>", Edit + "htmlEditorContent=<p>Open the client.</p>", Edit + "textTags=" + tags, Edit + "buttonSave=Save" }.Concat(fields).ToArray());
        }

        private static void NewTemplate(Host host, string title, string content)
        {
            host.Execute("get", Layouts + "ArticleTemplateNew.aspx");
            host.Execute("post", Layouts + "ArticleTemplateNew.aspx", Main + "articleTemplateNew$ctl06=" + title, Main + "articleTemplateNew$htmlEditorContent=" + content, Main + "articleTemplateNew$ctl28=howto", Main + "articleTemplateNew$buttonSave=Save");
        }

        private static void Approve(Host host, int id)
        {
            host.Execute("user", "CONTOSO\\admin");
            host.Execute("get", Layouts + "Article.aspx?HkbArticleID=" + id);
            host.Execute("post", Layouts + "Article.aspx?HkbArticleID=" + id, "__EVENTTARGET=HkbApproveArticle", "__EVENTARGUMENT=" + id);
            host.Execute("user", "CONTOSO\\editor");
        }

        private static void Comment(Host host, string login, string text, string rating, int article = 1)
        {
            host.Execute("user", login);
            host.Execute("get", Layouts + "Article.aspx?HkbArticleID=" + article);
            host.Execute("post", Layouts + "Article.aspx?HkbArticleID=" + article, Details + "ctl27$textComment=" + text, Details + "ctl27$ratingControlComments=" + rating, Details + "ctl27$buttonPost=Post");
            host.Execute("user", "CONTOSO\\editor");
        }

        private static SPWeb Web()
        {
            return new SPSite("http://localhost/").RootWeb;
        }

        private static string Article(int id)
        {
            SPListItem item = Web().Lists["HKBArticle"].GetItemById(id);
            return string.Join("|", item.Title, item["ArticleCategory"], item["ArticleTagsString"], item["ArticleContent"]);
        }

        /// <summary>The name of the page's form field whose name ends with $SUFFIX.</summary>
        private static string Field(string page, string suffix)
        {
            return System.Text.RegularExpressions.Regex.Match(page, "name=\"([^\"]*\\$" + suffix + ")\"").Groups[1].Value;
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
