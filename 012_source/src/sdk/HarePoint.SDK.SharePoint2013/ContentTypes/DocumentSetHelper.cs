/*
 * Moves document set settings between their XML form and a serializable object. The XML
 * constructor registers four namespace prefixes, then reads allowed content types, shared fields,
 * welcome page fields and default documents. Field GUIDs become internal names of the parent's
 * fields, and content type IDs are checked against the available content types. GetSettings
 * reverses this: it maps field names to GUIDs of the target content type and maps content types by
 * ID, then by title. Each section is written under a new root element with a UTC LastModified
 * stamp, and entries that cannot be resolved are dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Web.Services.Description;
using System.Runtime.Serialization;

using Microsoft.SharePoint.Client;

using HarePoint.WorkflowManagement.Columns;

namespace HarePoint.WorkflowManagement.ContentTypes
{
    [DataContract(Namespace = "")]
    public class DocumentSetContentTypeSettings
    {
        public DocumentSetContentTypeSettings(XmlDocument doc, ContentTypeItem parent, IEnumerable<ContentType> availableContentTypes)
        {
            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            // Must run before any SelectNodes call below, since their XPath expressions use the
            // act, sf, wpf and dd prefixes.
            AddNamespaces(nsmgr);

            AllowedContentTypes = GetAllowedContentTypes(doc, nsmgr, availableContentTypes);
            // Both field lists resolve GUIDs against the parent's fields, so the stored values are
            // internal names, not IDs.
            SharedFields = GetFields("//sf:SharedFields/SharedField", parent, doc, nsmgr);
            WelcomePageFields = GetFields("//wpf:WelcomePageFields/WelcomePageField", parent, doc, nsmgr);
            DefaultDocuments = GetDefaultDocuments(doc, nsmgr, availableContentTypes);
        }

        private static void AddNamespaces(XmlNamespaceManager nsmgr)
        {
            // allowed content types
            nsmgr.AddNamespace("act", AllowedContentTypesNamespace);

            // shared fields
            nsmgr.AddNamespace("sf", SharedFieldsNamespace);

            // default documents
            nsmgr.AddNamespace("dd", DefaultDocumentsNamespace);

            // welcome page fields
            nsmgr.AddNamespace("wpf", WelcomePageFieldsNamespace);
        }

        /// <summary>
        /// Empty arrays let the Write methods loop over nothing instead of dereferencing null.
        /// </summary>
        public DocumentSetContentTypeSettings()
        {
            AllowedContentTypes = new CtNameId[0];
            SharedFields = new string[0];
            WelcomePageFields = new string[0];
            DefaultDocuments = new DocumentSetDefaultDocument[0];
        }

        /// <summary>
        /// Used both for reading and for writing. The written child elements are unqualified, which
        /// matches the unprefixed child steps in the XPath queries.
        /// </summary>
        protected static readonly string AllowedContentTypesNamespace = "http://schemas.microsoft.com/office/documentsets/allowedcontenttypes";
        protected static readonly string DefaultDocumentsNamespace = "http://schemas.microsoft.com/office/documentsets/defaultdocuments";
        protected static readonly string SharedFieldsNamespace = "http://schemas.microsoft.com/office/documentsets/sharedfields";
        protected static readonly string WelcomePageFieldsNamespace = "http://schemas.microsoft.com/office/documentsets/welcomepagefields";

        [DataMember]
        public CtNameId[] AllowedContentTypes { get; private set; }

        [DataMember]
        public DocumentSetDefaultDocument[] DefaultDocuments { get; private set; }

        [DataMember]
        public string[] SharedFields { get; private set; }

        [DataMember]
        public string[] WelcomePageFields { get; private set; }

        // methods

        protected static string GetFieldName(Guid id, ContentTypeItem ct)
        {
            // Returns the first field with a matching Id. Otherwise it falls back to the GUID
            // text, so unknown fields survive reading. On writing, such an entry matches only a
            // field whose InternalName equals that text.
            foreach (ColumnItem c in ct.Fields)
            {
                if (c.Id == id)
                    return c.InternalName;
            }

            return id.ToString();
        }

        protected static string[] GetFields(string xpath, ContentTypeItem parent, XmlDocument doc, XmlNamespaceManager nsmgr)
        {
            var fields = new List<string>();

            foreach (XmlNode fieldNode in doc.SelectNodes(xpath, nsmgr))
            {
                var id = fieldNode.GetAttribute("id");

                Guid fieldId;
                // Entries with an empty or non-GUID id are skipped.
                if (!string.IsNullOrEmpty(id) && Guid.TryParse(id, out fieldId))
                {
                    fields.Add(GetFieldName(fieldId, parent));
                }
            }

            return fields.ToArray();
        }

        private static CtNameId[] GetAllowedContentTypes(XmlDocument doc, XmlNamespaceManager nsmgr, IEnumerable<ContentType> availableContentTypes)
        {
            var allowedContentTypes = new List<CtNameId>();

            foreach (XmlNode actNode in doc.SelectNodes("//act:AllowedContentTypes/AllowedContentType", nsmgr))
            {
                var id = actNode.GetAttribute("id");

                if (!string.IsNullOrEmpty(id))
                {
                    // Exact string match on the ID. SingleOrDefault throws if two available
                    // content types yield the same ID string, and IDs that are not found are
                    // dropped.
                    var ct = availableContentTypes.SingleOrDefault(c => c.Id.ToString() == id);
                    if (ct != null)
                        allowedContentTypes.Add(new CtNameId(id, ct.Name));
                }
            }

            return allowedContentTypes.ToArray();
        }

        private static DocumentSetDefaultDocument[] GetDefaultDocuments(XmlDocument doc, XmlNamespaceManager nsmgr, IEnumerable<ContentType> availableContentTypes)
        {
            var defaultDocuments = new List<DocumentSetDefaultDocument>();
            foreach (XmlNode actNode in doc.SelectNodes("//dd:DefaultDocuments/DefaultDocument", nsmgr))
            {
                // idContentType
                var contentTypeId = actNode.GetAttribute("idContentType");

                // name
                var name = actNode.GetAttribute("name");

                // Both the name and the idContentType attributes are required, and the content
                // type must be available; otherwise the entry is skipped.
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(contentTypeId))
                {
                    var ct = availableContentTypes.SingleOrDefault(c => c.Id.ToString() == contentTypeId);
                    if (ct != null)
                        defaultDocuments.Add(new DocumentSetDefaultDocument(name, contentTypeId, ct.Name));
                }
            }

            return defaultDocuments.ToArray();
        }

        public XmlDocument GetSettings(ContentType targetContentType, IEnumerable<ContentTypeItem> allContentTypes)
        {
            // The root must be the document's only child, because every Write method appends to
            // doc.FirstChild.
            var doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("root"));
            WriteAllowedContentTypes(doc, allContentTypes);
            WriteSharedFields(doc, targetContentType);
            WriteWelcomePageFields(doc, targetContentType);
            WriteDefaultDocuments(doc, allContentTypes);

            return doc;
        }

        private void WriteWelcomePageFields(XmlDocument doc, ContentType targetContentType)
        {
            var node = doc.CreateElement("wpf", "WelcomePageFields", WelcomePageFieldsNamespace);
            doc.FirstChild.AppendChild(node);
            SetLastModified(node);

            foreach (var fieldName in this.WelcomePageFields)
            {
                string fieldId = null;

                // The loop does not break, so the last field with that internal name wins. IDs are
                // written in the hyphenated "D" GUID form.
                foreach (Field f in targetContentType.Fields)
                {
                    if (f.InternalName == fieldName)
                        fieldId = f.Id.ToString("D");
                }

                // Names with no field in the target content type are left out of the XML.
                if (fieldId == null)
                    continue;

                var spfNode = doc.CreateElement("WelcomePageField");
                spfNode.SetAttribute("id", fieldId);
                node.AppendChild(spfNode);
            }
        }

        private void WriteSharedFields(XmlDocument doc, ContentType targetContentType)
        {
            var node = doc.CreateElement("sf", "SharedFields", SharedFieldsNamespace);
            doc.FirstChild.AppendChild(node);
            SetLastModified(node);

            foreach (var fieldName in this.SharedFields)
            {
                string fieldId = null;

                // Same lookup as for welcome page fields: the last match wins, and missing names
                // are skipped.
                foreach (Field f in targetContentType.Fields)
                {
                    if (f.InternalName == fieldName)
                        fieldId = f.Id.ToString("D");
                }

                if (fieldId == null)
                    continue;

                var spfNode = doc.CreateElement("SharedField");
                spfNode.SetAttribute("id", fieldId);
                node.AppendChild(spfNode);
            }
        }

        private void WriteAllowedContentTypes(XmlDocument doc, IEnumerable<ContentTypeItem> allContentTypes)
        {
            var node = doc.CreateElement("act", "AllowedContentTypes", AllowedContentTypesNamespace);
            doc.FirstChild.AppendChild(node);
            SetLastModified(node);

            foreach (var act in this.AllowedContentTypes)
            {
                // first search by content type ID
                var ct = allContentTypes.FirstOrDefault(c => c.ContentTypeId == act.Id);
                // if by ID not found, search by name
                if (ct == null)
                {
                    ct = allContentTypes.FirstOrDefault(c => c.Title == act.Name);
                }

                if (ct == null)
                    continue;

                XmlElement ctNode = doc.CreateElement("AllowedContentType");
                ctNode.SetAttribute("id", ct.ContentTypeId);
                node.AppendChild(ctNode);
            }
        }

        private void WriteDefaultDocuments(XmlDocument doc, IEnumerable<ContentTypeItem> allContentTypes)
        {
            var node = doc.CreateElement("dd", "DefaultDocuments", DefaultDocumentsNamespace);
            doc.FirstChild.AppendChild(node);
            SetLastModified(node);

            // Fixed value, always written regardless of the stored settings.
            node.SetAttribute("AddSetName", "True");

            foreach (var dd in this.DefaultDocuments)
            {
                // first search by content type ID
                var ct = allContentTypes.FirstOrDefault(c => c.ContentTypeId == dd.ContentTypeId);
                // if by ID not found, search by name
                if (ct == null)
                {
                    ct = allContentTypes.FirstOrDefault(c => c.Title == dd.ContentTypeName);
                }

                if (ct == null)
                    continue;

                XmlElement ctNode = doc.CreateElement("DefaultDocument");
                // Url goes into the name attribute, mirroring GetDefaultDocuments, which reads
                // name into Url.
                ctNode.SetAttribute("name", dd.Url);
                ctNode.SetAttribute("idContentType", ct.ContentTypeId);
                node.AppendChild(ctNode);
            }
        }

        private XmlNode CreateDocumentNode(XmlDocument doc, XmlNamespaceManager nsmgr,
            string namespaceUri, string nodeName, string prefix)
        {
            var xmlDocs = doc.FirstChild.SelectSingleNode("XmlDocuments", nsmgr);

            if (xmlDocs == null)
            {
                xmlDocs = doc.CreateElement("XmlDocuments"); 
                doc.FirstChild.AppendChild(xmlDocs);
            }

            var xmlDoc = doc.CreateElement("XmlDocument");
            xmlDoc.SetAttribute("NamespaceURI", namespaceUri);
            xmlDocs.AppendChild(xmlDoc);

            var retVal = doc.CreateElement(prefix, nodeName, namespaceUri);
            SetLastModified(retVal);
            xmlDoc.AppendChild(retVal);

            return retVal;
        }

        private void SetLastModified(XmlNode node)
        {
            // The escaped slashes stay literal instead of turning into the current culture's date
            // separator, giving month/day/year with a 24-hour time in UTC.
            node.SetAttribute("LastModified", DateTime.UtcNow.ToString("MM\\/dd\\/yyyy HH:mm:ss"));
        }

    }

    /// <summary>
    /// One default document entry. ContentTypeName is kept so that WriteDefaultDocuments can fall
    /// back to a title match when the ID is not found.
    /// </summary>
    [DataContract(Namespace="")]
    [System.Diagnostics.DebuggerDisplay("ContentType = {ContentTypeName}, Url = {Url}")]
    public class DocumentSetDefaultDocument
    {
        public DocumentSetDefaultDocument(string fileUrl, string contentTypeId, string contentTypeName)
        {
            this.Url = fileUrl;
            this.ContentTypeId = contentTypeId;
            this.ContentTypeName = contentTypeName;
        }
        
        [DataMember]
        public string Url { get; private set; }

        [DataMember]
        public string ContentTypeName { get; private set; }

        [DataMember]
        public string ContentTypeId { get; private set; }

    }

    public static class KnownContentTypeIds
    {
        /// <summary>
        /// Stored as a string, the same form in which this file compares and writes content type
        /// IDs.
        /// </summary>
        public static readonly string DocumentSet = "0x0120D520";
    }
}
