// Part of the host example (stand-in for IIS and SharePoint's request handling): the modules of
// system.webServer/modules, the request's user and /_layouts/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace SPHost
{
    /// <summary>
    /// Loads the modules of web.config's system.webServer/modules in their order, as IIS's integrated pipeline
    /// does; applies web.config's url mappings as they stand now (as a recycled application would); gives each
    /// request the user set by the host's `user` verb (Windows authentication's part), and serves /_layouts/ from
    /// /_layouts/15/, for every web, every list's New and Edit forms from the form page, the webs' files, and
    /// SharePoint's FrontPage RPC (author.dll), WebPartPages.asmx and Lists.asmx of every web, and SharePoint 2010's
    /// taxonomy JSON service and Term Store Management Tool.
    /// </summary>
    public class HostModule : IHttpModule
    {
        public void Init(HttpApplication context)
        {
            List<KeyValuePair<string, IHttpModule>> modules = XElement.Load(Path.Combine(HttpRuntime.AppDomainAppPath, "web.config"))
                .Elements("system.webServer").Elements("modules").Elements("add")
                .Select(a => new KeyValuePair<string, IHttpModule>((string)a.Attribute("name"), (IHttpModule)Activator.CreateInstance(Type.GetType((string)a.Attribute("type"), true))))
                .ToList();
            MethodInfo addModule = typeof(HttpModuleCollection).GetMethod("AddModule", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (KeyValuePair<string, IHttpModule> module in modules)
            {
                addModule.Invoke(context.Modules, new object[] { module.Key, module.Value });
            }

            foreach (KeyValuePair<string, IHttpModule> module in modules)
            {
                module.Value.Init(context);
            }

            context.BeginRequest += (sender, e) =>
            {
                HttpContext http = ((HttpApplication)sender).Context;
                IHttpHandler service = http.Request.Path.EndsWith(AuthorDllHandler.Path, StringComparison.OrdinalIgnoreCase) ? new AuthorDllHandler()
                    : http.Request.Path.EndsWith(WebPartPagesService.Path, StringComparison.OrdinalIgnoreCase) ? (IHttpHandler)new WebPartPagesService()
                    : http.Request.Path.EndsWith(ListsService.Path, StringComparison.OrdinalIgnoreCase) ? (IHttpHandler)new ListsService()
                    : http.Request.Path.EndsWith(FormsServicesService.Path, StringComparison.OrdinalIgnoreCase) ? (IHttpHandler)new FormsServicesService()
                    : http.Request.Path.EndsWith(TermStoreManagerPage.Path, StringComparison.OrdinalIgnoreCase) ? (IHttpHandler)new TermStoreManagerPage()
                    : http.Request.Path.IndexOf(TaxonomyInternalService.Path + "/", StringComparison.OrdinalIgnoreCase) >= 0 ? (IHttpHandler)new TaxonomyInternalService()
                    : http.Request.Path.EndsWith(WebsService.Path, StringComparison.OrdinalIgnoreCase) ? new WebsService() : null;
                if (service != null)
                {
                    http.RemapHandler(service);
                    return;
                }

                // The mappings are matched on the URL requested and keep its query string, as ASP.NET's do (Mono's own, of
                // web.config as the application started, has rewritten the path by now and dropped the query string).
                string requested = http.Request.RawUrl.Split('?')[0], query = http.Request.RawUrl.Substring(requested.Length);
                XElement mappings = XElement.Load(Path.Combine(HttpRuntime.AppDomainAppPath, "web.config")).Elements("system.web").Elements("urlMappings").FirstOrDefault(m => (string)m.Attribute("enabled") == "true");
                XElement mapping = mappings == null ? null : mappings.Elements("add").FirstOrDefault(a => string.Equals(VirtualPathUtility.ToAbsolute((string)a.Attribute("url")), requested, StringComparison.OrdinalIgnoreCase));
                if (mapping != null)
                {
                    http.RewritePath(VirtualPathUtility.ToAbsolute((string)mapping.Attribute("mappedUrl")) + query);
                }

                string path = IsListForm(http.Request) ? "/TEMPLATE/Pages/form.aspx" : WebRootPath(http.Request);
                path = LayoutsPath(path);

                if (path != http.Request.Path)
                {
                    http.RewritePath(path);
                }
                else
                {
                    ServeWebFile((HttpApplication)sender);
                }
            };
            context.AuthenticateRequest += (sender, e) =>
            {
                if (Host.Login != null)
                {
                    ((HttpApplication)sender).Context.User = new GenericPrincipal(new GenericIdentity(Host.Login, "NTLM"), new string[0]);
                }
            };
        }

        /// <summary>The extensions of what ASP.NET answers itself (pages, controls, services, handlers); a path without one too.</summary>
        internal static readonly string[] PageExtensions = { string.Empty, ".aspx", ".ascx", ".asmx", ".ashx", ".axd", ".svc", ".master" };

        /// <summary>/_layouts/ is SharePoint 2013's /_layouts/15/ folder of the web root.</summary>
        internal static string LayoutsPath(string path)
        {
            return path.StartsWith("/_layouts/", StringComparison.OrdinalIgnoreCase) && !path.StartsWith("/_layouts/15/", StringComparison.OrdinalIgnoreCase)
                ? "/_layouts/15/" + path.Substring("/_layouts/".Length)
                : path;
        }

        /// <summary>
        /// The path in the web root: a subweb's (or another site collection's) /_layouts/ and home page are the web
        /// root's, as SharePoint serves them for every web (its /_vti_bin/ too, where WorkerRequest asks for a WCF
        /// service's; the host's own web services find the web by the path).
        /// </summary>
        private static string WebRootPath(HttpRequest request)
        {
            string path = WebRootPath(request.Url, request.Path);
            return path.StartsWith("/_vti_bin/", StringComparison.OrdinalIgnoreCase) ? request.Path : path;
        }

        /// <summary>The path in the web root of the URL's path, /_vti_bin/ included.</summary>
        internal static string WebRootPath(Uri url, string path)
        {
            SiteData site = SPWebApplication.FindSite(url.AbsoluteUri);
            WebData web = site == null ? null : site.Webs
                .Where(w => w.ServerRelativeUrl != "/" && SPWebApplication.IsUnder(path, w.ServerRelativeUrl))
                .OrderByDescending(w => w.ServerRelativeUrl.Length)
                .FirstOrDefault();
            string rest = web == null ? path : path.Substring(web.ServerRelativeUrl.TrimEnd('/').Length);
            return rest.StartsWith("/_layouts/", StringComparison.OrdinalIgnoreCase) || rest.StartsWith("/_vti_bin/", StringComparison.OrdinalIgnoreCase)
                || string.Equals(rest, "/default.aspx", StringComparison.OrdinalIgnoreCase) ? rest : path;
        }

        /// <summary>
        /// Whether the path is a list's New or Edit form (LIST/NewForm.aspx, LIST/EditForm.aspx, by the list's URL),
        /// which SharePoint serves for every list from its form page, TEMPLATE/Pages/form.aspx.
        /// </summary>
        private static bool IsListForm(HttpRequest request)
        {
            string path = request.Path;
            string name = VirtualPathUtility.GetFileName(path);
            if (!new[] { "NewForm.aspx", "EditForm.aspx" }.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }

            string folder = path.Substring(0, path.Length - name.Length - 1);
            SiteData site = SPWebApplication.FindSite(request.Url.AbsoluteUri);
            return site != null && site.Webs.Any(w => w.Lists.Any(l => string.Equals(w.ServerRelativeUrl.TrimEnd('/') + "/" + l.Url, folder, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Serves a file of a web (a document, a list item's attachment, a file of a web's folder) at its URL, as
        /// SharePoint does, where the web root has no file of that path; pages are left to ASP.NET.
        /// </summary>
        private static void ServeWebFile(HttpApplication application)
        {
            HttpContext http = application.Context;
            string extension = VirtualPathUtility.GetExtension(http.Request.Path) ?? string.Empty;
            if (PageExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase) || File.Exists(http.Request.PhysicalPath))
            {
                return;
            }

            byte[] content = WebFile(http.Request.Url.AbsoluteUri, http.Request.Path);
            if (content == null)
            {
                return;
            }

            http.Response.ContentType = MimeMapping.GetMimeMapping(http.Request.Path);
            http.Response.BinaryWrite(content);
            application.CompleteRequest();
        }

        /// <summary>The content of the file at the path in the web of the URL (read as the system account), or null.</summary>
        internal static byte[] WebFile(string url, string path)
        {
            if (SPWebApplication.FindSite(url) == null)
            {
                return null;
            }

            byte[] content = null;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                using (SPSite site = new SPSite(url))
                using (SPWeb web = site.OpenWeb())
                {
                    SPFile file = web.GetFile(path);
                    content = file.Exists ? file.OpenBinary() : null;
                }
            });
            return content;
        }

        public void Dispose()
        {
        }
    }
}
