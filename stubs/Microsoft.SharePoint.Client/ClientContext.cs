// Stand-in for SharePoint's client object model (CSOM): the client context of a web, on the farm of the server stand-in. Not the real product.
using System;

namespace Microsoft.SharePoint.Client
{
    /// <summary>The client context of the web at a URL: its Web and Site resolve to the server stand-in's SPWeb and SPSite.</summary>
    public class ClientContext : ClientRuntimeContext
    {
        private Web web;
        private Site site;
        private SPSite serverSite;

        public ClientContext(string webFullUrl)
            : base(webFullUrl)
        {
        }

        public ClientContext(Uri webFullUrl)
            : this(webFullUrl.AbsoluteUri)
        {
        }

        /// <summary>The web of the context's URL.</summary>
        public Web Web
        {
            get { return web ?? (web = new Web(this, OpenWeb)); }
        }

        /// <summary>The site collection of the context's URL.</summary>
        public Site Site
        {
            get { return site ?? (site = new Site(this, () => ServerSite)); }
        }

        /// <summary>The server site collection of the URL, opened on first use.</summary>
        internal SPSite ServerSite
        {
            get { return serverSite ?? (serverSite = new SPSite(Url)); }
        }

        /// <summary>The web at the context's URL; the server answers a URL of no web with 404, as SharePoint's client service does.</summary>
        private SPWeb OpenWeb()
        {
            SPWeb opened = ServerSite.OpenWeb();
            if (!string.Equals(opened.ServerRelativeUrl.TrimEnd('/'), new Uri(Url).AbsolutePath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            {
                throw new System.Net.WebException("The remote server returned an error: (404) Not Found.", System.Net.WebExceptionStatus.ProtocolError);
            }

            return opened;
        }

        internal override void OnFarmReloaded()
        {
            serverSite = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (serverSite != null)
            {
                serverSite.Dispose();
                serverSite = null;
            }

            base.Dispose(disposing);
        }
    }
}
