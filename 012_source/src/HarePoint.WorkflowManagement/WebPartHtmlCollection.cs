using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarePoint.WorkflowManagement.Base;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using HtmlAgilityPack;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// The web parts of a web part page, read from the page markup (zones, positions and web part tags).
    /// </summary>
    public class WebPartHtmlCollection : List<WebPartHtml>
    {
        private static readonly Regex RegisterDirective = new Regex(@"<%@\s*Register\s+(?<attrs>.*?)%>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex DirectiveAttribute = new Regex(@"(?<name>\w+)\s*=\s*""(?<value>[^""]*)""", RegexOptions.IgnoreCase);

        public WebPartHtmlCollection()
        {
        }

        /// <summary>Reads the web parts of the page the file stands for.</summary>
        public static WebPartHtmlCollection LoadFromSite(ClientContextEx context, FileItem page)
        {
            string html;
            using (var stream = page.GetContentReadStream())
            using (var reader = new StreamReader(stream))
            {
                html = reader.ReadToEnd();
            }

            return Parse(html);
        }

        /// <summary>Finds the web parts (tags with a web part id) inside the web part zones of the page markup.</summary>
        public static WebPartHtmlCollection Parse(string html)
        {
            var tagPrefixes = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (Match directive in RegisterDirective.Matches(html))
            {
                var attributes = DirectiveAttribute.Matches(directive.Groups["attrs"].Value).Cast<Match>()
                    .GroupBy(m => m.Groups["name"].Value, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().Groups["value"].Value, StringComparer.OrdinalIgnoreCase);
                if (attributes.TryGetValue("Tagprefix", out var prefix) && attributes.TryGetValue("Namespace", out var ns))
                {
                    attributes.TryGetValue("Assembly", out var assembly);
                    tagPrefixes[prefix] = new KeyValuePair<string, string>(ns, assembly);
                }
            }

            var doc = new HtmlDocument { OptionOutputOriginalCase = true };
            doc.LoadHtml(html);

            var result = new WebPartHtmlCollection();
            var zones = doc.DocumentNode.Descendants()
                .Where(n => n.OriginalName.Equals("WebPartPages:WebPartZone", StringComparison.OrdinalIgnoreCase));
            foreach (var zone in zones)
            {
                var zoneName = zone.GetAttributeValue("ID", string.Empty);
                var index = 0;
                var webParts = zone.Descendants()
                    .Where(n => n.NodeType == HtmlNodeType.Element && !string.IsNullOrEmpty(n.GetAttributeValue("__WebPartId", null)));
                foreach (var node in webParts)
                {
                    var tag = node.OriginalName;
                    var colon = tag.IndexOf(':');
                    var typeName = tag;
                    string assemblyName = null;
                    if (colon > 0 && tagPrefixes.TryGetValue(tag.Substring(0, colon), out var registration))
                    {
                        typeName = registration.Key + "." + tag.Substring(colon + 1);
                        assemblyName = registration.Value;
                    }

                    result.Add(new WebPartHtml
                    {
                        Id = new Guid(node.GetAttributeValue("__WebPartId", string.Empty)),
                        ZoneName = zoneName,
                        ZoneIndex = int.TryParse(node.GetAttributeValue("PartOrder", null), out var partOrder) ? partOrder : index,
                        TypeName = typeName,
                        AssemblyName = assemblyName,
                        Html = node.OuterHtml
                    });
                    index++;
                }
            }

            return result;
        }
    }
}
