// The host example: stand-in for what SharePoint's own programs do around the parts (IIS front end, stsadm).
// ASP.NET runs in-process on the web root; every verb runs inside that web app domain, so pages and admin verbs
// see the same farm.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.Security;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.StsAdmin;

namespace SPHost
{
    public class Host : MarshalByRefObject
    {
        private readonly List<HttpCookie> cookies = new List<HttpCookie>();
        private string lastPage = string.Empty;
        private string lastPath;

        /// <summary>
        /// Created by ASP.NET in the web app domain: the saved farm, or a new one with one site collection and
        /// Central Administration's.
        /// </summary>
        public Host()
        {
            // Mono finds its facades (netstandard) for references only: web.config's assemblies, which ASP.NET's
            // handler parser (.asmx, .ashx) loads by name, are looked for there too.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                string facade = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "Facades", new System.Reflection.AssemblyName(e.Name).Name + ".dll");
                return File.Exists(facade) ? System.Reflection.Assembly.LoadFrom(facade) : null;
            };
            HostingEnvironment.RegisterVirtualPathProvider(new WebPageProvider());
            SPSiteCollection sites = SPWebService.ContentService.WebApplications.First().Sites;
            if (sites.Count == 0)
            {
                sites.Add("/", "Team Site", string.Empty, 1033, "STS#0", "SHAREPOINT\\system", "System Account", string.Empty);
            }

            sites = SPAdministrationWebApplication.Local.Sites;
            if (sites.Count == 0)
            {
                sites.Add("/", "Central Administration", string.Empty, 1033, "CENTRALADMIN#0", "SHAREPOINT\\system", "System Account", string.Empty);
            }
        }

        /// <summary>The login of the user the next requests come from; null for anonymous.</summary>
        internal static string Login { get; private set; }

        /// <summary>The web whose forms the list verbs use (`web open`): the site's root web unless another is opened.</summary>
        private static string WebUrl = "http://localhost/";

        /// <summary>What a host process's web application id ends with, before its process id.</summary>
        private const string ProcessMark = "-sphost";

        /// <summary>The end of the web application's id in this host process (and of its assemblies' shadow copies' folder).</summary>
        private static readonly string ProcessSuffix = ProcessMark + System.Diagnostics.Process.GetCurrentProcess().Id;

