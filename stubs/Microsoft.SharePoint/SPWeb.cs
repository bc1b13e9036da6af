// Stand-in for SharePoint's web (SPWeb) over the in-memory FarmData. Not the real product.
using System;
using System.Collections;
using System.Linq;
using System.Web;

namespace Microsoft.SharePoint
{
    public class SPWeb : IDisposable
    {
        internal readonly WebData Data;
        private readonly SPSite site;
        private SPPropertyBag properties;
        private Hashtable allProperties;

        internal SPWeb(SPSite site, WebData data)
        {
            this.site = site;
            Data = data;
        }

        public Guid ID
        {
            get { return Data.Id; }
        }

        public string Title
        {
            get { return Data.Title; }
        }

        public string ServerRelativeUrl
        {
            get { return Data.ServerRelativeUrl; }
        }

        public string Url
        {
            get { return site.Url + Data.ServerRelativeUrl.Substring(site.ServerRelativeUrl.TrimEnd('/').Length).TrimEnd('/'); }
        }

        public SPSite Site
        {
            get { return site; }
        }

        public bool AllowUnsafeUpdates { get; set; }

        public SPFeatureCollection Features
        {
            get { return new SPFeatureCollection(Data.Features, SPFeatureScope.Web, this); }
        }

        /// <summary>The web's property bag (keys in lower case); Properties.Update saves it.</summary>
        public SPPropertyBag Properties
        {
            get { return properties ?? (properties = new SPPropertyBag(Data)); }
        }

        /// <summary>All the web's properties; Update saves them.</summary>
        public Hashtable AllProperties
        {
            get
            {
                if (allProperties == null)
                {
                    lock (FarmData.Current.SyncRoot)
                    {
                        allProperties = new Hashtable(Data.Properties);
                    }
                }

                return allProperties;
            }
        }

        /// <summary>
        /// The user of the request; the farm account where code runs elevated or outside a request; null for anonymous requests.
        /// </summary>
        public SPUser CurrentUser
        {
            get
            {
                HttpContext context = HttpContext.Current;
                string login = "SHAREPOINT\\system";
                if (!site.Elevated && context != null)
                {
                    if (context.User == null || !context.User.Identity.IsAuthenticated)
                    {
                        return null;
                    }

                    login = context.User.Identity.Name;
                }

                lock (FarmData.Current.SyncRoot)
                {
                    return new SPUser(site.Data.EnsureUser(login));
                }
            }
        }

        public object GetProperty(object key)
        {
            return AllProperties[key];
        }

        public void SetProperty(object key, object value)
        {
            AllProperties[key] = value;
        }

        public void Update()
        {
            if (allProperties != null)
            {
                lock (FarmData.Current.SyncRoot)
                {
                    Data.Properties = allProperties.Cast<DictionaryEntry>().ToDictionary(e => e.Key.ToString(), e => e.Value == null ? null : e.Value.ToString());
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
