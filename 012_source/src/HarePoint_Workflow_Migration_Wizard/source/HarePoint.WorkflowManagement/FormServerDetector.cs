/*
 * Gets a SharePoint server's major version by requesting FormServerDetector.aspx under _layouts
 * and reading the FormServerVersion attribute of the response's first node. Requests go through a
 * WebClient that carries the cookies and credentials from the client context or web service
 * wrapper. Run retries downloads. If the download still fails with a WebException and the known
 * version is above 14, that version is returned instead.
 */
using System;
using System.Net;
using System.Threading;
using HarePoint.WorkflowManagement.WebServiceWrappers;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using HtmlAgilityPack;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// Allows to detect SharePoint server version using Form Server web.
    /// </summary>
    internal class FormServerDetector
    {
        /// <summary>
        /// Web URL.
        /// </summary>
        private readonly string _webUrl;

        /// <summary>
        /// Web client instance.
        /// </summary>
        private readonly WebClient _webClient;

        /// <summary>
        /// A major version of SharePoint ServerVersion.
        /// </summary>
        private readonly int _serverVersion;

        public FormServerDetector(ClientContextEx context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            _webUrl = context.Url;
            _serverVersion = context.ServerVersion.Major;
            // Reusing the context's cookies keeps the authenticated session for the plain HTTP
            // request.
            _webClient = new WebClientEx(context.GetCookieContainer());
            if (context.Credentials != null)
                _webClient.Credentials = context.Credentials;
        }

        public FormServerDetector(SharePointWebServiceWrapper ws)
        {
            if (ws == null) throw new ArgumentNullException(nameof(ws));
            _webUrl = ws.SiteUrl;
            _serverVersion = ws.ServerVersion;
            _webClient = new WebClientEx(ws.Cookies);
            if (ws.Credentials != null)
                _webClient.Credentials = ws.Credentials;
        }

        public int GetVersion()
        {
            // Trailing slashes are trimmed so the path does not contain "//".
            var url = _webUrl.TrimEnd(new[] { '/' }) + "/_layouts/FormServerDetector.aspx?FormServerVersion=check";
            try
            {
                var str = DownloadString(url);
                var doc = new HtmlDocument();
                doc.LoadHtml(str);
                // Only the first node is checked, so the response must begin with a server
                // element.
                var node = doc.DocumentNode.FirstChild;
                if (node.Name == "server")
                {
                    // Yields 0 when the attribute is missing, and 0 counts as an invalid response.
                    var sv = node.GetAttributeValue("FormServerVersion", 0);
                    if (sv != 0)
                        return sv;
                }
                // This exception is not caught by the WebException handler below, so it reaches
                // the caller.
                throw new InvalidOperationException("The server returned invalid response. " + str);
            }
            catch (WebException)
            {
                // The fallback applies only to WebException; at version 14 or below the error is
                // rethrown.
                if (_serverVersion > 14) //since sp13 there are form server 15 / 16 etc, so fall back to appropriate version
                    return _serverVersion;
                throw;
            }
        }

        protected string DownloadString(string url)
        {
            return Run(() => _webClient.DownloadString(url));
        }

        /// <summary>
        /// Tries up to MaxAttempts times, waiting 500 × attempt ms after each failure (0, 500,
        /// 1000, 1500 ms with 5 attempts) and rethrowing the last failure. Exception types other
        /// than these three propagate at once.
        /// </summary>
        protected T Run<T>(Func<T> requestAction)
        {
            for (var attempt = 0; attempt < Globals.MaxAttempts; attempt++)
            {
                try
                {
                    var x = requestAction();
                    return x;
                }
                catch (WebException)
                {
                    if (attempt == Globals.MaxAttempts - 1)
                        throw;
                    Thread.Sleep(500 * attempt);
                    continue;
                }
                catch (System.IO.IOException)
                {
                    if (attempt == Globals.MaxAttempts - 1)
                        throw;
                    Thread.Sleep(500 * attempt);
                    continue;
                }
                catch (InvalidOperationException)
                {
                    if (attempt == Globals.MaxAttempts - 1)
                        throw;
                    Thread.Sleep(500 * attempt);
                    continue;
                }
            }
            // Reached only when MaxAttempts is zero or negative.
            throw new InvalidOperationException();
        }
    }
}