        /// <summary>
        /// Starts ASP.NET on the web root and returns the host inside it. Each host process compiles the pages and
        /// shadow-copies the assemblies into folders of its own (ASP.NET names them after the application's id, and a
        /// new application of the same id clears them); the shadow copies of host processes that have ended without
        /// Stop (a `serve` stopped) go.
        /// </summary>
        public static Host Start(string webRoot)
        {
            Environment.SetEnvironmentVariable("MONO_MANAGED_WATCHER", "disabled");
            Environment.SetEnvironmentVariable("__MONO_DOMAIN_ID_SUFFIX", ProcessSuffix);
            foreach (string folder in Directory.GetDirectories(Path.GetTempPath(), Environment.UserName + "-temp-aspnet-*").SelectMany(d => Directory.GetDirectories(d, "*" + ProcessMark + "*")))
            {
                try
                {
                    if (!Directory.Exists("/proc/" + folder.Substring(folder.LastIndexOf(ProcessMark) + ProcessMark.Length)))
                    {
                        Directory.Delete(folder, true);
                    }
                }
                catch (DirectoryNotFoundException)
                {
                    // Another host starting beside this one deleted it.
                }
            }

            return (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", webRoot);
        }

        /// <summary>The folders of the pages this web application compiled and of its assemblies' shadow copies.</summary>
        public string[] TemporaryFiles
        {
            get { return new[] { HttpRuntime.CodegenDir, Path.Combine(AppDomain.CurrentDomain.SetupInformation.CachePath, AppDomain.CurrentDomain.SetupInformation.ApplicationName) }; }
        }

        /// <summary>
        /// Ends the web application as IIS does on shutdown: its modules are disposed and its app domain unloaded. The
        /// call returns when the unload ends it (AppDomainUnloadedException), so that the process does not exit while
        /// the domain is half unloaded.
        /// </summary>
        public void Stop()
        {
            HostingEnvironment.InitiateShutdown();
            Thread.Sleep(Timeout.Infinite);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>Runs a code in the web app domain (for callers in-process, such as tests); the farm is saved after it, as after a verb.</summary>
        public T Run<T>(Func<T> code)
        {
            try
            {
                FarmData.Refresh();
                return code();
            }
            finally
            {
                SPFarm.Local.Update();
            }
        }

        /// <summary>Runs one verb with its arguments and returns what it prints.</summary>
        public string Execute(params string[] words)
        {
            try
            {
                FarmData.Refresh();
                return Verb(words);
            }
            catch (Exception ex)
            {
                return "Error: " + ex.Message + Environment.NewLine;
            }
            finally
            {
                SPFarm.Local.Update();
            }
        }

        private string Verb(string[] words)
        {
            string[] args = words.Skip(1).ToArray();
            switch (words.Length > 0 ? words[0] : string.Empty)
            {
                case "run":
                    return string.Concat(File.ReadAllLines(args[0]).Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("#")).Select(l => Execute(Split(l))));
                case "serve":
                    return Serve(args.Length > 0 ? int.Parse(args[0]) : 8080);
                case "get":
                    return Request("GET", args[0], null);
                case "post":
                    return Request("POST", args[0], args.Skip(1));
                case "user":
                    Login = args.Length > 0 ? args[0] : null;
                    return string.Format("user: {0}{1}", Login ?? "anonymous", Environment.NewLine);
                case "stsadm":
                    return Stsadm(args);
                case "securestore":
                    Microsoft.Office.SecureStoreService.Server.SecureStoreProvider.SetTargetApplication(args[1], args[2]);
                    return string.Format("secure store target application {0} set{1}", args[1], Environment.NewLine);
                case "membership":
                    MembershipCreateStatus status;
                    Membership.Provider.CreateUser(args[1], args[2], args.Length > 3 ? args[3] : null, null, null, true, null, out status);
                    return string.Format("membership user {0}: {1}{2}", args[1], status, Environment.NewLine);
                case "timer":
                    return Timer(args.FirstOrDefault());
                case "alerts":
                    return SPAlertEngine.Run();
                case "list":
                case "item":
                case "alert":
                case "field":
                case "group":
                case "property":
                case "webpart":
                case "web":
                case "workflow":
                case "file":
                    return AsUser(() => Lists(words));
                case "termstore":
                    return AsUser(() => TermStore(words));
                default:
                    return "Verbs: run FILE | serve [PORT] | get URL | post URL name=value... | user [LOGIN] | stsadm -o OPERATION ... | timer [JOBNAME] | alerts"
                        + " | list add TITLE [TEMPLATE] | field add LIST NAME [TYPE [LOOKUPLIST]] | file add URL PATH | item add LIST Field=Value... | item update LIST ID Field=Value... | item delete LIST ID"
                        + " | alert LIST [Immediate|Daily|Weekly] | group add NAME | group adduser GROUP LOGIN | property set KEY VALUE | webpart add PAGE TYPE [ZONE] | web add URL TEMPLATE [TITLE] | web open [URL]"
                        + " | workflow add LIST|- TEMPLATE NAME [CONTENTTYPE] | workflow start LIST|- ID NAME"
                        + " | membership add LOGIN PASSWORD [EMAIL] | securestore set APPID KEY | termstore group NAME | termstore import GROUP CSVPATH" + Environment.NewLine;
            }
        }

        /// <summary>
        /// SharePoint's own forms on the site's root web (or the web opened with `web open URL`), as the current user:
        /// a new list, a new column, an item's new, edit and delete forms, "Alert me" on a list, people and groups, the
        /// site's property bag, a web part added to a page's zone (from the web part gallery: its type, with its
        /// default property values), and
        /// "New site" (a subsite from a site template, NAME#CONFIGURATION of the webtemp files), a list's, a list content
        /// type's or the web's (-) "Workflow settings" (adding a template's association, with the task list Tasks and the history list
        /// Workflow History, created where missing) and an item's "Workflows" page (starting one of the list's or the
        /// item's content type's on item ID; a site workflow with -).
        /// </summary>
        private static string Lists(string[] words)
        {
            SPWeb web = new SPSite(WebUrl).OpenWeb();
            switch (words[0] + " " + words[1])
            {
                case "web open":
                    WebUrl = new Uri(new Uri("http://localhost/"), words.Length > 2 ? words[2] : "/").AbsoluteUri;
                    return string.Format("web {0}{1}", new SPSite(WebUrl).OpenWeb().Url, Environment.NewLine);
                case "workflow add":
                    SPList tasks = web.Lists.TryGetList("Tasks") ?? web.Lists[web.Lists.Add("Tasks", string.Empty, web.ListTemplates["Tasks"])];
                    SPList history = web.Lists.TryGetList("Workflow History") ?? web.Lists[web.Lists.Add("Workflow History", string.Empty, web.ListTemplates["Workflow History"])];
                    Microsoft.SharePoint.Workflow.SPWorkflowTemplate template = web.WorkflowTemplates.GetTemplateByName(words[3], System.Globalization.CultureInfo.CurrentCulture);
                    if (template == null)
                    {
                        throw new SPException(string.Format("The workflow template {0} is not available on this site.", words[3]));
                    }

                    Microsoft.SharePoint.Workflow.SPWorkflowAssociation association = words[2] == "-"
                        ? web.WorkflowAssociations.Add(Microsoft.SharePoint.Workflow.SPWorkflowAssociation.CreateWebAssociation(template, words[4], tasks, history))
                        : words.Length > 5
                        ? web.Lists[words[2]].ContentTypes[words[5]].WorkflowAssociations.Add(Microsoft.SharePoint.Workflow.SPWorkflowAssociation.CreateListContentTypeAssociation(template, words[4], tasks, history))
                        : web.Lists[words[2]].WorkflowAssociations.Add(Microsoft.SharePoint.Workflow.SPWorkflowAssociation.CreateListAssociation(template, words[4], tasks, history));
                    return string.Format("workflow association {0} ({1}){2}", association.Name, association.Id, Environment.NewLine);
                case "workflow start":
                    SPListItem item = words[2] == "-" ? null : web.Lists[words[2]].GetItemById(int.Parse(words[3]));
                    Microsoft.SharePoint.Workflow.SPWorkflowAssociation started = (item == null ? web.WorkflowAssociations : item.ParentList.WorkflowAssociations).GetAssociationByName(words[4], System.Globalization.CultureInfo.CurrentCulture)
                        ?? item.ContentType.WorkflowAssociations.GetAssociationByName(words[4], System.Globalization.CultureInfo.CurrentCulture);
                    Microsoft.SharePoint.Workflow.SPWorkflow workflow = web.Site.WorkflowManager.StartWorkflow(item, started, string.Empty);
                    return string.Format("workflow {0} {1}{2}", workflow.InstanceId, workflow.InternalState, Environment.NewLine);
                case "web add":
                    SPWeb created = web.Webs.Add(words[2], words.Length > 4 ? words[4] : words[2], string.Empty, web.Language, words[3], false, false);
                    return string.Format("web {0}{1}", created.Url, Environment.NewLine);
                case "list add":
                    Guid id = web.Lists.Add(words[2], string.Empty, web.ListTemplates[words.Length > 3 ? words[3] : "Custom List"]);
                    return string.Format("list {0} ({1}){2}", words[2], id, Environment.NewLine);
                case "file add":
                    string[] path = words[2].Split('/');
                    for (int depth = 2; depth < path.Length; depth++)
                    {
                        web.Folders.Add(string.Join("/", path.Take(depth)));
                    }

                    SPFile uploaded = web.GetFolder(string.Join("/", path.Take(path.Length - 1))).Files.Add(path.Last(), System.IO.File.ReadAllBytes(words[3]), true);
                    return string.Format("file {0} added{1}", uploaded.ServerRelativeUrl, Environment.NewLine);
                case "item add":
                    return Save(web.Lists[words[2]].AddItem(), words.Skip(3));
                case "item update":
                    return Save(web.Lists[words[2]].GetItemById(int.Parse(words[3])), words.Skip(4));
                case "item delete":
                    web.Lists[words[2]].GetItemById(int.Parse(words[3])).Delete();
                    return string.Format("item {0} deleted{1}", words[3], Environment.NewLine);
                case "field add":
                    string lookupList = words.Length > 5 ? string.Format(" List=\"{0:B}\" ShowField=\"Title\"", web.Lists[words[5]].ID) : string.Empty;
                    web.Lists[words[2]].Fields.AddFieldAsXml(string.Format("<Field Name=\"{0}\" DisplayName=\"{0}\" Type=\"{1}\"{2} />", words[3], words.Length > 4 ? words[4] : "Text", lookupList));
                    return string.Format("field {0} added{1}", words[3], Environment.NewLine);
                case "group add":
                    web.SiteGroups.Add(words[2], web.CurrentUser, null, string.Empty);
                    return string.Format("group {0} ({1}){2}", words[2], web.SiteGroups[words[2]].ID, Environment.NewLine);
                case "group adduser":
                    SPUser member = web.EnsureUser(words[3]);
                    web.SiteGroups[words[2]].AddUser(member);
                    return string.Format("user {0} ({1}) in {2}{3}", member.LoginName, member.ID, words[2], Environment.NewLine);
                case "webpart add":
                    System.Web.UI.WebControls.WebParts.WebPart webPart = (System.Web.UI.WebControls.WebParts.WebPart)Activator.CreateInstance(Type.GetType(words[3], true));
                    web.GetFile(words[2]).GetLimitedWebPartManager(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared).AddWebPart(webPart, words.Length > 4 ? words[4] : "Main", 0);
                    return string.Format("web part {0} added to {1}{2}", webPart.ID, words[2], Environment.NewLine);
                case "property set":
                    web.SetProperty(words[2], words[3]);
                    web.Update();
                    return string.Format("property {0} set{1}", words[2], Environment.NewLine);
                default:
                    SPList list = web.Lists[words[1]];
                    SPAlertFrequency frequency = words.Length > 2 ? (SPAlertFrequency)Enum.Parse(typeof(SPAlertFrequency), words[2], true) : SPAlertFrequency.Immediate;
                    web.CurrentUser.Alerts.Add(list, SPEventType.All, frequency);
                    return string.Format("alert on {0} ({1}) for {2}{3}", list.Title, frequency, web.CurrentUser.LoginName, Environment.NewLine);
            }
        }

        /// <summary>
        /// The Term Store Management Tool on the farm's term store: "New Group", and "Import Term Set" into a group from a
        /// CSV file of SharePoint's import format (Term Set Name, Term Set Description, LCID, Available for Tagging, Term
        /// Description, Level 1 Term ... Level 7 Term; the term set's name and description on the first row, a term a row
        /// under the terms named before it).
        /// </summary>
        private static string TermStore(string[] words)
        {
            Microsoft.SharePoint.Taxonomy.TermStore store = new Microsoft.SharePoint.Taxonomy.TaxonomySession(new SPSite(WebUrl)).DefaultSiteCollectionTermStore;
            if (words[1] == "group")
            {
                Microsoft.SharePoint.Taxonomy.Group created = store.CreateGroup(words[2]);
                store.CommitAll();
                return string.Format("term group {0} ({1}){2}", created.Name, created.Id, Environment.NewLine);
            }

            Microsoft.SharePoint.Taxonomy.Group group = store.Groups.First(g => g.Name == words[2]);
            string[][] rows = File.ReadAllLines(words[3]).Skip(1).Where(l => l.Trim().Length > 0)
                .Select(l => Regex.Matches(l, "(?<=^|,)(\"(?:[^\"]|\"\")*\"|[^,]*)").Cast<Match>().Select(m => m.Groups[1].Value.Trim('"').Replace("\"\"", "\"")).ToArray()).ToArray();
            Microsoft.SharePoint.Taxonomy.TermSet set = group.CreateTermSet(rows[0][0], store.DefaultLanguage);
            set.Description = rows[0][1];
            foreach (string[] row in rows)
            {
                Microsoft.SharePoint.Taxonomy.TermSetItem parent = set;
                for (int level = 5; level < row.Length && row[level].Length > 0; level++)
                {
                    parent = parent.Terms.FirstOrDefault(t => t.Name == row[level]) ?? parent.CreateTerm(row[level], store.DefaultLanguage);
                }

                parent.IsAvailableForTagging = !string.Equals(row[3], "False", StringComparison.OrdinalIgnoreCase);
            }

            store.CommitAll();
            return string.Format("term set {0} ({1}) in {2}{3}", set.Name, set.Id, group.Name, Environment.NewLine);
        }

        private static string Save(SPListItem item, IEnumerable<string> fields)
        {
            foreach (string field in fields)
            {
                // As SharePoint's form, a date, number or yes/no value is converted to its field's type.
                int split = field.IndexOf('=');
                string name = field.Substring(0, split), value = field.Substring(split + 1);
                SPField typed = item.Fields.ContainsField(name) ? item.Fields.GetField(name) : null;
                bool converted = typed != null && value.Length > 0 && new[] { SPFieldType.DateTime, SPFieldType.Number, SPFieldType.Integer, SPFieldType.Boolean }.Contains(typed.Type);
                item[name] = converted ? typed.GetFieldValue(value) : value;
            }

            item.Update();
            return string.Format("item {0} saved{1}", item.ID, Environment.NewLine);
        }

        /// <summary>Runs the code in a request of the current user (or anonymous), as SharePoint's own forms would.</summary>
        private static string AsUser(Func<string> code)
        {
            HttpContext context = HttpContext.Current;
            HttpContext.Current = new HttpContext(new HttpRequest(string.Empty, "http://localhost/", string.Empty), new HttpResponse(TextWriter.Null));
            if (Login != null)
            {
                HttpContext.Current.User = new GenericPrincipal(new GenericIdentity(Login, "NTLM"), new string[0]);
            }

            try
            {
                return code();
            }
            finally
            {
                HttpContext.Current = context;
            }
        }

        /// <summary>Splits a script line into words; double quotes keep spaces.</summary>
        public static string[] Split(string line)
        {
            return Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
        }

        /// <summary>
        /// One request, with the cookies earlier responses set (as a browser keeps them); a post back to the last page (a response with a form) carries its form's values (hidden and text
        /// fields, checked boxes, the selected options, text areas; no buttons), as a browser would, and the given fields.
        /// A field NAME=@PATH posts the file at PATH, as a file input does (multipart/form-data); a NAME alone leaves the
        /// field out (a box the user unchecks).
        /// </summary>
        private string Request(string method, string url, IEnumerable<string> fields)
        {
            byte[] body = null;
            string contentType = "application/x-www-form-urlencoded";
            Uri address = new Uri(new Uri("http://localhost/"), url);
            if (fields != null)
            {
                Dictionary<string, string[]> form = FormValues(address.PathAndQuery == lastPath ? lastPage : string.Empty);
                // A field given again adds a value, as the options chosen in a list of several choices are posted.
                HashSet<string> given = new HashSet<string>();
                foreach (string field in fields)
                {
                    int split = field.IndexOf('=');
                    if (split < 0)
                    {
                        form.Remove(field);
                        continue;
                    }

                    string name = field.Substring(0, split);
                    form[name] = (given.Add(name) ? new string[0] : form[name]).Concat(new[] { field.Substring(split + 1) }).ToArray();
                }

                List<KeyValuePair<string, string>> values = form.SelectMany(f => f.Value.Select(v => new KeyValuePair<string, string>(f.Key, v))).ToList();
                body = Encoding.UTF8.GetBytes(string.Join("&", values.Select(f => HttpUtility.UrlEncode(f.Key) + "=" + HttpUtility.UrlEncode(f.Value))));
                if (values.Any(v => v.Value.StartsWith("@")))
                {
                    string boundary = Guid.NewGuid().ToString("N");
                    contentType = "multipart/form-data; boundary=" + boundary;
                    body = Multipart(values, boundary);
                }
            }

            string cookie = string.Join("; ", cookies.Where(c => address.AbsolutePath.StartsWith(c.Path, StringComparison.OrdinalIgnoreCase)).Select(c => c.Name + "=" + c.Value));
            WorkerRequest request = new WorkerRequest(method, address, body, body != null ? contentType : null, cookie).Process();
            foreach (string setCookie in request.Headers.Where(h => string.Equals(h.Key, "Set-Cookie", StringComparison.OrdinalIgnoreCase)).Select(h => h.Value))
            {
                Keep(setCookie);
            }

            string page = Encoding.UTF8.GetString(request.Body);
            if (page.Contains("<form"))
            {
                lastPage = page;
                lastPath = address.PathAndQuery;
            }

            StringBuilder output = new StringBuilder();
            output.AppendFormat("{0} {1}", request.Status, request.StatusDescription).AppendLine();
            foreach (KeyValuePair<string, string> header in request.Headers)
            {
                output.AppendFormat("{0}: {1}", header.Key, header.Value).AppendLine();
            }

            return output.AppendLine().AppendLine(page).ToString();
        }

        /// <summary>Keeps a cookie the response sets, as a browser does (an expired one is removed).</summary>
        private void Keep(string setCookie)
        {
            string[] parts = setCookie.Split(';').Select(p => p.Trim()).ToArray();
            int split = parts[0].IndexOf('=');
            HttpCookie cookie = new HttpCookie(parts[0].Substring(0, split), parts[0].Substring(split + 1)) { Path = "/" };
            foreach (string part in parts.Skip(1).Where(p => p.Contains("=")))
            {
                string value = part.Substring(part.IndexOf('=') + 1);
                if (part.StartsWith("path=", StringComparison.OrdinalIgnoreCase))
                {
                    cookie.Path = value;
                }
                else if (part.StartsWith("expires=", StringComparison.OrdinalIgnoreCase))
                {
                    cookie.Expires = DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                }
            }

            cookies.RemoveAll(c => c.Name == cookie.Name && c.Path == cookie.Path);
            if (cookie.Expires == DateTime.MinValue || cookie.Expires > DateTime.Now)
            {
                cookies.Add(cookie);
            }
        }

        /// <summary>
        /// The values a browser submits with the page's form, buttons left out: a drop-down list's selected option (its
        /// first when none is), a list box's or a list of several choices' selected options (none when none is).
        /// </summary>
        private static Dictionary<string, string[]> FormValues(string page)
        {
            Dictionary<string, string[]> form = new Dictionary<string, string[]>();
            foreach (Match input in Regex.Matches(page, "<input[^>]*>", RegexOptions.IgnoreCase))
            {
                string type = (Attribute(input.Value, "type") ?? "text").ToLowerInvariant();
                string name = Attribute(input.Value, "name");
                if (name != null && !form.ContainsKey(name) && (new[] { "hidden", "text", "password" }.Contains(type) || (new[] { "checkbox", "radio" }.Contains(type) && Regex.IsMatch(input.Value, "\\bchecked\\b"))))
                {
                    form[name] = new[] { Attribute(input.Value, "value") ?? (type == "checkbox" || type == "radio" ? "on" : string.Empty) };
                }
            }

            foreach (Match area in Regex.Matches(page, "<textarea[^>]*>(.*?)</textarea>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                form[Attribute(area.Value, "name")] = new[] { HttpUtility.HtmlDecode(Regex.Replace(area.Groups[1].Value, "^\\r?\\n", string.Empty)) };
            }

            foreach (Match select in Regex.Matches(page, "(<select[^>]*>)(.*?)</select>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                Match[] options = Regex.Matches(select.Groups[2].Value, "<option[^>]*>", RegexOptions.IgnoreCase).Cast<Match>().ToArray();
                int size;
                bool listBox = Regex.IsMatch(select.Groups[1].Value, "\\bmultiple\\b") || (int.TryParse(Attribute(select.Groups[1].Value, "size"), out size) && size > 1);
                Match[] selected = options.Where(o => Regex.IsMatch(o.Value, "\\bselected\\b")).ToArray();
                if (Attribute(select.Value, "name") != null)
                {
                    form[Attribute(select.Value, "name")] = (listBox ? selected : selected.Concat(options).Take(1)).Select(o => Attribute(o.Value, "value")).ToArray();
                }
            }

            return form;
        }

        /// <summary>A multipart/form-data body of the fields; a value @PATH is the file at PATH.</summary>
        private static byte[] Multipart(IEnumerable<KeyValuePair<string, string>> form, string boundary)
        {
            using (MemoryStream body = new MemoryStream())
            {
                foreach (KeyValuePair<string, string> field in form)
                {
                    bool file = field.Value.StartsWith("@");
                    string head = string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"{2}\r\n{3}\r\n", boundary, field.Key, file ? "; filename=\"" + Path.GetFileName(field.Value.Substring(1)) + "\"" : string.Empty, file ? "Content-Type: application/octet-stream\r\n" : string.Empty);
                    byte[] content = file ? File.ReadAllBytes(field.Value.Substring(1)) : Encoding.UTF8.GetBytes(field.Value);
                    body.Write(Encoding.UTF8.GetBytes(head), 0, Encoding.UTF8.GetByteCount(head));
                    body.Write(content, 0, content.Length);
                    body.Write(Encoding.UTF8.GetBytes("\r\n"), 0, 2);
                }

                byte[] end = Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");
                body.Write(end, 0, end.Length);
                return body.ToArray();
            }
        }

        private static string Attribute(string tag, string name)
        {
            Match match = Regex.Match(tag, "\\b" + name + "=\"([^\"]*)\"", RegexOptions.IgnoreCase);
            return match.Success ? HttpUtility.HtmlDecode(match.Groups[1].Value) : null;
        }

        /// <summary>Serves HTTP on 127.0.0.1 until the process is stopped.</summary>
        private string Serve(int port)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Prefixes.Add(string.Format("http://localhost:{0}/", port));
            listener.Start();
            Console.WriteLine("Serving http://127.0.0.1:{0}/ (Ctrl+C stops)", port);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(state => Answer(context));
            }
        }

