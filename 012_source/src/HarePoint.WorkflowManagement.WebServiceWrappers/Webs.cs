using System.Xml;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;

namespace HarePoint.WorkflowManagement.WebServiceWrappers
{
    /// <summary>
    /// The Webs web service (/_vti_bin/Webs.asmx) of a site: site content types and site columns.
    /// </summary>
    public class Webs : SharePointWebServiceWrapper
    {
        public Webs(ClientContextEx context)
            : base(context, "/_vti_bin/Webs.asmx", SharePointSoapNamespace)
        {
        }

        /// <summary>
        /// Creates a site content type derived from <paramref name="parentId"/> and returns its ID.
        /// </summary>
        public string CreateContentType(string name, string description, string parentId)
        {
            var doc = new XmlDocument();
            var properties = doc.CreateElement("ContentType");
            properties.SetAttribute("Description", description ?? string.Empty);
            var fields = doc.CreateElement("FieldRefs");

            var result = Invoke("CreateContentType",
                "displayName", name,
                "parentType", parentId,
                "newFields", fields,
                "contentTypeProperties", properties);
            return result != null ? result.InnerText : null;
        }

        /// <summary>
        /// Returns the site's content types (&lt;ContentTypes&gt; with a &lt;ContentType Name ID ...&gt; each).
        /// </summary>
        public XmlNode GetContentTypes()
        {
            var result = Invoke("GetContentTypes");
            return result != null ? result.SelectSingleNode("*[local-name()='ContentTypes']") : null;
        }

        /// <summary>
        /// Adds, updates and deletes site columns; returns the &lt;Field&gt; elements of the columns added.
        /// </summary>
        public XmlNodeList UpdateColumns(XmlNode newFields, XmlNode updateFields, XmlNode deleteFields)
        {
            var result = Invoke("UpdateColumns",
                "newFields", newFields,
                "updateFields", updateFields,
                "deleteFields", deleteFields);
            if (result == null)
            {
                return new XmlDocument().SelectNodes("*");
            }
            return result.SelectNodes(".//*[local-name()='NewFields']/*[local-name()='Method']/*[local-name()='Field']");
        }

        /// <summary>
        /// Adds or replaces an XML document of the site content type's XmlDocuments collection.
        /// </summary>
        public XmlNode UpdateContentTypeXmlDocument(string contentTypeId, XmlNode document)
        {
            return Invoke("UpdateContentTypeXmlDocument",
                "contentTypeId", contentTypeId,
                "newDocument", document);
        }
    }
}
