// Stand-in for SharePoint's FrontPage Server Extensions RPC (/_vti_bin/_vti_aut/author.dll of every web): the
// methods get document and getDocsMetaInfo over the farm's files. Not the real product.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace SPHost
{
    /// <summary>
    /// Answers FrontPage RPC posts (application/x-vermeer-urlencoded: method=NAME:VERSION&amp;service_name=/&amp;...)
    /// with the RPC HTML packet; document names are relative to the web the author.dll URL is under. get document
    /// sends the document (or the version doc_version names, "major.minor") after the packet; getDocsMetaInfo lists
    /// the meta-info of the documents of url_list. Failures are the packet's status list, as FrontPage reports them;
    /// other methods are not served (501).
    /// </summary>
    public class AuthorDllHandler : IHttpHandler
    {
        /// <summary>The path of the handler under a web.</summary>
        public const string Path = "/_vti_bin/_vti_aut/author.dll";

        /// <summary>The status reported for a URL that names no document (or version) of the web: 0x00090002, of FrontPage's Service range.</summary>
        private const int UrlNotFound = 589826;

        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            byte[] body;
            using (MemoryStream input = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(input);
                body = input.ToArray();
            }

            // The arguments end at the first line end (put document's document follows it).
            int end = Array.IndexOf(body, (byte)'\n');
            Dictionary<string, string> arguments = Encoding.UTF8.GetString(body, 0, end < 0 ? body.Length : end)
                .Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(a => a.Split(new[] { '=' }, 2))
                .GroupBy(a => HttpUtility.UrlDecode(a[0]), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last().Length > 1 ? HttpUtility.UrlDecode(g.Last()[1]) : string.Empty, StringComparer.OrdinalIgnoreCase);
            string method;
            arguments.TryGetValue("method", out method);
            string name = (method ?? string.Empty).Split(':')[0];
            Version farm = SPFarm.Local.BuildVersion;
            string echo = string.Format(CultureInfo.InvariantCulture, "{0}:{1}.{2}.0.{3}", name, farm.Major, farm.Minor, farm.Build);
            string web = context.Request.Path.Substring(0, context.Request.Path.Length - Path.Length);

            byte[] document = null;
            string packet;
            switch (name)
            {
                case "get document":
                    packet = GetDocument(context, web, Argument(arguments, "document_name"), Argument(arguments, "doc_version"), out document);
                    break;
                case "getDocsMetaInfo":
                    packet = GetDocsMetaInfo(context, web, Vector(Argument(arguments, "url_list")));
                    break;
                default:
                    // The stand-in serves no other method.
                    context.Response.StatusCode = 501;
                    context.Response.Write(string.Format("The method '{0}' is not served here.", HttpUtility.HtmlEncode(method)));
                    return;
            }

            context.Response.ContentType = document != null ? "application/octet-stream" : "text/html";
            context.Response.BinaryWrite(Encoding.UTF8.GetBytes("<html><head><title>vermeer RPC packet</title></head>\n<body>\n<p>method=" + Encode(echo) + "\n" + packet + "</body>\n</html>\n"));
            if (document != null)
            {
                context.Response.BinaryWrite(document);
            }
        }

        /// <summary>
        /// The content of the file's version "major.minor" (or "Vmajor.minor"; the current one for an empty version)
        /// as far as the farm keeps versions (major versions, each saved over the last); null where it has no such version.
        /// </summary>
        internal static byte[] OpenVersion(SPFile file, string version)
        {
            if (string.IsNullOrEmpty(version))
            {
                return file.OpenBinary();
            }

            Match number = Regex.Match(version, @"^[Vv]?(\d+)\.(\d+)$");
            if (!number.Success || number.Groups[2].Value.Trim('0').Length > 0)
            {
                return null;
            }

            int major = int.Parse(number.Groups[1].Value, CultureInfo.InvariantCulture);
            if (major == file.Versions.Count + 1)
            {
                return file.OpenBinary();
            }

            SPFileVersion earlier = major > 0 ? file.Versions.GetVersionFromID(major * 512) : null;
            return earlier == null ? null : earlier.OpenBinary();
        }

        private static string GetDocument(HttpContext context, string web, string name, string version, out byte[] document)
        {
            document = null;
            using (SPSite site = OpenSite(context, web, name))
            {
                SPFile file = site.OpenWeb().GetFile(web + "/" + name);
                if (!file.Exists)
                {
                    return Status(UrlNotFound, string.Format("There is no file with URL '{0}' in this Web.", name));
                }

                document = OpenVersion(file, version);
                if (document == null)
                {
                    return Status(UrlNotFound, string.Format("Version '{0}' of '{1}' does not exist.", version, name));
                }

                return string.Format("<p>message=successfully retrieved document '{0}' from '{0}'\n<p>document=\n<ul>\n<li>document_name={0}\n{1}</ul>\n", Encode(name), MetaInfo(file, document.Length));
            }
        }

        private static string GetDocsMetaInfo(HttpContext context, string web, IEnumerable<string> urls)
        {
            StringBuilder documents = new StringBuilder();
            StringBuilder failed = new StringBuilder();
            foreach (string url in urls)
            {
                using (SPSite site = OpenSite(context, web, url))
                {
                    SPFile file = site.OpenWeb().GetFile(web + "/" + url);
                    if (file.Exists)
                    {
                        documents.AppendFormat("<ul>\n<li>document_name={0}\n{1}</ul>\n", Encode(url), MetaInfo(file, file.OpenBinary().Length));
                    }
                    else
                    {
                        failed.AppendFormat("<li>{0}\n", Encode(url));
                    }
                }
            }

            return "<p>document_list=\n<ul>\n" + documents + "</ul>\n<p>urldirs=\n<ul>\n</ul>\n" + (failed.Length > 0 ? "<p>failedUrls=\n<ul>\n" + failed + "</ul>\n" : string.Empty);
        }

        /// <summary>The meta-info list of a document: its size and times (UTC, as FrontPage writes them).</summary>
        private static string MetaInfo(SPFile file, long size)
        {
            const string time = "dd MMM yyyy HH:mm:ss '-0000'";
            return string.Format(CultureInfo.InvariantCulture, "<li>meta_info=\n<ul>\n<li>vti_filesize\n<li>IR|{0}\n<li>vti_timecreated\n<li>TR|{1}\n<li>vti_timelastmodified\n<li>TR|{2}\n</ul>\n",
                size, file.TimeCreated.ToUniversalTime().ToString(time, CultureInfo.InvariantCulture), file.TimeLastModified.ToUniversalTime().ToString(time, CultureInfo.InvariantCulture));
        }

        /// <summary>FrontPage's error report: the status list with its code and message.</summary>
        private static string Status(int status, string message)
        {
            return string.Format(CultureInfo.InvariantCulture, "<p>status=\n<ul>\n<li>status={0}\n<li>osstatus=0\n<li>msg={1}\n<li>osmsg=\n</ul>\n", status, Encode(message));
        }

        /// <summary>The site collection that holds the document (server-relative web path + "/" + document name).</summary>
        private static SPSite OpenSite(HttpContext context, string web, string name)
        {
            return new SPSite(new Uri(context.Request.Url, web + "/" + name).AbsoluteUri);
        }

        private static string Argument(Dictionary<string, string> arguments, string name)
        {
            string value;
            return arguments.TryGetValue(name, out value) ? value : string.Empty;
        }

        /// <summary>The items of a FrontPage vector "[a;b;...]"; a backslash escapes the next character.</summary>
        private static IEnumerable<string> Vector(string value)
        {
            value = value.Trim();
            value = value.StartsWith("[") && value.EndsWith("]") ? value.Substring(1, value.Length - 2) : value;
            return Regex.Matches(value, @"(?:\\.|[^;\\])+")
                .Cast<Match>()
                .Select(m => Regex.Replace(m.Value, @"\\(.)", "$1"));
        }

        private static string Encode(string value)
        {
            return HttpUtility.HtmlEncode(value);
        }
    }
}
