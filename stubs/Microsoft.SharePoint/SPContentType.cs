// Stand-in for SharePoint's content types. Not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>A content type id: the parent's id, then "00" and a GUID, or two hex digits.</summary>
    public struct SPContentTypeId
    {
        private readonly string id;

        public SPContentTypeId(string id)
        {
            this.id = id;
        }

        public SPContentTypeId Parent
        {
            get
            {
                string value = id ?? "0x";
                int length = value.Length > 36 && value.Substring(value.Length - 34, 2) == "00" ? 34 : 2;
                return new SPContentTypeId(value.Length - length >= 2 ? value.Substring(0, value.Length - length) : "0x");
            }
        }

        public static readonly SPContentTypeId Empty = new SPContentTypeId("0x");

        public static bool operator ==(SPContentTypeId left, SPContentTypeId right)
        {
            return string.Equals(left.ToString(), right.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        public static bool operator !=(SPContentTypeId left, SPContentTypeId right)
        {
            return !(left == right);
        }

        public override bool Equals(object obj)
        {
            return obj is SPContentTypeId && this == (SPContentTypeId)obj;
        }

        public override int GetHashCode()
        {
            return ToString().ToUpperInvariant().GetHashCode();
        }

        public override string ToString()
        {
            return id ?? "0x";
        }
    }

    public class SPContentType
    {
        internal readonly ContentTypeData Data;
        private readonly SPContentTypeCollection collection;
        private bool? readOnly;
        private SPFieldLinkCollection fieldLinks;

        internal SPContentTypeCollection Collection
        {
            get { return collection; }
        }

        /// <summary>The server-relative URL of the web, or of the list's root folder, that the content type belongs to.</summary>
        public string Scope
        {
            get
            {
                SPList list = ParentList;
                return list != null ? list.RootFolder.ServerRelativeUrl : collection.Web.ServerRelativeUrl;
            }
        }

        /// <summary>The list the content type belongs to; null for a web's.</summary>
        private SPList ParentList
        {
            get { return collection.Web.Lists.Cast<SPList>().FirstOrDefault(l => l.Data.ContentTypes.Contains(Data)); }
        }

        /// <summary>The workflows associated with the content type.</summary>
        public Workflow.SPWorkflowAssociationCollection WorkflowAssociations
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    return new Workflow.SPWorkflowAssociationCollection(Data.WorkflowAssociations ?? (Data.WorkflowAssociations = new List<WorkflowAssociationData>()), collection.Web, ParentList, this);
                }
            }
        }

        /// <summary>Deletes the content type from its web or list.</summary>
        public void Delete()
        {
            collection.Remove(Data);
        }

        internal SPContentType(ContentTypeData data, SPContentTypeCollection collection)
        {
            Data = data;
            this.collection = collection;
        }

        /// <summary>
        /// A new content type derived from the parent (id: the parent's, "00" and a new GUID; the parent's fields), to
        /// be added to the collection with its Add.
        /// </summary>
        public SPContentType(SPContentType parentContentType, SPContentTypeCollection parentCollection, string name)
            : this(new ContentTypeData
            {
                Id = parentContentType.Data.Id + "00" + Guid.NewGuid().ToString("N").ToUpperInvariant(),
                Name = name,
                Fields = parentContentType.Data.Fields.Select(f => f.Copy()).ToList()
            }, parentCollection)
        {
        }

        /// <summary>
        /// A new content type of the id given (as a feature's definition gives it; the fields of its parent in the
        /// collection's available content types), to be added to the collection with its Add.
        /// </summary>
        public SPContentType(SPContentTypeId contentTypeId, SPContentTypeCollection contentTypes, string name)
            : this(new ContentTypeData
            {
                Id = contentTypeId.ToString(),
                Name = name,
                Fields = contentTypes.Available[contentTypeId.Parent] == null ? new List<FieldData>() : contentTypes.Available[contentTypeId.Parent].Data.Fields.Select(f => f.Copy()).ToList()
            }, contentTypes)
        {
        }

        public SPContentTypeId Id
        {
            get { return new SPContentTypeId(Data.Id); }
        }

        /// <summary>The content type's XML documents (custom settings such as a document set's), by namespace.</summary>
        public SPXmlDocumentCollection XmlDocuments
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    return new SPXmlDocumentCollection(Data.XmlDocuments ?? (Data.XmlDocuments = new List<string>()));
                }
            }
        }

        public string Name
        {
            get { return Data.Name; }
        }

        public SPFieldCollection Fields
        {
            get { return new SPFieldCollection(Data.Fields, null); }
        }

        public SPContentType Parent
        {
            get { return collection.Available[Id.Parent] ?? this; }
        }

        /// <summary>Whether the content type may not be changed; Update saves it.</summary>
        public bool ReadOnly
        {
            get { return readOnly ?? Data.ReadOnly; }
            set { readOnly = value; }
        }

        /// <summary>The links to the content type's fields: links added here are saved by Update.</summary>
        public SPFieldLinkCollection FieldLinks
        {
            get { return fieldLinks ?? (fieldLinks = new SPFieldLinkCollection()); }
        }

        /// <summary>Saves the added field links (their fields join the content type's) and ReadOnly; a read-only content type must be made writable first.</summary>
        public void Update()
        {
            lock (FarmData.Current.SyncRoot)
            {
                if (Data.ReadOnly && ReadOnly)
                {
                    throw new SPException(string.Format("The content type \"{0}\" is read only.", Name));
                }

                foreach (SPFieldLink link in FieldLinks.Added.Where(l => !Data.Fields.Any(f => f.Id == l.Field.Id)))
                {
                    Data.Fields.Add(link.Field.Copy());
                }

                FieldLinks.Added.Clear();
                Data.ReadOnly = ReadOnly;
            }
        }
    }

    /// <summary>
    /// The XML documents of a content type: each kept as its XmlDocument element (NamespaceURI and the document's root
    /// element), read as the document's XML text.
    /// </summary>
    public class SPXmlDocumentCollection : IEnumerable
    {
        private readonly List<string> documents;

        internal SPXmlDocumentCollection(List<string> documents)
        {
            this.documents = documents;
        }

        public int Count
        {
            get { return documents.Count; }
        }

        /// <summary>The document of the namespace, as XML text, or null.</summary>
        public string this[string namespaceURI]
        {
            get
            {
                System.Xml.Linq.XElement document = documents.Select(System.Xml.Linq.XElement.Parse).FirstOrDefault(d => (string)d.Attribute("NamespaceURI") == namespaceURI);
                return document == null ? null : string.Concat(document.Nodes());
            }
        }

        /// <summary>Adds the document under its root element's namespace (replacing the one there).</summary>
        public void Add(System.Xml.XmlDocument xmlDocument)
        {
            lock (FarmData.Current.SyncRoot)
            {
                Delete(xmlDocument.DocumentElement.NamespaceURI);
                documents.Add(new System.Xml.Linq.XElement("XmlDocument", new System.Xml.Linq.XAttribute("NamespaceURI", xmlDocument.DocumentElement.NamespaceURI), System.Xml.Linq.XElement.Parse(xmlDocument.DocumentElement.OuterXml)).ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
            }
        }

        /// <summary>Deletes the document of the namespace.</summary>
        public void Delete(string namespaceURI)
        {
            lock (FarmData.Current.SyncRoot)
            {
                documents.RemoveAll(d => (string)System.Xml.Linq.XElement.Parse(d).Attribute("NamespaceURI") == namespaceURI);
            }
        }

        /// <summary>The XmlDocument elements (NamespaceURI and the document), as XML text.</summary>
        internal IEnumerable<string> Elements
        {
            get { return documents.ToList(); }
        }

        public IEnumerator GetEnumerator()
        {
            return documents.Select(d => string.Concat(System.Xml.Linq.XElement.Parse(d).Nodes())).ToList().GetEnumerator();
        }
    }

    /// <summary>A content type's link to a field.</summary>
    public class SPFieldLink
    {
        public SPFieldLink(SPField field)
        {
            Field = field.Data;
        }

        internal FieldData Field { get; private set; }
    }

    public class SPFieldLinkCollection
    {
        internal SPFieldLinkCollection()
        {
            Added = new List<SPFieldLink>();
        }

        /// <summary>The links added since the content type was read.</summary>
        internal List<SPFieldLink> Added { get; private set; }

        public void Add(SPFieldLink fieldLink)
        {
            Added.Add(fieldLink);
        }
    }

    public class SPContentTypeCollection : IEnumerable<SPContentType>
    {
        private readonly List<ContentTypeData> contentTypes;

        /// <summary>The content types; available ones are those of the web and of the webs above it.</summary>
        internal SPContentTypeCollection(List<ContentTypeData> contentTypes, SPContentTypeCollection available, SPWeb web)
        {
            this.contentTypes = contentTypes;
            Available = available ?? this;
            Web = web;
        }

        internal SPContentTypeCollection Available { get; private set; }

        internal SPWeb Web { get; private set; }

        public int Count
        {
            get { return contentTypes.Count; }
        }

        public SPContentType this[int index]
        {
            get { return new SPContentType(contentTypes[index], this); }
        }

        public SPContentType this[string name]
        {
            get { return Wrap(contentTypes.FirstOrDefault(c => c.Name == name)); }
        }

        public SPContentType this[SPContentTypeId id]
        {
            get { return Wrap(contentTypes.FirstOrDefault(c => string.Equals(c.Id, id.ToString(), StringComparison.OrdinalIgnoreCase))); }
        }

        public IEnumerator<SPContentType> GetEnumerator()
        {
            return contentTypes.Select(c => new SPContentType(c, this)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>Removes the content type's data from the collection.</summary>
        internal void Remove(ContentTypeData data)
        {
            lock (FarmData.Current.SyncRoot)
            {
                contentTypes.Remove(data);
            }
        }

        /// <summary>
        /// Adds a content type to the collection: a copy of the given one, with an id under it for a list's collection; one
        /// whose name the collection already has is refused.
        /// </summary>
        public SPContentType Add(SPContentType contentType)
        {
            lock (FarmData.Current.SyncRoot)
            {
                if (contentTypes.Any(c => string.Equals(c.Name, contentType.Data.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new SPException(string.Format("A duplicate content type \"{0}\" was found.", contentType.Data.Name));
                }

                var data = new ContentTypeData { Id = contentType.Data.Id, Name = contentType.Data.Name, Fields = contentType.Data.Fields.Select(f => f.Copy()).ToList(), XmlDocuments = contentType.Data.XmlDocuments == null ? null : new List<string>(contentType.Data.XmlDocuments) };
                if (contentTypes.Any(c => string.Equals(c.Id, data.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    data.Id = data.Id + "00" + Guid.NewGuid().ToString("N").ToUpperInvariant();
                }

                contentTypes.Add(data);
                return new SPContentType(data, this);
            }
        }

        /// <summary>Creates a content type under the parent (id: the one given, else the parent's with a new GUID).</summary>
        internal SPContentType Add(string id, string name, SPContentType parent)
        {
            lock (FarmData.Current.SyncRoot)
            {
                var data = new ContentTypeData
                {
                    Id = string.IsNullOrEmpty(id) ? (parent == null ? "0x01" : parent.Data.Id) + "00" + Guid.NewGuid().ToString("N").ToUpperInvariant() : id,
                    Name = name,
                    Fields = parent == null ? new List<FieldData>() : parent.Data.Fields.Select(f => f.Copy()).ToList()
                };
                contentTypes.Add(data);
                return new SPContentType(data, this);
            }
        }

        private SPContentType Wrap(ContentTypeData data)
        {
            return data == null ? null : new SPContentType(data, this);
        }
    }

    /// <summary>Where a site content type is used: the lists of the site whose content types derive from it.</summary>
    public class SPContentTypeUsage
    {
        private SPContentTypeUsage(string url)
        {
            Url = url;
        }

        public bool IsUrlToList
        {
            get { return true; }
        }

        public string Url { get; private set; }

        public static IList<SPContentTypeUsage> GetUsages(SPContentType contentType)
        {
            SPSite site = contentType.Collection.Web.Site;
            return site.Data.Webs.Select(w => new SPWeb(site, w))
                .SelectMany(w => w.Lists.Where(l => l.Data.ContentTypes.Any(c => c.Id.StartsWith(contentType.Data.Id + "00", StringComparison.OrdinalIgnoreCase))))
                .Select(l => new SPContentTypeUsage(l.ServerRelativeUrl))
                .ToList();
        }
    }
}