        /// <summary>
        /// Answers one request, as IIS does beside the others: a file of the web root (not a page or service) as it is,
        /// anything else through ASP.NET with the farm to itself; a request that fails is answered 500.
        /// </summary>
        private static void Answer(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                string file = Path.Combine(HttpRuntime.AppDomainAppPath, HostModule.LayoutsPath(path).TrimStart('/'));
                string extension = Path.GetExtension(path);
                if (!HostModule.PageExtensions.Concat(new[] { ".config" }).Contains(extension, StringComparer.OrdinalIgnoreCase) && File.Exists(file))
                {
                    byte[] content = File.ReadAllBytes(file);
                    context.Response.ContentType = MimeMapping.GetMimeMapping(file);
                    context.Response.OutputStream.Write(content, 0, content.Length);
                    context.Response.Close();
                    return;
                }

                byte[] body;
                using (MemoryStream input = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(input);
                    body = input.ToArray();
                }

                // Saved before the response goes out, so that a client's next query reads the request's changes; no
                // client query runs on the farm meanwhile.
                WorkerRequest request = FarmData.Exclusive(() =>
                {
                    FarmData.Refresh();
                    WorkerRequest processed = new WorkerRequest(context.Request.HttpMethod, context.Request.Url, body, context.Request.ContentType, context.Request.Headers["Cookie"]).Process();
                    SPFarm.Local.Update();
                    return processed;
                });
                context.Response.StatusCode = request.Status;
                foreach (KeyValuePair<string, string> header in request.Headers.Where(h => h.Key != "Content-Length" && h.Key != "Transfer-Encoding"))
                {
                    context.Response.Headers.Add(header.Key, header.Value);
                }

                context.Response.OutputStream.Write(request.Body, 0, request.Body.Length);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("{0} {1}: {2}", context.Request.HttpMethod, context.Request.Url, ex.Message);
                try
                {
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                }
                catch (Exception)
                {
                    context.Response.Abort();
                }
            }
        }

        /// <summary>stsadm: feature installation, activation and deactivation, solutions, the site collection's owner, the parts' operations.</summary>
        private static string Stsadm(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("-"))
                {
                    options[args[i].Substring(1)] = i + 1 < args.Length && !args[i + 1].StartsWith("-") ? args[++i] : string.Empty;
                }
            }

            try
            {
                string operation;
                options.TryGetValue("o", out operation);
                switch (operation)
                {
                    case "activatefeature":
                    case "deactivatefeature":
                        SPFeatureDefinition definition = options.ContainsKey("id") ? SPFarm.Local.FeatureDefinitions[new Guid(options["id"])] : SPFarm.Local.FeatureDefinitions[Option(options, "name")];
                        if (definition == null)
                        {
                            throw new SPException(string.Format("Feature '{0}' is not installed in this farm.", options.ContainsKey("id") ? options["id"] : options["name"]));
                        }

                        SPFeatureCollection features = FeaturesAt(definition.Scope, options);
                        if (operation == "activatefeature")
                        {
                            features.Add(definition.Id, options.ContainsKey("force"));
                        }
                        else
                        {
                            features.Remove(definition.Id);
                        }

                        break;
                    case "installfeature":
                        SPFarm.Local.FeatureDefinitions.Add(Option(options, "name") + "/feature.xml", Guid.Empty, options.ContainsKey("force"));
                        break;
                    case "uninstallfeature":
                        SPFeatureDefinition installed = SPFarm.Local.FeatureDefinitions[Option(options, "name")];
                        if (installed == null)
                        {
                            throw new SPException(string.Format("Feature '{0}' is not installed in this farm.", options["name"]));
                        }

                        SPFarm.Local.FeatureDefinitions.Remove(installed.Id, options.ContainsKey("force"));
                        break;
                    case "email":
                        string server;
                        options.TryGetValue("outsmtpserver", out server);
                        SPWebService.ContentService.WebApplications.First().UpdateMailSettings(server ?? string.Empty, Option(options, "fromaddress"), Option(options, "replytoaddress"));
                        break;
                    case "createsite":
                        string title;
                        options.TryGetValue("title", out title);
                        SPWebService.ContentService.WebApplications.First().Sites.Add(Option(options, "url"), title ?? string.Empty, string.Empty, 1033, options.ContainsKey("sitetemplate") ? options["sitetemplate"] : "STS#0", Option(options, "ownerlogin"), options.ContainsKey("ownername") ? options["ownername"] : string.Empty, Option(options, "owneremail"));
                        break;
                    case "siteowner":
                        new SPSite(Option(options, "url")).SetOwner(Option(options, "ownerlogin"));
                        break;
                    case "addsolution":
                        SPFarm.Local.Solutions.Add(Option(options, "filename"));
                        break;
                    case "deploysolution":
                        SPSolution solution = SPFarm.Local.Solutions[Option(options, "name")];
                        if (solution == null)
                        {
                            throw new SPException(string.Format("The solution {0} does not exist in the solution store.", options["name"]));
                        }

                        solution.DeployLocal(true, options.ContainsKey("force"));
                        break;
                    default:
                        return RunCommand(operation, options);
                }

                return Environment.NewLine + "Operation completed successfully." + Environment.NewLine + Environment.NewLine;
            }
            catch (Exception ex)
            {
                return ex.Message + Environment.NewLine;
            }
        }

        /// <summary>Runs a custom operation of the parts' CONFIG/stsadmcommands.*.xml; what it prints is returned with its output.</summary>
        private static string RunCommand(string operation, Dictionary<string, string> options)
        {
            XElement command = Directory.GetFiles(Path.Combine(HttpRuntime.AppDomainAppPath, "CONFIG"), "stsadmcommands.*.xml")
                .SelectMany(f => XElement.Load(f).Elements("command"))
                .FirstOrDefault(c => string.Equals((string)c.Attribute("name"), operation, StringComparison.OrdinalIgnoreCase));
            if (command == null)
            {
                throw new SPException(string.Format("Command line error. Unknown operation: {0}", operation));
            }

            StringDictionary keyValues = new StringDictionary();
            foreach (KeyValuePair<string, string> option in options.Where(o => o.Key != "o"))
            {
                keyValues[option.Key] = option.Value;
            }

            ISPStsadmCommand handler = (ISPStsadmCommand)Activator.CreateInstance(Type.GetType((string)command.Attribute("class"), true));
            TextWriter console = Console.Out;
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            try
            {
                string output;
                handler.Run(operation, keyValues, out output);
                return printed.ToString() + Environment.NewLine + output + Environment.NewLine;
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        /// <summary>
        /// Runs the due timer jobs of the farm's services and web applications, Central Administration's too (or the named one), as the timer service
        /// would; one-time jobs are deleted once run.
        /// </summary>
        private static string Timer(string name)
        {
            StringBuilder output = new StringBuilder();
            foreach (SPJobDefinition job in SPFarm.Local.Services.SelectMany(s => s.JobDefinitions).Concat(SPWebService.ContentService.WebApplications.Concat(SPWebService.AdministrationService.WebApplications).SelectMany(w => w.JobDefinitions)).ToList())
            {
                if (name != null ? job.Name == name : job.IsDue(DateTime.Now))
                {
                    job.Ran(DateTime.Now);
                    try
                    {
                        job.Execute(Guid.Empty);
                        output.AppendFormat("Ran {0} ({1})", job.Name, job.GetType().FullName).AppendLine();
                    }
                    catch (Exception ex)
                    {
                        output.AppendFormat("Job {0} failed: {1}", job.Name, ex).AppendLine();
                    }
                    finally
                    {
                        job.Finished();
                    }

                    if (job.Schedule is SPOneTimeSchedule)
                    {
                        job.Delete();
                    }
                }
            }

            return output.ToString();
        }

        private static string Option(Dictionary<string, string> options, string name)
        {
            string value;
            if (!options.TryGetValue(name, out value) || value.Length == 0)
            {
                throw new SPException(string.Format("Command line error. The -{0} parameter is missing.", name));
            }

            return value;
        }

        /// <summary>The features of the farm, or of the web application, site or web at -url, by the feature's scope.</summary>
        private static SPFeatureCollection FeaturesAt(SPFeatureScope scope, Dictionary<string, string> options)
        {
            if (scope == SPFeatureScope.Farm)
            {
                return SPWebService.ContentService.Features;
            }

            SPSite site = new SPSite(Option(options, "url"));
            switch (scope)
            {
                case SPFeatureScope.WebApplication:
                    return site.WebApplication.Features;
                case SPFeatureScope.Site:
                    return site.Features;
                default:
                    return site.OpenWeb().Features;
            }
        }
    }
}
