using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace HarePoint.WorkflowManagement.Workflows
{
    /// <summary>
    /// Parses a SharePoint Designer 2010 workflow markup (*.xoml): the list fields its actions read or write
    /// (ListId/FieldName and ExternalListId/ExternalFieldName attribute pairs) and their replacement.
    /// </summary>
    public class XomlFileParser : XomlParser
    {
        /// <summary>
        /// Which elements of the markup are scanned for list fields.
        /// </summary>
        public enum FieldScanMode
        {
            /// <summary>Only the actions of SharePoint's workflow action assemblies of the given server version.</summary>
            SharePointActions,

            /// <summary>Every element of the markup, whatever its namespace.</summary>
            All
        }

        private const string CurrentListBinding = "__list";

        private static readonly Regex ListIdValue = new Regex(
            "^" + ListIdPattern + "$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private static readonly string[][] FieldAttributePairs =
        {
            new[] { "ListId", "FieldName" },
            new[] { "ExternalListId", "ExternalFieldName" }
        };

        private readonly FieldScanMode _mode;
        private readonly int _serverVersion;

        /// <summary>
        /// Scans the actions of SharePoint's workflow action assemblies of the given version.
        /// </summary>
        public XomlFileParser(XmlDocument doc, int serverVersion)
            : base(doc)
        {
            _mode = FieldScanMode.SharePointActions;
            _serverVersion = serverVersion;
        }

        public XomlFileParser(XmlDocument doc, FieldScanMode mode)
            : base(doc)
        {
            _mode = mode;
        }

        public override IEnumerable<XomlField> GetFields()
        {
            var fields = new List<XomlField>();
            foreach (var reference in GetFieldReferences())
            {
                var field = new XomlField(reference.FieldAttribute.Value, reference.ListId);
                if (!fields.Contains(field))
                {
                    fields.Add(field);
                }
            }
            return fields;
        }

        public override void ReplaceListIdAndFieldName(Guid listId, string fieldName, Guid newListId, string newFieldName)
        {
            foreach (var reference in GetFieldReferences().ToArray())
            {
                if (reference.ListId != listId
                    || !string.Equals(reference.FieldAttribute.Value, fieldName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                reference.FieldAttribute.Value = newFieldName;
                if (newListId != listId)
                {
                    reference.ListAttribute.Value = newListId == Guid.Empty
                        ? "{ActivityBind " + Document.DocumentElement.GetAttribute("Name", "http://schemas.microsoft.com/winfx/2006/xaml")
                            + ",Path=" + CurrentListBinding + "}"
                        : "{}" + newListId.ToString("B").ToUpper();
                }
            }
        }

        private IEnumerable<FieldReference> GetFieldReferences()
        {
            foreach (XmlElement element in Document.SelectNodes("//*"))
            {
                if (!IsScanned(element))
                {
                    continue;
                }

                foreach (var pair in FieldAttributePairs)
                {
                    var listAttribute = element.GetAttributeNode(pair[0]);
                    var fieldAttribute = element.GetAttributeNode(pair[1]);
                    if (listAttribute == null || fieldAttribute == null || string.IsNullOrEmpty(fieldAttribute.Value))
                    {
                        continue;
                    }

                    Guid listId;
                    if (TryParseListId(listAttribute.Value, out listId))
                    {
                        yield return new FieldReference(listAttribute, fieldAttribute, listId);
                    }
                }
            }
        }

        private bool IsScanned(XmlElement element)
        {
            if (_mode == FieldScanMode.All)
            {
                return true;
            }

            var ns = element.NamespaceURI;
            return (ns.StartsWith("clr-namespace:Microsoft.SharePoint.WorkflowActions", StringComparison.Ordinal)
                    || ns.StartsWith("clr-namespace:Microsoft.Office.Workflow.Actions", StringComparison.Ordinal))
                && ns.IndexOf("Version=" + _serverVersion + ".", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Reads a list reference: "{}{GUID}" for a list of the site, a binding to "__list" for the associated list.
        /// </summary>
        private static bool TryParseListId(string value, out Guid listId)
        {
            listId = Guid.Empty;
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            var match = ListIdValue.Match(value.Trim());
            if (match.Success)
            {
                listId = new Guid(match.Groups[1].Value);
                return true;
            }

            return value.StartsWith("{ActivityBind", StringComparison.Ordinal)
                && value.IndexOf("Path=" + CurrentListBinding, StringComparison.Ordinal) >= 0;
        }

        private class FieldReference
        {
            public FieldReference(XmlAttribute listAttribute, XmlAttribute fieldAttribute, Guid listId)
            {
                ListAttribute = listAttribute;
                FieldAttribute = fieldAttribute;
                ListId = listId;
            }

            public XmlAttribute ListAttribute { get; private set; }

            public XmlAttribute FieldAttribute { get; private set; }

            public Guid ListId { get; private set; }
        }
    }
}
