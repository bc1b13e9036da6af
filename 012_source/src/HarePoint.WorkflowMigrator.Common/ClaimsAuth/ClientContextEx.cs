using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using HarePoint.SharePoint.Common;
using HarePoint.WorkflowManagement;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowMigrator.Common.ClaimsAuth
{
    /// <summary>
    /// A client context that carries the session cookies of the site, translates network and throttling
    /// failures of a query into <see cref="RetriableContextException"/> and <see cref="TooManyResourcesException"/>,
    /// and runs queries with retries.
    /// </summary>
    public class ClientContextEx : ClientContext
    {
        private readonly CookieContainer _cookieContainer = new CookieContainer();

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientContextEx"/> class for a site.
        /// </summary>
        /// <param name="url">The absolute URL of the site.</param>
        public ClientContextEx(string url)
            : base(url)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientContextEx"/> class for a site,
        /// sending the given cookies (e.g. claims authentication cookies) with every request.
        /// </summary>
        /// <param name="url">The absolute URL of the site.</param>
        /// <param name="cookies">The cookies to send.</param>
        public ClientContextEx(string url, CookieCollection cookies)
            : this(url)
        {
            if (cookies != null)
            {
                _cookieContainer.Add(new Uri(url), cookies);
            }
        }

        /// <summary>
        /// Gets the object to lock on while queries are being built and executed on this context.
        /// </summary>
        public object SyncRoot
        {
            get { return this; }
        }

        /// <summary>
        /// Creates a new context for the same site, with the same credentials and cookies.
        /// </summary>
        public ClientContextEx Clone()
        {
            var clone = new ClientContextEx(Url, _cookieContainer.GetCookies(new Uri(Url)));
            clone.Credentials = Credentials;
            clone.RequestTimeout = RequestTimeout;
            return clone;
        }

        /// <summary>
        /// Gets the cookies sent with the requests of this context.
        /// </summary>
        public CookieContainer GetCookieContainer()
        {
            return _cookieContainer;
        }

        /// <summary>
        /// Executes the pending query. Network failures and responses asking to come back later are thrown
        /// as <see cref="RetriableContextException"/>; "The request uses too many resources" as
        /// <see cref="TooManyResourcesException"/>.
        /// </summary>
        public override void ExecuteQuery()
        {
            try
            {
                base.ExecuteQuery();
            }
            catch (ServerException ex) when (ex.Message != null && ex.Message.Contains(TooManyResourcesException.TooManyResourcesMessage))
            {
                throw new TooManyResourcesException(ex);
            }
            catch (WebException ex) when (IsRetriable(ex))
            {
                throw new RetriableContextException(ex.Message, ex);
            }
            catch (IOException ex)
            {
                throw new RetriableContextException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Builds a query with <paramref name="action"/> and executes it. When the query fails with a
        /// <see cref="RetriableContextException"/>, the query is built and executed again, up to
        /// <see cref="Globals.MaxAttempts"/> times.
        /// </summary>
        /// <param name="action">Builds the query (loads, updates) on this context.</param>
        public void Execute(Action action)
        {
            if (action == null) throw new ArgumentNullException("action");

            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    lock (SyncRoot)
                    {
                        action();
                        ExecuteQuery();
                    }
                    return;
                }
                catch (RetriableContextException) when (attempt < Globals.MaxAttempts)
                {
                    Thread.Sleep(attempt * 1000);
                }
            }
        }

        /// <summary>
        /// Executes the query built for the current page of <paramref name="items"/> (the items taken with
        /// <see cref="PagedItemCollection{T}.GetPagedItem"/> since the last execution). On success
        /// <paramref name="onPage"/> gets the page's items; on failure <paramref name="onError"/> gets the
        /// exception (and may throw it to stop) and the page's items are put back to be taken and queried again.
        /// </summary>
        public void ExecutePagedQuery<T>(PagedItemCollection<T> items, Action<IEnumerable<T>> onPage, Action<Exception> onError)
        {
            if (items == null) throw new ArgumentNullException("items");

            lock (SyncRoot)
            {
                var page = items.TakePage();
                try
                {
                    ExecuteQuery();
                }
                catch (Exception ex)
                {
                    if (onError != null)
                    {
                        onError(ex);
                    }
                    items.Return(page);
                    return;
                }

                if (onPage != null)
                {
                    onPage(page);
                }
            }
        }

        /// <summary>
        /// Converts a server-relative URL to a URL relative to the site of this context.
        /// </summary>
        public string ConvertToSiteRelativeUrl(string serverRelativeUrl)
        {
            return Helpers.ConvertToSiteRelativeUrl(this, serverRelativeUrl);
        }

        /// <summary>
        /// Returns whether a field with the given ID is available on the site (its own or its parents' columns).
        /// </summary>
        public bool IsFieldAvailable(Guid id)
        {
            var fields = LoadQuery(Web.AvailableFields.Where(f => f.Id == id));
            ExecuteQuery();
            return fields.Any();
        }

        /// <summary>
        /// Returns whether the site has an available field with the given internal name, description,
        /// display name, type and group.
        /// </summary>
        public bool IsTargetSiteContainsField(string name, string description, string displayName, string type, string fieldGroup)
        {
            return FindAvailableFields(name, description, displayName, type, fieldGroup).Any();
        }

        /// <summary>
        /// Returns the ID of the site's available field with the given internal name, description,
        /// display name, type and group.
        /// </summary>
        public Guid GetTargetSiteFieldId(string name, string description, string displayName, string type, string fieldGroup)
        {
            return FindAvailableFields(name, description, displayName, type, fieldGroup).First().Id;
        }

        /// <summary>
        /// Returns whether the site has a file at the given site-relative URL.
        /// </summary>
        public bool IsTargetFileExist(string siteRelativeUrl)
        {
            if (string.IsNullOrEmpty(siteRelativeUrl)) throw new ArgumentNullException("siteRelativeUrl");

            var web = Web;
            Execute(() => Load(web, w => w.ServerRelativeUrl));
            var serverRelativeUrl = web.ServerRelativeUrl.TrimEnd('/') + "/" + siteRelativeUrl.TrimStart('/');

            try
            {
                return web.IsFileExist(this, serverRelativeUrl);
            }
            catch (ServerException ex) when (ex.ServerErrorCode == -2147024894)
            {
                return false;
            }
        }

        private IEnumerable<Field> FindAvailableFields(string name, string description, string displayName, string type, string fieldGroup)
        {
            var fields = LoadQuery(Web.AvailableFields.Where(f =>
                f.Group == fieldGroup &&
                f.Description == description &&
                f.InternalName == name &&
                f.TypeAsString == type &&
                f.Title == displayName));
            ExecuteQuery();
            return fields;
        }

        private static bool IsRetriable(WebException ex)
        {
            if (ex.Status != WebExceptionStatus.ProtocolError)
            {
                return true;
            }

            var response = ex.Response as HttpWebResponse;
            if (response == null)
            {
                return false;
            }

            var status = (int)response.StatusCode;
            return status == 429
                || response.StatusCode == HttpStatusCode.ServiceUnavailable
                || response.StatusCode == HttpStatusCode.BadGateway
                || response.StatusCode == HttpStatusCode.GatewayTimeout;
        }
    }
}
