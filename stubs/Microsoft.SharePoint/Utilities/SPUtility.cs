// Stand-in for SharePoint's SPUtility: e-mail dropped as .eml files into the mail folder under the host's root,
// and localized strings read from the parts' resx in its Resources folder. Not the real product.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        private static int mailCount;

        /// <summary>The folder the farm's outgoing e-mail is dropped into.</summary>
        internal static string MailFolder
        {
            get { return Path.Combine(FarmData.SetupPath, "mail"); }
        }

        /// <summary>The folder of the hive (the host's web root) at the relative path; backslashes are accepted.</summary>
        public static string GetGenericSetupPath(string strSubdir)
        {
            return Path.Combine(FarmData.SetupPath, strSubdir.Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar));
        }

        /// <summary>Redirects the response; with UseSource, to the request's Source parameter where it has one.</summary>
        public static bool Redirect(string url, SPRedirectFlags flags, System.Web.HttpContext context)
        {
            string source = context.Request.QueryString["Source"];
            context.Response.Redirect((flags & SPRedirectFlags.UseSource) != 0 && !string.IsNullOrEmpty(source) ? source : url);
            return true;
        }

        /// <summary>Redirects the response to the URL with the query string.</summary>
        public static bool Redirect(string url, SPRedirectFlags flags, System.Web.HttpContext context, string queryString)
        {
            return Redirect(string.IsNullOrEmpty(queryString) ? url : url + "?" + queryString, flags, context);
        }

        /// <summary>
        /// Ends the request as SharePoint's access denied page does: 401 for an anonymous user (who may sign in), 403
        /// for a signed-in one.
        /// </summary>
        public static void HandleAccessDenied(Exception ex)
        {
            System.Web.HttpContext context = System.Web.HttpContext.Current;
            context.Response.Clear();
            context.Response.StatusCode = context.User != null && context.User.Identity.IsAuthenticated ? 403 : 401;
            context.Response.Write("Access denied. " + System.Web.HttpUtility.HtmlEncode(ex.Message));
            context.Response.End();
        }

        /// <summary>The absolute URL of a server-relative URL (absolute URLs stay as they are).</summary>
        public static string GetFullUrl(SPSite Site, string WebUrl)
        {
            return WebUrl.Contains("://") ? WebUrl : Administration.SPWebApplication.PublicUrl.TrimEnd('/') + "/" + WebUrl.TrimStart('/');
        }

        public static string CreateISO8601DateTimeFromSystemDateTime(DateTime dtValue)
        {
            return dtValue.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        /// <summary>Whether the farm has an outgoing e-mail server: the web application has a sender address.</summary>
        public static bool IsEmailServerSet(SPWeb web)
        {
            return web.Site.WebApplication.OutboundMailServiceInstance != null;
        }

        public static string ConcatUrls(string firstPart, string secondPart)
        {
            return firstPart.TrimEnd('/') + "/" + secondPart.TrimStart('/');
        }

        public static bool SendEmail(SPWeb web, StringDictionary messageHeaders, string messageBody)
        {
            if (string.IsNullOrEmpty(messageHeaders["to"]))
            {
                return false;
            }

            StringBuilder message = new StringBuilder();
            foreach (DictionaryEntry header in messageHeaders.Cast<DictionaryEntry>().OrderBy(h => (string)h.Key))
            {
                message.AppendFormat("{0}: {1}\r\n", header.Key, header.Value);
            }

            message.Append("\r\n").Append(messageBody);
            Directory.CreateDirectory(MailFolder);
            File.WriteAllText(Path.Combine(MailFolder, string.Format("{0:yyyyMMddHHmmssfff}-{1:D6}-{2:N}.eml", DateTime.Now, System.Threading.Interlocked.Increment(ref mailCount), Guid.NewGuid())), message.ToString(), new UTF8Encoding(false));
            return true;
        }

        public static bool SendEmail(SPWeb web, bool fAppendHtmlTag, bool fHtmlEncode, string to, string subject, string htmlBody)
        {
            string body = fHtmlEncode ? System.Web.HttpUtility.HtmlEncode(htmlBody) : htmlBody;
            StringDictionary headers = new StringDictionary
            {
                { "to", to },
                { "subject", subject },
                { "from", FarmData.Current.WebApplication.OutboundMailSenderAddress },
                { "content-type", "text/html; charset=utf-8" }
            };
            return SendEmail(web, headers, fAppendHtmlTag ? "<html><body>" + body + "</body></html>" : body);
        }

        /// <summary>"$Resources:File,Key" (or "$Resources:Key" in the default file) from Resources/File[.culture].resx; else the source itself.</summary>
        public static string GetLocalizedString(string source, string defaultResourceFile, uint language)
        {
            if (source == null || !source.StartsWith("$Resources:", StringComparison.Ordinal))
            {
                return source;
            }

            string[] parts = source.Substring("$Resources:".Length).Split(new[] { ',' }, 2);
            string file = parts.Length == 2 ? parts[0] : defaultResourceFile;
            string key = parts[parts.Length - 1].Trim();
            string culture = new CultureInfo((int)language).Name;
            foreach (string name in new[] { file + "." + culture + ".resx", file + ".resx" })
            {
                string path = Path.Combine(FarmData.SetupPath, "Resources", name);
                XElement value = File.Exists(path) ? XElement.Load(path).Elements("data").Where(d => (string)d.Attribute("name") == key).Select(d => d.Element("value")).FirstOrDefault() : null;
                if (value != null)
                {
                    return value.Value;
                }
            }

            return source;
        }
    }
}
