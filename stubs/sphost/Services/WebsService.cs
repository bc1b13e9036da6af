// Stand-in for SharePoint's Webs web service (/_vti_bin/Webs.asmx of every web, SOAP 1.1): the operations
// GetContentTypes, CreateContentType, UpdateColumns and UpdateContentTypeXmlDocument over the farm's content types and site columns. Not the real product.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using Microsoft.SharePoint;

namespace SPHost
{
    /// <summary>
    /// Answers SOAP 1.1 posts to Webs.asmx, by the request's body element as ASP.NET's web services route them.
    /// GetContentTypes() answers the web's available content types (its own and those of the webs above it): a
    /// ContentTypes element with a ContentType (Name, ID, Scope: the URL of the web it belongs to) each.
    /// CreateContentType(displayName, parentType, newFields, contentTypeProperties) adds a site content type derived
    /// from the available content type parentType, with links to the web's fields of newFields' FieldRef elements and
    /// its resource folder (_cts/NAME), and answers its id; the stand-in keeps no description or group of a content type. UpdateColumns(newFields,
    /// updateFields, deleteFields) adds the site columns of newFields (Fields, a Method with a Field each) to the web
    /// and answers a Results element whose NewFields has a Method per method: its ErrorCode (0x00000000, else the
    /// error with its ErrorText) and the new column's Field schema (with its ID, SourceID and StaticName); updating and
    /// deleting columns is not done here. UpdateContentTypeXmlDocument(contentTypeId, newDocument) puts the document
    /// (a document set's settings, say) into the web's content type's XML documents, replacing the one of its
    /// namespace, and answers Success. Failures are SharePoint's SOAP faults: the SoapServerException with
    /// errorstring and errorcode in the detail.
    /// </summary>
    public class WebsService : SoapService
    {
        /// <summary>The path of the service under a web.</summary>
        public const string Path = "/_vti_bin/Webs.asmx";

        private static readonly XNamespace Service = "http://schemas.microsoft.com/sharepoint/soap/";

        public WebsService()
            : base(Path, Service, "GetContentTypes", "CreateContentType", "UpdateColumns", "UpdateContentTypeXmlDocument")
        {
        }

        protected override object Invoke(SPWeb web, XElement call)
        {
            if (call.Name.LocalName == "GetContentTypes")
            {
                return GetContentTypes(web);
            }
            else if (call.Name.LocalName == "UpdateContentTypeXmlDocument")
            {
                return UpdateContentTypeXmlDocument(web, (string)call.Element(Service + "contentTypeId"), Content(call, "newDocument"));
            }
            else if (call.Name.LocalName == "CreateContentType")
            {
                return CreateContentType(web, (string)call.Element(Service + "displayName"), (string)call.Element(Service + "parentType"), Content(call, "newFields"));
            }

            return UpdateColumns(web, Content(call, "newFields"));
        }

        /// <summary>The XML element a parameter holds (its first child element), or null.</summary>
        private static XElement Content(XElement call, string parameter)
        {
            XElement value = call.Element(Service + parameter);
            return value == null ? null : value.Elements().FirstOrDefault();
        }

        /// <summary>The web's available content types, each id once (the web's own before those of the webs above it).</summary>
        private static XElement GetContentTypes(SPWeb web)
        {
            return new XElement(Service + "ContentTypes",
                web.AvailableContentTypes.GroupBy(c => c.Id).Select(g => g.First()).Select(c => new XElement(Service + "ContentType",
                    new XAttribute("Name", c.Name),
                    new XAttribute("ID", c.Id.ToString()),
                    new XAttribute("Scope", web.ContentTypes[c.Id] != null ? web.ServerRelativeUrl : web.Site.RootWeb.ServerRelativeUrl))));
        }

        /// <summary>Adds a site content type derived from the parent, with links to the fields newFields refers to; answers its id.</summary>
        private static string CreateContentType(SPWeb web, string displayName, string parentType, XElement newFields)
        {
            SPContentType parent = NewContentTypeParent(web, parentType, web.AvailableContentTypes, displayName);
            SPContentType added = web.ContentTypes.Add(new SPContentType(parent, web.ContentTypes, displayName));
            web.Folders.Add("_cts/" + displayName);
            IEnumerable<XElement> references = newFields == null ? Enumerable.Empty<XElement>() : newFields.Elements().Where(e => e.Name.LocalName == "FieldRef");
            foreach (XElement reference in references)
            {
                Guid id = new Guid((string)reference.Attribute("ID"));
                SPField field = web.Fields.Concat(web.AvailableContentTypes.SelectMany(c => c.Fields)).FirstOrDefault(f => f.Id == id);
                if (field == null)
                {
                    throw new SPException(string.Format("Invalid field name. {0}", id.ToString("B")));
                }

                added.FieldLinks.Add(new SPFieldLink(field));
            }

            added.Update();
            return added.Id.ToString();
        }

