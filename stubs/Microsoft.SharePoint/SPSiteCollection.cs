// Stand-in for SharePoint's site collections of a web application. Not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint
{
    public class SPSiteCollection : IEnumerable<SPSite>
    {
        private readonly SPWebApplication webApplication;

        internal SPSiteCollection(SPWebApplication webApplication)
        {
            this.webApplication = webApplication;
        }

        public int Count
        {
            get { return webApplication.Data.Sites.Count; }
        }

        public SPSite this[int index]
        {
            get { return new SPSite(webApplication.Data.Sites[index].Id); }
        }

        /// <summary>Creates a site collection at the server-relative URL, with a root web and its owner.</summary>
        public SPSite Add(string siteUrl, string title, string description, uint nLCID, string webTemplate, string ownerLogin, string ownerName, string ownerEmail)
        {
            string path = "/" + SPWebApplication.ServerRelativePath(siteUrl).Trim('/');
            lock (FarmData.Current.SyncRoot)
            {
                if (webApplication.Data.Sites.Any(s => string.Equals(s.ServerRelativeUrl, path, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new SPException(string.Format("Another site already exists at {0}.", path));
                }

                SiteData site = new SiteData { ServerRelativeUrl = path };
                WebData rootWeb = WebData.Create(path, title, nLCID);
                rootWeb.WebTemplate = webTemplate;
                // The team site's home page: its markup is the web root's default.aspx (ghosted), its web parts are kept here.
                rootWeb.Files.Add(new FileData { Url = "default.aspx" });
                // The theme gallery, with the themes of the web root's TEMPLATE/THEMES.
                rootWeb.Folders.AddRange(new[] { "_catalogs", ThmxTheme.Gallery });
                rootWeb.Files.AddRange(Directory.GetFiles(Path.Combine(FarmData.SetupPath, "TEMPLATE", "THEMES"), "*.thmx")
                    .Select(f => new FileData { Url = ThmxTheme.Gallery + "/" + Path.GetFileName(f), Content = File.ReadAllBytes(f) }));
                site.Webs.Add(rootWeb);
                site.EnsureUser(ownerLogin);
                site.OwnerLogin = ownerLogin;
                webApplication.Data.Sites.Add(site);
                return new SPSite(site.Id);
            }
        }

        public IEnumerator<SPSite> GetEnumerator()
        {
            return webApplication.Data.Sites.Select(s => new SPSite(s.Id)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
