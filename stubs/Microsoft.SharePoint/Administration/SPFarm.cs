// Stand-in for SharePoint's farm, web service and web application (Microsoft.SharePoint.Administration),
// over the in-memory FarmData. Not the real product.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        private SPFarm()
        {
        }

        /// <summary>The local farm; SharePoint 2013 (version 15).</summary>
        public static SPFarm Local
        {
            get { return new SPFarm(); }
        }

        public Guid Id
        {
            get { return FarmData.Current.Id; }
        }

        public Version BuildVersion
        {
            get { return new Version(15, 0, 4569, 1000); }
        }

        public SPFeatureDefinitionCollection FeatureDefinitions
        {
            get { return new SPFeatureDefinitionCollection(); }
        }
    }

    public class SPWebService
    {
        private SPWebService()
        {
        }

        public static SPWebService ContentService
        {
            get { return new SPWebService(); }
        }

        /// <summary>Farm-scoped features.</summary>
        public SPFeatureCollection Features
        {
            get { return new SPFeatureCollection(FarmData.Current.FarmFeatures, SPFeatureScope.Farm, this); }
        }

        public IEnumerable<SPWebApplication> WebApplications
        {
            get { yield return new SPWebApplication(FarmData.Current.WebApplication); }
        }
    }

    public class SPWebApplication
    {
        internal readonly WebApplicationData Data;

        internal SPWebApplication(WebApplicationData data)
        {
            Data = data;
        }

        public Guid Id
        {
            get { return Data.Id; }
        }

        public string Name
        {
            get { return Data.Name; }
        }

        public SPFeatureCollection Features
        {
            get { return new SPFeatureCollection(Data.Features, SPFeatureScope.WebApplication, this); }
        }

        public SPSiteCollection Sites
        {
            get { return new SPSiteCollection(this); }
        }

        /// <summary>The public URL of the web application: the requested one inside a request, else the farm's.</summary>
        internal static string PublicUrl
        {
            get
            {
                System.Web.HttpContext context = System.Web.HttpContext.Current;
                return context != null ? context.Request.Url.GetLeftPart(UriPartial.Authority) + "/" : FarmData.Current.Url;
            }
        }

        /// <summary>The site collection whose URL is the longest prefix of the given URL, or null.</summary>
        internal static SiteData FindSite(string url)
        {
            string path = ServerRelativePath(url);
            return FarmData.Current.WebApplication.Sites
                .Where(s => IsUnder(path, s.ServerRelativeUrl))
                .OrderByDescending(s => s.ServerRelativeUrl.Length)
                .FirstOrDefault();
        }

        internal static string ServerRelativePath(string url)
        {
            Uri uri;
            string path = Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.AbsolutePath : url.Split('?')[0];
            return Uri.UnescapeDataString(path);
        }

        internal static bool IsUnder(string path, string url)
        {
            return url == "/" || string.Equals(path, url, StringComparison.OrdinalIgnoreCase) || path.StartsWith(url + "/", StringComparison.OrdinalIgnoreCase);
        }
    }
}
