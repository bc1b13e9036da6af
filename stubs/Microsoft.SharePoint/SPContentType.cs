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

        /// <summary>The content type's workflow associations: none are added to content types here.</summary>
        public Workflow.SPWorkflowAssociationCollection WorkflowAssociations
        {
            get { return new Workflow.SPWorkflowAssociationCollection(new List<WorkflowAssociationData>(), null, null); }
        }

        internal SPContentType(ContentTypeData data, SPContentTypeCollection collection)
        {
            Data = data;
            this.collection = collection;
        }

        public SPContentTypeId Id
        {
            get { return new SPContentTypeId(Data.Id); }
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
