using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;

namespace HarePoint.WorkflowManagement.Workflows
{
    /// <summary>
    /// Parses the rules (*.rules, CodeDom XML) of a SharePoint Designer 2010 workflow: the list fields its conditions
    /// compare, given as a list reference ("{}{GUID}") followed by a field name among the parameters of a method call.
    /// </summary>
    public class RulesFileParser : XomlParser
    {
        private static readonly Regex ListIdValue = new Regex(
            "^" + ListIdPattern + "$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// The target site the rules are prepared for.
        /// </summary>
        private readonly ClientContextEx _context;

        /// <summary>
        /// Initializes the parser for rules being prepared for the site of <paramref name="context"/>.
        /// </summary>
        public RulesFileParser(XmlDocument doc, ClientContextEx context)
            : base(doc)
        {
            _context = context;
        }

        public override IEnumerable<XomlField> GetFields()
        {
            var fields = new List<XomlField>();
            foreach (var pair in GetFieldReferences())
            {
                var field = new XomlField(pair.Value.InnerText.Trim(), ParseListId(pair.Key.InnerText));
                if (!fields.Contains(field))
                {
                    fields.Add(field);
                }
            }
            return fields;
        }

        public override void ReplaceListIdAndFieldName(Guid listId, string fieldName, Guid newListId, string newFieldName)
        {
            foreach (var pair in GetFieldReferences())
            {
                if (ParseListId(pair.Key.InnerText) != listId
                    || !string.Equals(pair.Value.InnerText.Trim(), fieldName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                pair.Value.InnerText = newFieldName;
                if (newListId != listId)
                {
                    pair.Key.InnerText = "{}" + newListId.ToString("B").ToUpper();
                }
            }
        }

        /// <summary>
        /// Pairs of primitive string values (list reference, field name) that follow each other in a parameter list.
        /// </summary>
        private IEnumerable<KeyValuePair<XmlElement, XmlElement>> GetFieldReferences()
        {
            var result = new List<KeyValuePair<XmlElement, XmlElement>>();
            foreach (XmlElement parameters in Document.SelectNodes("//*[local-name()='CodeMethodInvokeExpression.Parameters']"))
            {
                XmlElement previous = null;
                foreach (XmlNode child in parameters.ChildNodes)
                {
                    var value = GetPrimitiveString(child);
                    if (previous != null && value != null && !ListIdValue.IsMatch(value.InnerText.Trim()))
                    {
                        result.Add(new KeyValuePair<XmlElement, XmlElement>(previous, value));
                    }
                    previous = value != null && ListIdValue.IsMatch(value.InnerText.Trim()) ? value : null;
                }
            }
            return result;
        }

        /// <summary>
        /// The element holding the text of a CodePrimitiveExpression of a string, or null.
        /// </summary>
        private static XmlElement GetPrimitiveString(XmlNode node)
        {
            var element = node as XmlElement;
            if (element == null || element.LocalName != "CodePrimitiveExpression")
            {
                return null;
            }

            foreach (XmlElement value in element.SelectNodes("*[local-name()='CodePrimitiveExpression.Value']/*[local-name()='String']"))
            {
                return value;
            }
            return null;
        }

        private static Guid ParseListId(string value)
        {
            return new Guid(ListIdValue.Match(value.Trim()).Groups[1].Value);
        }
    }
}