        /// <summary>
        /// The web's available content type a new content type (Webs.asmx's or Lists.asmx's CreateContentType) derives
        /// from; SharePoint's errors for a parent that does not exist and for a name among the content types given.
        /// </summary>
        internal static SPContentType NewContentTypeParent(SPWeb web, string parentType, IEnumerable<SPContentType> existing, string displayName)
        {
            SPContentType parent = web.AvailableContentTypes[new SPContentTypeId(parentType)];
            if (parent == null)
            {
                throw new SPException(string.Format("The parent content type specified by content type identifier {0} does not exist.", parentType));
            }

            if (existing.Any(c => string.Equals(c.Name, displayName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new SPException(string.Format("A duplicate content type \"{0}\" was found.", displayName));
            }

            return parent;
        }

        /// <summary>Adds the document to the web's content type's XML documents, replacing the one of its namespace; answers Success.</summary>
        private static XElement UpdateContentTypeXmlDocument(SPWeb web, string contentTypeId, XElement newDocument)
        {
            SPContentType contentType = web.ContentTypes[new SPContentTypeId(contentTypeId)];
            if (contentType == null)
            {
                throw new SPException(string.Format("The content type {0} does not exist.", contentTypeId));
            }

            XmlDocument document = new XmlDocument();
            document.LoadXml(newDocument.ToString(SaveOptions.DisableFormatting));
            contentType.XmlDocuments.Add(document);
            contentType.Update();
            return new XElement(Service + "Success");
        }

        /// <summary>Adds the columns of newFields' methods to the web; answers each method's outcome.</summary>
        private static XElement UpdateColumns(SPWeb web, XElement newFields)
        {
            XElement added = new XElement(Service + "NewFields");
            IEnumerable<XElement> methods = newFields == null ? Enumerable.Empty<XElement>() : newFields.Elements().Where(e => e.Name.LocalName == "Method");
            foreach (XElement method in methods)
            {
                XElement result = new XElement(Service + "Method", new XAttribute("ID", (string)method.Attribute("ID") ?? string.Empty));
                try
                {
                    XElement field = AddColumn(web, method.Elements().First(e => e.Name.LocalName == "Field"));
                    result.Add(new XElement(Service + "ErrorCode", "0x00000000"), field);
                }
                catch (Exception ex)
                {
                    result.Add(new XElement(Service + "ErrorCode", string.Format("0x{0:X8}", ex.HResult)), new XElement(Service + "ErrorText", ex.Message));
                }

                added.Add(result);
            }

            return new XElement(Service + "Results", added, new XElement(Service + "UpdateFields"), new XElement(Service + "DeleteFields"));
        }

        /// <summary>
        /// Adds the column the schema defines to the web, with its id (a new one unless given), the web's id as its
        /// SourceID and its internal name (Name, else the display name XML-encoded) as its StaticName; answers its schema.
        /// </summary>
        private static XElement AddColumn(SPWeb web, XElement schema)
        {
            XElement field = Copy(schema, Service);
            string name = (string)field.Attribute("StaticName") ?? (string)field.Attribute("Name") ?? XmlConvert.EncodeLocalName((string)field.Attribute("DisplayName"));
            if (web.Fields.Concat(web.AvailableContentTypes.SelectMany(c => c.Fields)).Any(f => string.Equals(f.InternalName, name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new SPException(string.Format("A duplicate field name \"{0}\" was found.", name));
            }

            field.SetAttributeValue("ID", ((string)field.Attribute("ID") ?? Guid.NewGuid().ToString("B")).ToLowerInvariant());
            field.SetAttributeValue("Name", name);
            field.SetAttributeValue("StaticName", name);
            field.SetAttributeValue("SourceID", web.ID.ToString("B"));
            web.Fields.AddFieldAsXml(Copy(field, XNamespace.None).ToString(SaveOptions.DisableFormatting));
            return field;
        }

        /// <summary>A copy of the element with its elements in the namespace (and no namespace declarations).</summary>
        private static XElement Copy(XElement element, XNamespace ns)
        {
            return new XElement(ns + element.Name.LocalName,
                element.Attributes().Where(a => !a.IsNamespaceDeclaration).Select(a => new XAttribute(a.Name.LocalName, a.Value)),
                element.Nodes().Select(n => n is XElement ? Copy((XElement)n, ns) : n));
        }
    }
}
