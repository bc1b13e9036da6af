using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;

namespace HarePoint.WorkflowMigrator.Common
{
    /// <summary>
    /// FrontPage Server Extensions remote procedure calls (FrontPage RPC, /_vti_bin/_vti_aut/author.dll of a site):
    /// get document, put document (with meta-info), set document meta-info and getDocsMetaInfo, as SharePoint
    /// Designer uses them to read and write the files of workflows and forms with their timestamps.
    /// </summary>
    public static class AuthorDll
    {
        private const string AuthorDllPath = "/_vti_bin/_vti_aut/author.dll";
        private const string VermeerContentType = "application/x-vermeer-urlencoded";
        private const int CopyBufferSize = 81920;

        private static readonly Regex StatusRegex = new Regex(@"<li>status=(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex MessageRegex = new Regex(@"<li>msg=([^\n<]*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex FileSizeRegex = new Regex(@"<li>vti_filesize\s*<li>IR\|(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Downloads the document (server-relative URL).
        /// </summary>
        public static Stream GetDocument(ClientContextEx context, string url)
        {
            long? size;
            return GetDocumentWithSize(context, url, out size, null);
        }

        /// <summary>
        /// Downloads the document (server-relative URL), or the given version of it ("major.minor"); returns the
        /// size the server reports in the document's meta-info.
        /// </summary>
        public static Stream GetDocumentWithSize(ClientContextEx context, string url, out long? size, string version)
        {
            var service = GetService(context, url);
            var body = "method=" + Encode("get document:" + GetServerExtensionVersion(context))
                + "&service_name=" + Encode("/")
                + "&document_name=" + Encode(service.Value)
                + "&old_theme_html=false&force=true&get_option=none"
                + "&doc_version=" + Encode(version ?? string.Empty);

            var response = Post(context, service.Key, body, null, null);

            // The response is an HTML packet (the RPC result with the document's meta-info) followed by the document.
            var end = IndexOf(response, Encoding.ASCII.GetBytes("</html>\n"));
            if (end < 0)
            {
                ThrowIfError(Encoding.UTF8.GetString(response));
                throw new InvalidOperationException("Unexpected author.dll response for " + url);
            }

            var header = Encoding.UTF8.GetString(response, 0, end);
            ThrowIfError(header);
            var start = end + "</html>\n".Length;

            size = null;
            var sizeMatch = FileSizeRegex.Match(header);
            if (sizeMatch.Success)
            {
                size = long.Parse(sizeMatch.Groups[1].Value, CultureInfo.InvariantCulture);
            }

            return new MemoryStream(response, start, response.Length - start, false);
        }

        /// <summary>
        /// Returns the size of the document (server-relative URL) from its meta-info.
        /// </summary>
        public static long GetFileSize(ClientContextEx context, string url)
        {
            var service = GetService(context, url);
            var body = "method=" + Encode("getDocsMetaInfo:" + GetServerExtensionVersion(context))
                + "&service_name=" + Encode("/")
                + "&url_list=" + Encode("[" + EscapeValue(service.Value) + "]")
                + "&listHiddenDocs=false&listLinkInfo=false";

            var response = Encoding.UTF8.GetString(Post(context, service.Key, body, null, null));
            ThrowIfError(response);

            var match = FileSizeRegex.Match(response);
            if (!match.Success)
            {
                throw new FileNotFoundException("Could not get the size of " + url, url);
            }
            return long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uploads the document with its meta-info.
        /// </summary>
        public static void PutDocument(ClientContextEx context, string url, Stream stream, MetaInfoDictionary metaInfo)
        {
            PutDocument(context, url, stream, -1, true, null, metaInfo, null);
        }

        /// <summary>
        /// Uploads the document (server-relative URL; folders are created), overwriting or adding a version of an
        /// existing one, with the check-in comment and meta-info (e.g. vti_timecreated, vti_timelastmodified);
        /// reports progress in percent.
        /// </summary>
        public static void PutDocument(ClientContextEx context, string url, Stream stream, long size = -1, bool overwrite = true,
            string comment = null, MetaInfoDictionary metaInfo = null, Action<int> progress = null)
        {
            var service = GetService(context, url);
            var document = "[document_name=" + EscapeValue(service.Value) + ";meta_info=[" + FormatMetaInfo(metaInfo) + "]]";
            var body = "method=" + Encode("put document:" + GetServerExtensionVersion(context))
                + "&service_name=" + Encode("/")
                + "&document=" + Encode(document)
                + "&put_option=" + Encode(overwrite ? "overwrite,createdir,migrationsemantics" : "edit,createdir,migrationsemantics")
                + "&comment=" + Encode(comment ?? string.Empty)
                + "&keep_checked_out=false\n";

            var response = Encoding.UTF8.GetString(Post(context, service.Key, body, stream, size >= 0 ? size : (long?)null, progress));
            ThrowIfError(response);
        }

        /// <summary>
        /// Sets meta-info properties of the document (server-relative URL).
        /// </summary>
        public static void SetMetaInfo(ClientContextEx context, string url, MetaInfoDictionary metaInfo)
        {
            var service = GetService(context, url);
            var body = "method=" + Encode("set document meta-info:" + GetServerExtensionVersion(context))
                + "&service_name=" + Encode("/")
                + "&document_name=" + Encode(service.Value)
                + "&meta_info=" + Encode("[" + FormatMetaInfo(metaInfo) + "]");

            var response = Encoding.UTF8.GetString(Post(context, service.Key, body, null, null));
            ThrowIfError(response);
        }

        private static string GetServerExtensionVersion(ClientContextEx context)
        {
            return context.ServerVersion.Major + ".0.0.0";
        }

        /// <summary>
        /// The author.dll URL to call and the document name relative to it: the context's web when the document
        /// lies in it, else the server root.
        /// </summary>
        private static KeyValuePair<string, string> GetService(ClientContextEx context, string url)
        {
            var webUri = new Uri(context.Url.TrimEnd('/') + "/");
            var isAbsolute = url.StartsWith(Uri.UriSchemeHttp + ":", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith(Uri.UriSchemeHttps + ":", StringComparison.OrdinalIgnoreCase);
            var documentUri = isAbsolute ? new Uri(url) : new Uri(webUri, url);

            var webPath = Uri.UnescapeDataString(webUri.AbsolutePath);
            var documentPath = Uri.UnescapeDataString(documentUri.AbsolutePath);
            if (documentPath.StartsWith(webPath, StringComparison.OrdinalIgnoreCase))
            {
                return new KeyValuePair<string, string>(
                    webUri.GetLeftPart(UriPartial.Path).TrimEnd('/') + AuthorDllPath,
                    documentPath.Substring(webPath.Length));
            }

            return new KeyValuePair<string, string>(
                webUri.GetLeftPart(UriPartial.Authority) + AuthorDllPath,
                documentPath.TrimStart('/'));
        }

        /// <summary>
        /// Meta-info list "name;TYPE|value;...": values already typed (e.g. "TW|...") are kept, others are strings.
        /// </summary>
        private static string FormatMetaInfo(MetaInfoDictionary metaInfo)
        {
            if (metaInfo == null)
            {
                return string.Empty;
            }

            var parts = new List<string>();
            foreach (var property in metaInfo)
            {
                var value = property.Value ?? string.Empty;
                if (!Regex.IsMatch(value, @"^[A-Z]{2}\|"))
                {
                    value = "SW|" + value;
                }
                var bar = value.IndexOf('|');
                parts.Add(EscapeValue(property.Key) + ";" + value.Substring(0, bar + 1) + EscapeValue(value.Substring(bar + 1)));
            }
            return string.Join(";", parts);
        }

        /// <summary>
        /// Escapes the characters FrontPage RPC gives a meaning to inside bracketed values.
        /// </summary>
        private static string EscapeValue(string value)
        {
            var builder = new StringBuilder();
            foreach (var c in value ?? string.Empty)
            {
                if (c == '\\' || c == ';' || c == '|' || c == '[' || c == ']' || c == '=')
                {
                    builder.Append('\\');
                }
                builder.Append(c);
            }
            return builder.ToString();
        }

        private static string Encode(string value)
        {
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        private static byte[] Post(ClientContextEx context, string serviceUrl, string body, Stream document, long? size, Action<int> progress = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(serviceUrl);
            request.Method = "POST";
            request.ContentType = VermeerContentType;
            request.Headers.Add("X-Vermeer-Content-Type", VermeerContentType);
            request.UserAgent = "MSFrontPage/" + context.ServerVersion.Major + ".0";
            request.CookieContainer = context.GetCookieContainer();
            request.Credentials = context.Credentials;
            request.PreAuthenticate = context.Credentials != null;

            var header = Encoding.UTF8.GetBytes(body);
            using (var output = request.GetRequestStream())
            {
                output.Write(header, 0, header.Length);
                if (document != null)
                {
                    var total = size ?? (document.CanSeek ? document.Length - document.Position : -1);
                    var buffer = new byte[CopyBufferSize];
                    long written = 0;
                    int read;
                    while ((read = document.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        written += read;
                        if (progress != null && total > 0)
                        {
                            progress((int)(written * 100 / total));
                        }
                    }
                }
            }

            using (var response = request.GetResponse())
            using (var input = response.GetResponseStream())
            using (var memory = new MemoryStream())
            {
                input.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Throws when the RPC packet reports a non-zero status.
        /// </summary>
        private static void ThrowIfError(string response)
        {
            var status = StatusRegex.Match(response);
            if (!status.Success || status.Groups[1].Value == "0")
            {
                return;
            }

            var message = MessageRegex.Match(response);
            throw new WebException(string.Format("author.dll error {0}: {1}", status.Groups[1].Value,
                message.Success ? System.Web.HttpUtility.HtmlDecode(message.Groups[1].Value.Trim()) : response));
        }

        private static int IndexOf(byte[] data, byte[] pattern)
        {
            for (int i = 0; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
