using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using HtmlAgilityPack;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// Turns a web part read from a source page's markup into web part XML (v3) to import into a page of the target list.
    /// </summary>
    public class WebPartHtmlPatcher
    {
        private static readonly XNamespace WebPartNamespace = "http://schemas.microsoft.com/WebPart/v3";

        /// <summary>Markup attributes that belong to the page parser, not to the web part.</summary>
        private static readonly HashSet<string> SkippedAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "runat", "ID", "__WebPartId", "__MarkupType", "__designer:IsClosed", "PartOrder", "WebPart"
        };

        private readonly ClientContextEx _context;
        private readonly List _targetList;
        private readonly File _targetFile;

        public WebPartHtmlPatcher(ClientContextEx context, List targetList, File targetFile)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _targetList = targetList ?? throw new ArgumentNullException(nameof(targetList));
            _targetFile = targetFile ?? throw new ArgumentNullException(nameof(targetFile));
        }

        /// <summary>
        /// Builds the importable XML of the web part: its markup attributes and inner elements become properties,
        /// the list it shows becomes the target list, then the parameters' properties and replacements apply.
        /// </summary>
        public string PrepareWebPartForImport(WebPartHtml webPart, WebPartImportParameters parameters)
        {
            if (webPart == null) throw new ArgumentNullException(nameof(webPart));

            var doc = new HtmlDocument { OptionOutputOriginalCase = true };
            doc.LoadHtml(webPart.Html);
            var node = doc.DocumentNode.ChildNodes.First(n => n.NodeType == HtmlNodeType.Element);

            var properties = new List<KeyValuePair<string, string>>();
            foreach (var attribute in node.Attributes)
            {
                if (SkippedAttributes.Contains(attribute.OriginalName) || attribute.OriginalName.StartsWith("__designer", StringComparison.OrdinalIgnoreCase))
                    continue;
                properties.Add(new KeyValuePair<string, string>(attribute.OriginalName, WebUtility.HtmlDecode(attribute.Value)));
            }

            foreach (var child in node.ChildNodes.Where(n => n.NodeType == HtmlNodeType.Element))
            {
                properties.Add(new KeyValuePair<string, string>(child.OriginalName, child.InnerHtml.Trim()));
            }

            var listId = _targetList.Id;
            SetProperty(properties, "ListId", listId.ToString("D").ToLower(), false);
            SetProperty(properties, "ListName", listId.ToString("B").ToUpper(), false);
            SetProperty(properties, "ListUrl", string.Empty, false);
            var listUrl = _targetList.RootFolder.ServerRelativeUrl;
            SetProperty(properties, "DetailLink", listUrl, false);
            SetProperty(properties, "TitleUrl", listUrl, false);
            var definition = properties.FirstOrDefault(p => p.Key.Equals("XmlDefinition", StringComparison.OrdinalIgnoreCase));
            if (definition.Key != null && _targetFile.IsPropertyAvailable("ServerRelativeUrl"))
            {
                var viewUrl = _targetFile.ServerRelativeUrl;
                var webUrl = _context.Web.IsPropertyAvailable("ServerRelativeUrl") ? _context.Web.ServerRelativeUrl.TrimEnd('/') + "/" : "/";
                if (viewUrl.StartsWith(webUrl, StringComparison.OrdinalIgnoreCase))
                    viewUrl = viewUrl.Substring(webUrl.Length);
                var patched = Regex.Replace(definition.Value, @"(<View\b[^>]*?\bUrl="")[^""]*("")", "${1}" + viewUrl + "${2}", RegexOptions.IgnoreCase);
                SetProperty(properties, definition.Key, patched, false);
            }

            if (parameters != null)
            {
                foreach (var property in parameters.Properties)
                    SetProperty(properties, property.Key, property.Value, true);
            }

            var type = string.IsNullOrEmpty(webPart.AssemblyName) ? webPart.TypeName : webPart.TypeName + ", " + webPart.AssemblyName;
            var xml = new XDocument(
                new XElement(WebPartNamespace + "webParts",
                    new XElement(WebPartNamespace + "webPart",
                        new XElement(WebPartNamespace + "metaData",
                            new XElement(WebPartNamespace + "type", new XAttribute("name", type)),
                            new XElement(WebPartNamespace + "importErrorMessage", "Cannot import this Web Part.")),
                        new XElement(WebPartNamespace + "data",
                            new XElement(WebPartNamespace + "properties",
                                properties.Select(p => new XElement(WebPartNamespace + "property",
                                    new XAttribute("name", p.Key),
                                    new XAttribute("type", "string"),
                                    p.Value))))))).ToString();

            if (parameters != null)
            {
                foreach (var replacement in parameters.Strings)
                    xml = Regex.Replace(xml, Regex.Escape(replacement.Key), (replacement.Value ?? string.Empty).Replace("$", "$$"), RegexOptions.IgnoreCase);
            }

            return xml;
        }

        private static void SetProperty(List<KeyValuePair<string, string>> properties, string name, string value, bool addIfMissing)
        {
            var index = properties.FindIndex(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
                properties[index] = new KeyValuePair<string, string>(properties[index].Key, value);
            else if (addIfMissing)
                properties.Add(new KeyValuePair<string, string>(name, value));
        }
    }
}
