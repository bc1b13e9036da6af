using System;
using System.Linq;
using System.Xml.Linq;
using HarePoint.WorkflowManagement.CsomHelpers.Caml;

namespace HarePoint.WorkflowManagement.CsomHelpers.Caml
{
    /// <summary>
    /// Provides a CAML where argument specified as a string.
    /// </summary>
    internal class StringCamlWhere : ICamlWhere
    {
        public StringCamlWhere()
        {
        }

        public StringCamlWhere(string queryXml)
        {
            if (string.IsNullOrWhiteSpace(queryXml))
            {
                throw new ArgumentException("The 'queryXml' argument cannot be null or empty.", "queryXml");
            }

            QueryXml = queryXml;

            ValidateAndThrowOnInvalidXml();
        }

        /// <summary>
        /// Gets the original string containing the CAML query XML. The string itself could be invalid.
        /// </summary>
        public string QueryXml { get; }

        public XElement ToWhereXml()
        {
            if (QueryXml == null)
            {
                return new XElement("Where");
            }
            var whereElement = XDocument.Parse(QueryXml).Descendants("Where").Single();
            return whereElement;
        }

        protected void ValidateAndThrowOnInvalidXml()
        {
            var whereElement = XDocument.Parse(QueryXml).Descendants("Where").SingleOrDefault();

            if (whereElement == null)
            {
                throw new InvalidOperationException("The CAML query must contain Where node.");
            }
        }
    }
}
