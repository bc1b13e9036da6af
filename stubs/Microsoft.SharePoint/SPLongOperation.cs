// Stand-in for SharePoint's long operation page ("Working on it...") and its core resource strings. Not the real product.
using System;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint
{
    /// <summary>An operation that ends with a redirect; no progress page is shown here.</summary>
    public class SPLongOperation : IDisposable
    {
        public SPLongOperation(Page page)
        {
        }

        public void Begin()
        {
        }

        public void End(string strRedirectPage, SPRedirectFlags rgfRedirect, HttpContext context, string queryString)
        {
            SPUtility.Redirect(string.IsNullOrEmpty(queryString) ? strRedirectPage : strRedirectPage + "?" + queryString, rgfRedirect, context);
        }

        public void End(string strRedirectPage, SPRedirectFlags rgfRedirect, HttpContext context, string queryString, string strScript)
        {
            End(strRedirectPage, rgfRedirect, context, queryString);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>SharePoint's own strings: the core resource file (Resources/core.resx under the web root).</summary>
    public static class SPResource
    {
        public static string GetString(string name, params object[] values)
        {
            return string.Format(SPUtility.GetLocalizedString("$Resources:core," + name, null, 1033), values);
        }
    }
}
