// The host's stand-in for SharePoint's virtual path provider: a page stored in a web (a web part page that a program or
// feature added to a web's folder, such as 004's Support.aspx) is compiled from its stored markup where the web root has
// no file of that path, as SharePoint serves a web's pages from its content database. Not the real product.
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Caching;
using System.Web.Hosting;

namespace SPHost
{
    internal sealed class WebPageProvider : VirtualPathProvider
    {
        public override bool FileExists(string virtualPath)
        {
            return Previous.FileExists(virtualPath) || Stored(virtualPath) != null;
        }

        public override VirtualFile GetFile(string virtualPath)
        {
            byte[] content = Previous.FileExists(virtualPath) ? null : Stored(virtualPath);
            return content == null ? Previous.GetFile(virtualPath) : new StoredPage(virtualPath, content);
        }

        /// <summary>A stored page has no file to watch.</summary>
        public override CacheDependency GetCacheDependency(string virtualPath, IEnumerable virtualPathDependencies, DateTime utcStart)
        {
            return Previous.FileExists(virtualPath) ? Previous.GetCacheDependency(virtualPath, virtualPathDependencies, utcStart) : null;
        }

        /// <summary>The markup of the .aspx page stored at the path in a web of a site collection, or null.</summary>
        private static byte[] Stored(string virtualPath)
        {
            string url = "http://localhost" + VirtualPathUtility.ToAbsolute(virtualPath);
            return string.Equals(VirtualPathUtility.GetExtension(virtualPath), ".aspx", StringComparison.OrdinalIgnoreCase) ? HostModule.WebFile(url, url) : null;
        }

        private sealed class StoredPage : VirtualFile
        {
            private readonly byte[] content;

            public StoredPage(string virtualPath, byte[] content)
                : base(virtualPath)
            {
                this.content = content;
            }

            /// <summary>
            /// The markup; one stored as UTF-16 without a byte order mark (as 004's demo pack writes Support.aspx: the
            /// second byte zero) is read as UTF-16, as Windows' text detection (IsTextUnicode) takes such a file. A
            /// content page's whitespace after its directives and Content controls, which it does not render, is left
            /// out: Mono's compiler gives such whitespace of a page read through a path provider no line (CS1576).
            /// </summary>
            public override Stream Open()
            {
                bool utf16 = content.Length > 1 && content.Length % 2 == 0 && content[0] != 0 && content[1] == 0;
                string markup = utf16 ? Encoding.Unicode.GetString(content) : new StreamReader(new MemoryStream(content), Encoding.UTF8, true).ReadToEnd();
                if (Regex.IsMatch(markup, "<%@\\s*Page[^%]*MasterPageFile", RegexOptions.IgnoreCase))
                {
                    markup = Regex.Replace(markup, "(<%@[^%]*%>|</asp:Content>)\\s+", "$1", RegexOptions.IgnoreCase);
                }

                return new MemoryStream(Encoding.UTF8.GetBytes(markup));
            }
        }
    }
}
