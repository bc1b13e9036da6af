using System;
using System.Linq;
using System.Web.Services.Protocols;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;

namespace HarePoint.WorkflowMigrator.Common
{
    /// <summary>
    /// URL and site helpers around a <see cref="ClientContextEx"/>.
    /// </summary>
    public static class Helpers
    {
        /// <summary>
        /// The ID of the "InfoPath Forms Services support" site collection feature, which browser-enabled
        /// form templates need.
        /// </summary>
        public static readonly Guid XsdFeatureId = new Guid("c88c4ff1-dbf5-4649-ad9f-c6c426ebcbf5");

        /// <summary>
        /// Converts a server-relative URL (/sites/a/Lists/b) to a URL relative to the context's site (Lists/b).
        /// A URL outside the site is returned unchanged, so it stays server-relative.
        /// </summary>
        public static string ConvertToSiteRelativeUrl(ClientContextEx context, string serverRelativeUrl)
        {
            if (context == null) throw new ArgumentNullException("context");
            if (serverRelativeUrl == null) throw new ArgumentNullException("serverRelativeUrl");

            var sitePath = Uri.UnescapeDataString(new Uri(context.Url).AbsolutePath).TrimEnd('/');
            if (serverRelativeUrl.StartsWith(sitePath, StringComparison.OrdinalIgnoreCase)
                && (serverRelativeUrl.Length == sitePath.Length || serverRelativeUrl[sitePath.Length] == '/'))
            {
                return serverRelativeUrl.Substring(sitePath.Length).TrimStart('/');
            }

            return serverRelativeUrl;
        }

        /// <summary>
        /// Makes an absolute URL from a server-relative one, on the host of the context's site.
        /// </summary>
        public static string GetAbsoluteUrl(ClientContextEx context, string serverRelativeUrl)
        {
            if (context == null) throw new ArgumentNullException("context");

            var siteUri = new Uri(context.Url);
            return siteUri.GetLeftPart(UriPartial.Authority) + "/" + (serverRelativeUrl ?? string.Empty).TrimStart('/');
        }

        /// <summary>
        /// Makes an absolute URL from a server-relative one, using the context's site URL as it was given
        /// (so the result keeps the address the context was opened with).
        /// </summary>
        public static string GetAbsoluteUrlUsingContext(ClientContextEx context, string serverRelativeUrl)
        {
            if (context == null) throw new ArgumentNullException("context");

            var siteRelativeUrl = ConvertToSiteRelativeUrl(context, serverRelativeUrl ?? string.Empty);
            if (siteRelativeUrl.StartsWith("/", StringComparison.Ordinal))
            {
                return GetAbsoluteUrl(context, siteRelativeUrl);
            }
            return context.Url.TrimEnd('/') + "/" + siteRelativeUrl.TrimStart('/');
        }

        /// <summary>
        /// Points a SharePoint web service proxy to the context's site (site URL + <paramref name="asmxPath"/>)
        /// and gives it the context's credentials and cookies.
        /// </summary>
        public static void InitializeWebServiceProxy(SoapHttpClientProtocol proxy, string asmxPath, ClientContextEx context)
        {
            if (proxy == null) throw new ArgumentNullException("proxy");
            if (context == null) throw new ArgumentNullException("context");

            proxy.Url = context.Url.TrimEnd('/') + "/" + asmxPath.TrimStart('/');
            proxy.Credentials = context.Credentials;
            proxy.CookieContainer = context.GetCookieContainer();
        }

        /// <summary>
        /// Returns whether a feature is activated on the context's site collection or site.
        /// </summary>
        public static bool IsFeatureEnabled(ClientContextEx context, Guid featureId)
        {
            if (context == null) throw new ArgumentNullException("context");

            var siteFeatures = context.Site.Features;
            var webFeatures = context.Web.Features;
            context.Execute(() =>
            {
                context.Load(siteFeatures);
                context.Load(webFeatures);
            });

            return siteFeatures.Any(f => f.DefinitionId == featureId)
                || webFeatures.Any(f => f.DefinitionId == featureId);
        }
    }
}
