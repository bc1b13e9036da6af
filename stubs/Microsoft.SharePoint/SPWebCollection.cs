// Stand-in for SharePoint's subwebs and site templates: a new web gets its template from the webtemp*.xml files of
// TEMPLATE/1033/XML under the host's root, where a configuration with a ProvisionClass is provisioned by that class.
// Not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>The webs directly below a web.</summary>
    public class SPWebCollection : IEnumerable<SPWeb>
    {
        private readonly SPWeb parent;
        private readonly SPSite site;

        internal SPWebCollection(SPWeb parent)
        {
            this.parent = parent;
        }

        /// <summary>All webs of the site collection.</summary>
        internal SPWebCollection(SPSite site)
        {
            this.site = site;
        }

        /// <summary>Creates the web at the URL relative to the parent web, then applies its template ("NAME#CONFIGURATION").</summary>
        public SPWeb Add(string strWebUrl, string strTitle, string strDescription, uint nLCID, string strWebTemplate, bool useUniquePermissions, bool bConvertIfThere)
        {
            string path = parent.ServerRelativeUrl.TrimEnd('/') + "/" + strWebUrl.Trim('/');
            WebData data;
            lock (FarmData.Current.SyncRoot)
            {
                if (parent.Site.Data.Webs.Any(w => string.Equals(w.ServerRelativeUrl, path, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new SPException(string.Format("The Web site address \"{0}\" is already in use.", path));
                }

                data = WebData.Create(path, strTitle, nLCID);
                parent.Site.Data.Webs.Add(data);
            }

            SPWeb web = new SPWeb(parent.Site, data);
            web.ApplyWebTemplate(strWebTemplate);
            return web;
        }

        public SPWeb this[Guid id]
        {
            get { return this.First(w => w.ID == id); }
        }

        /// <summary>The web at the URL relative to the parent (or, of all webs, to the site).</summary>
        public SPWeb this[string strUrl]
        {
            get { return (site ?? parent.Site).OpenWeb((parent == null ? site.ServerRelativeUrl : parent.ServerRelativeUrl).TrimEnd('/') + "/" + strUrl.Trim('/')); }
        }

        public IEnumerator<SPWeb> GetEnumerator()
        {
            if (site != null)
            {
                return site.Data.Webs.ToList().Select(w => new SPWeb(site, w)).GetEnumerator();
            }

            string prefix = parent.ServerRelativeUrl.TrimEnd('/') + "/";
            return parent.Site.Data.Webs
                .Where(w => w.ServerRelativeUrl.Length > prefix.Length && w.ServerRelativeUrl.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && w.ServerRelativeUrl.IndexOf('/', prefix.Length) < 0)
                .Select(w => new SPWeb(parent.Site, w))
                .ToList()
                .GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>The site template configuration "NAME#ID" of the webtemp files, or null.</summary>
        internal static XElement FindTemplate(string webTemplate)
        {
            string[] parts = webTemplate.Split('#');
            string folder = Path.Combine(FarmData.SetupPath, "TEMPLATE", "1033", "XML");
            return (Directory.Exists(folder) ? Directory.GetFiles(folder, "webtemp*.xml") : new string[0])
                .SelectMany(f => XElement.Load(f).Elements("Template"))
                .Where(t => string.Equals((string)t.Attribute("Name"), parts[0], StringComparison.OrdinalIgnoreCase))
                .SelectMany(t => t.Elements("Configuration"))
                .FirstOrDefault(c => (string)c.Attribute("ID") == (parts.Length > 1 ? parts[1] : "0"));
        }
    }

    /// <summary>A site template's own provisioning of the new web (a webtemp configuration's ProvisionClass).</summary>
    public abstract class SPWebProvisioningProvider
    {
        public abstract void Provision(SPWebProvisioningProperties props);
    }

    public class SPWebProvisioningProperties
    {
        internal SPWebProvisioningProperties(SPWeb web, string data)
        {
            Web = web;
            Data = data;
        }

        public SPWeb Web { get; private set; }

        /// <summary>The configuration's ProvisionData.</summary>
        public string Data { get; private set; }
    }
}
