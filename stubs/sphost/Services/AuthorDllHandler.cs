// Stand-in for SharePoint's FrontPage Server Extensions RPC (/_vti_bin/_vti_aut/author.dll of every web): the
// methods get document, getDocsMetaInfo, put document and set document meta-info over the farm's files. Not the real product.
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
    /// the meta-info of the documents of url_list; put document stores the document that follows the arguments' line
    /// (put_option: overwrite, or edit of the version the client last got; createdir; migrationsemantics keeps the
    /// meta-info's times and users); set document meta-info applies meta-info to a document. Failures are the packet's
    /// status list, as FrontPage reports them; other methods are not served (501).
    /// </summary>
    public class AuthorDllHandler : IHttpHandler
    {
        /// <summary>The path of the handler under a web.</summary>
        public const string Path = "/_vti_bin/_vti_aut/author.dll";

        /// <summary>The status reported for a URL that names no document (or version) of the web: 0x00090002, of FrontPage's Service range.</summary>
        private const int UrlNotFound = 589826;

        /// <summary>The status reported for an edit of a document changed since the client got it: 0x0009000E.</summary>
        private const int FileModified = 589838;

        /// <summary>A meta-info time (UTC), as FrontPage writes it.</summary>
        private const string TimeFormat = "dd MMM yyyy HH:mm:ss '-0000'";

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
                case "put document":
                    packet = PutDocument(context, web, Argument(arguments, "document"), Argument(arguments, "put_option").Split(','), body.Skip(end < 0 ? body.Length : end + 1).ToArray());
                    break;
                case "set document meta-info":
                    packet = SetDocumentMetaInfo(context, web, Argument(arguments, "document_name"), Vector(Argument(arguments, "meta_info")).ToList());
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
        /// as far as the farm keeps versions; null where it has no such version.
        /// </summary>
        internal static byte[] OpenVersion(SPFile file, string version)
        {
            if (string.IsNullOrEmpty(version))
            {
                return file.OpenBinary();
            }

            Match number = Regex.Match(version, @"^[Vv]?(\d+)\.(\d+)$");
            if (!number.Success)
            {
                return null;
            }

            int id = int.Parse(number.Groups[1].Value, CultureInfo.InvariantCulture) * 512 + int.Parse(number.Groups[2].Value, CultureInfo.InvariantCulture);
            if (id == file.UIVersion)
            {
                return file.OpenBinary();
            }

            SPFileVersion earlier = file.Versions.GetVersionFromID(id);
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

        /// <summary>
        /// Stores the document of the DOCINFO "[document_name=NAME;meta_info=[KEY;TYPE|VALUE;...]]" in its folder (a
        /// library's document with its item), answering its name and meta-info as saved.
        /// </summary>
        private static string PutDocument(HttpContext context, string web, string document, string[] options, byte[] content)
        {
            Match info = Regex.Match(document, @"^\[document_name=((?:\\.|[^;\\\]])*)(?:;meta_info=(\[(?:\\.|[^\\\]])*\]))?\]$");
            string name = Regex.Replace(info.Groups[1].Value, @"\\(.)", "$1");
            List<string> metaInfo = Vector(info.Groups[2].Value).ToList();
            using (SPSite site = OpenSite(context, web, name))
            {
                SPWeb target = site.OpenWeb();
                SPFile file = target.GetFile(web + "/" + name);
                // With migrationsemantics the meta-info's times are the ones to keep, not those the client last got.
                if (file.Exists && !options.Contains("overwrite") && !(options.Contains("edit") && (options.Contains("migrationsemantics") || MetaValue(metaInfo, "vti_timelastmodified") == file.TimeLastModified.ToUniversalTime().ToString(TimeFormat, CultureInfo.InvariantCulture))))
                {
                    return Status(FileModified, string.Format("The file '{0}' has been modified on {1} since you last retrieved it.", name, file.TimeLastModified));
                }

                string[] path = file.Url.Split('/');
                SPFolder folder = target.GetFolder(string.Join("/", path.Take(path.Length - 1)));
                if (!folder.Exists && !options.Contains("createdir"))
                {
                    return Status(UrlNotFound, string.Format("The folder '{0}' does not exist in this Web.", folder.Url));
                }

                for (int depth = 1; depth < path.Length; depth++)
                {
                    target.Folders.Add(string.Join("/", path.Take(depth)));
                }

                file = folder.Files.Add(path.Last(), content, true);
                if (options.Contains("migrationsemantics"))
                {
                    Apply(file, metaInfo);
                }

                return string.Format("<p>message=successfully put document '{0}' as '{0}'\n<p>document=\n<ul>\n<li>document_name={0}\n{1}</ul>\n", Encode(name), MetaInfo(file, content.Length));
            }
        }

        private static string SetDocumentMetaInfo(HttpContext context, string web, string name, List<string> metaInfo)
        {
            using (SPSite site = OpenSite(context, web, name))
            {
                SPFile file = site.OpenWeb().GetFile(web + "/" + name);
                if (!file.Exists)
                {
                    return Status(UrlNotFound, string.Format("There is no file with URL '{0}' in this Web.", name));
                }

                Apply(file, metaInfo);
                return string.Format("<p>document=\n<ul>\n<li>document_name={0}\n{1}</ul>\n", Encode(name), MetaInfo(file, file.OpenBinary().Length));
            }
        }

        /// <summary>
        /// Applies the meta-info the farm keeps for a document: its times (vti_timecreated, vti_timelastmodified) to
        /// the file and its item, its author and editor (vti_author, vti_modifiedby: logins) to its item.
        /// </summary>
        private static void Apply(SPFile file, List<string> metaInfo)
        {
            string created = MetaValue(metaInfo, "vti_timecreated");
            string modified = MetaValue(metaInfo, "vti_timelastmodified");
            string author = MetaValue(metaInfo, "vti_author");
            string editor = MetaValue(metaInfo, "vti_modifiedby");
            lock (FarmData.Current.SyncRoot)
            {
                file.Data.Created = created != null ? Time(created) : file.Data.Created;
                file.Data.Modified = modified != null ? Time(modified) : file.Data.Modified;
            }

            SPListItem item = file.Item;
            if (item == null || metaInfo.Count == 0)
            {
                return;
            }

            item["Created"] = file.TimeCreated;
            item["Modified"] = file.TimeLastModified;
            if (author != null)
            {
                item["Author"] = file.Web.EnsureUser(author);
            }

            if (editor != null)
            {
                item["Editor"] = file.Web.EnsureUser(editor);
            }

            item.SystemUpdate();
        }

        /// <summary>The value of the meta-info key (the text after its type, as "TW|"), or null; the list holds keys and values in turn.</summary>
        private static string MetaValue(List<string> metaInfo, string key)
        {
            int index = metaInfo.FindIndex(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
            return index < 0 || index % 2 != 0 || index + 1 >= metaInfo.Count ? null : metaInfo[index + 1].Substring(metaInfo[index + 1].IndexOf('|') + 1);
        }

        private static DateTime Time(string value)
        {
            return DateTime.ParseExact(value, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
        }

        /// <summary>The meta-info list of a document: its size and times (UTC, as FrontPage writes them).</summary>
        private static string MetaInfo(SPFile file, long size)
        {
            return string.Format(CultureInfo.InvariantCulture, "<li>meta_info=\n<ul>\n<li>vti_filesize\n<li>IR|{0}\n<li>vti_timecreated\n<li>TR|{1}\n<li>vti_timelastmodified\n<li>TR|{2}\n</ul>\n",
                size, file.TimeCreated.ToUniversalTime().ToString(TimeFormat, CultureInfo.InvariantCulture), file.TimeLastModified.ToUniversalTime().ToString(TimeFormat, CultureInfo.InvariantCulture));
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
