using System;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Xml.Linq;

namespace HarePoint.WorkflowManagement.CsomHelpers.Caml
{
    /// <summary>
    /// Provides the whole View element.
    /// </summary>
    public class ViewXml
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ViewXml"/> class. Contrary to the name, no XML will be parsed but build upon the CamlQuery and ViewSettings arguments).
        /// </summary>        
        /// <param name="query">The query to include into the View element.</param>
        /// <param name="settings">View element attributes that cannot be specified using CAML query and view fields.</param>
        public ViewXml(ICamlWhere query, ViewSettings settings)
        {
            Query = query ?? throw new ArgumentNullException("query");
            Settings = settings ?? throw new ArgumentNullException("settings");
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewXml"/> class using CAML View element XML as a string.
        /// </summary>        
        /// <param name="viewXml"></param>
        public ViewXml(string viewXml) : this()
        {
            if (string.IsNullOrWhiteSpace(viewXml))
            {
                throw new ArgumentException("The 'viewXml' argument cannot be null or empty.", "viewXml");
            }

            ParseViewXmlAndSetProperties(viewXml);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewXml"/> class with an empty query and default settings.
        /// </summary>
        public ViewXml()
        {
            Query = new StringCamlWhere();
            Settings = new ViewSettings();
        }

        public ICamlWhere Query
        {
            get; set;
        }

        public ViewSettings Settings
        {
            get; set;
        }

        /// <summary>
        /// Gets on of the View element attributes whether paging is enabled or disabled.
        /// </summary>
        public bool Paged
        {
            get { return Settings.RowLimit > 0; }
        }

        /// <summary>
        /// Returns a <see cref="ViewXml"/> XML.
        /// </summary>
        /// <returns>A XML.</returns>
        [Pure]
        public override string ToString()
        {
            return ToViewXml();
        }

        /// <summary>
        /// Returns the <see cref="ViewXml"/> as string.
        /// </summary>
        /// <returns>The XML as string.</returns>
        [Pure]
        public string ToViewXml()
        {
            var viewXml = new XDocument(
                new XElement("View",
                    Settings.Scope != CamlQueryScope.Default ? new XAttribute("Scope", Settings.Scope.ToString()) : null,
                    new XElement("Query", Query.ToWhereXml()),
                    Paged ? new XElement("RowLimit", new XAttribute("Paged", "TRUE"), new XText(Settings.RowLimit.ToString())) : null,
                    new XElement("ViewFields",
                        Settings.ViewFields
                        .Where(s => !string.IsNullOrEmpty(s))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Select(name => new XElement("FieldRef", new XAttribute("Name", name))))));
            return viewXml.ToString();
        }

        /// <summary>
        /// Parses the view XML string and sets all properties of this instance.
        /// </summary>
        /// <param name="viewXml">The view XML.</param>
        protected void ParseViewXmlAndSetProperties(string viewXml)
        {
            var xml = XDocument.Parse(viewXml);
            var viewElement = xml.Element("View");

            if (viewElement == null)
            {
                throw new ArgumentException("The specified 'viewXml' doesn't contain View element.");
            }

            var queryString = viewElement.Element("Query")?.ToString();
            Query = !string.IsNullOrWhiteSpace(queryString) && viewElement.Element("Query").Element("Where") != null ? new StringCamlWhere(queryString) : new StringCamlWhere();

            Settings = new ViewSettings();
            Settings.RowLimit = int.Parse(viewElement.Element("RowLimit")?.Value ?? "0");
            Settings.Scope = (CamlQueryScope)Enum.Parse(typeof(CamlQueryScope), viewElement.Attribute("Scope")?.Value ?? CamlQueryScope.Default.ToString());
            Settings.ViewFields.AddRange(
                viewElement.Element("ViewFields")?.Elements("FieldRef").Attributes("Name").Select(a => a.Value)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Where(s => !string.IsNullOrWhiteSpace(s)) ?? new string[] { });
        }
    }
}
