// Stand-in for SharePoint's site collection (SPSite) over the in-memory FarmData. Not the real product.
using System;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPSite : IDisposable
    {
        internal readonly SiteData Data;
        internal readonly bool Elevated = SPSecurity.IsElevated;
        private readonly string requestedPath;
        private SPWeb rootWeb;

        public SPSite(Guid id)
        {
            Data = FarmData.Current.WebApplication.Sites.Concat(FarmData.Current.AdminWebApplication.Sites).FirstOrDefault(s => s.Id == id);
            if (Data == null)
            {
                throw new FileNotFoundException(string.Format("The site with the id {0} could not be found.", id));
            }

            requestedPath = Data.ServerRelativeUrl;
        }

        public SPSite(string requestUrl)
        {
            Data = SPWebApplication.FindSite(requestUrl);
            if (Data == null)
            {
                throw new FileNotFoundException(string.Format("The site {0} could not be found in the Web application {1}.", requestUrl, FarmData.Current.WebApplication.Name));
            }

            requestedPath = SPWebApplication.ServerRelativePath(requestUrl);
        }

        /// <summary>Whether a site collection holds the URL.</summary>
        public static bool Exists(Uri uri)
        {
            return SPWebApplication.FindSite(uri.AbsoluteUri) != null;
        }

        public Guid ID
        {
            get { return Data.Id; }
        }

        public string ServerRelativeUrl
        {
            get { return Data.ServerRelativeUrl; }
        }

        public bool AllowUnsafeUpdates { get; set; }

        public string Url
        {
            get { return SPWebApplication.PublicUrl.TrimEnd('/') + Data.ServerRelativeUrl.TrimEnd('/'); }
        }

        /// <summary>The absolute URL of a server-relative URL.</summary>
        public string MakeFullUrl(string strUrl)
        {
            return SPWebApplication.PublicUrl.TrimEnd('/') + strUrl;
        }

        public SPWeb RootWeb
        {
            get { return rootWeb ?? (rootWeb = new SPWeb(this, Data.Webs[0])); }
        }

        /// <summary>The zone of the request's URL: the web application's one zone.</summary>
        public SPUrlZone Zone
        {
            get { return SPUrlZone.Default; }
        }

        /// <summary>Sets the site collection's owner (its primary administrator).</summary>
        internal void SetOwner(string login)
        {
            lock (FarmData.Current.SyncRoot)
            {
                Data.EnsureUser(login);
                Data.OwnerLogin = login;
            }
        }

        public SPWebApplication WebApplication
        {
            get { return FarmData.Current.AdminWebApplication.Sites.Contains(Data) ? SPAdministrationWebApplication.Local : new SPWebApplication(FarmData.Current.WebApplication); }
        }

        public SPFeatureCollection Features
        {
            get { return new SPFeatureCollection(Data.Features, SPFeatureScope.Site, this); }
        }

        /// <summary>The root web's gallery of the type (web parts, master pages, ...); null where it has none.</summary>
        public SPList GetCatalog(SPListTemplateType typeCatalog)
        {
            return RootWeb.Lists.FirstOrDefault(l => l.BaseTemplate == typeCatalog);
        }

        /// <summary>Opens the deepest web under the URL this site was opened with.</summary>
        /// <summary>The system account (the farm account) of the site collection.</summary>
        public SPUser SystemAccount
        {
            get { return RootWeb.EnsureUser("SHAREPOINT\\system"); }
        }

        /// <summary>All webs of the site collection.</summary>
        public SPWebCollection AllWebs
        {
            get { return new SPWebCollection(this); }
        }

        public Workflow.SPWorkflowManager WorkflowManager
        {
            get { return new Workflow.SPWorkflowManager(); }
        }

        public SPWeb OpenWeb()
        {
            WebData web = Data.Webs
                .Where(w => SPWebApplication.IsUnder(requestedPath, w.ServerRelativeUrl))
                .OrderByDescending(w => w.ServerRelativeUrl.Length)
                .First();
            return new SPWeb(this, web);
        }

        public SPContentDatabase ContentDatabase
        {
            get { return new SPContentDatabase(); }
        }

        /// <summary>Opens the web at the URL: absolute, server-relative, or relative to the site.</summary>
        public SPWeb OpenWeb(string strUrl)
        {
            string path = SPWebApplication.ServerRelativePath(strUrl);
            path = path.StartsWith("/") ? path : Data.ServerRelativeUrl.TrimEnd('/') + "/" + path;
            WebData web = Data.Webs.FirstOrDefault(w => string.Equals(w.ServerRelativeUrl.TrimEnd('/'), path.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
            if (web == null)
            {
                throw new FileNotFoundException(string.Format("There is no Web named \"{0}\".", path));
            }

            return new SPWeb(this, web);
        }

        public SPWeb OpenWeb(string strUrl, bool requireExactUrl)
        {
            return OpenWeb(strUrl);
        }

        public SPWeb OpenWeb(Guid gWebId)
        {
            WebData web = Data.Webs.FirstOrDefault(w => w.Id == gWebId);
            if (web == null)
            {
                throw new FileNotFoundException(string.Format("The web with the id {0} could not be found.", gWebId));
            }

            return new SPWeb(this, web);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>The site's content database: SharePoint's SQL Server, which is not here.</summary>
    public class SPContentDatabase
    {
        internal SPContentDatabase()
        {
        }

        public string DatabaseConnectionString
        {
            get { return "Data Source=localhost;Initial Catalog=WSS_Content;Integrated Security=True"; }
        }
    }
}
