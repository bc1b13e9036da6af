// Stand-in for SharePoint's client object model (CSOM): content types, their ids and field links. Not the real product.
using System;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>A content type, resolved to the server stand-in's SPContentType.</summary>
    public class ContentType : ClientObject
    {
        internal ContentType(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public ContentTypeId Id
        {
            get { return new ContentTypeId(Read<SPContentType>().Id.ToString()); }
        }

        public string StringId
        {
            get { return Read<SPContentType>().Id.ToString(); }
        }

        public string Name
        {
            get { return GetValue("Name", () => Read<SPContentType>().Name); }
            set { SetValue("Name", value, v => { }); }
        }

        public string Description
        {
            get { return GetLocal("Description", string.Empty); }
            set { SetLocal("Description", value); }
        }

        public string Group
        {
            get { return GetLocal("Group", "Custom Content Types"); }
            set { SetLocal("Group", value); }
        }

        public bool Hidden
        {
            get { return GetLocal("Hidden", false); }
            set { SetLocal("Hidden", value); }
        }

        public bool ReadOnly
        {
            get { return GetValue("ReadOnly", () => Read<SPContentType>().ReadOnly); }
            set { SetValue("ReadOnly", value, v => Server<SPContentType>().ReadOnly = v); }
        }

        public bool Sealed
        {
            get { return false; }
        }

        public string SchemaXml
        {
            get
            {
                SPContentType contentType = Read<SPContentType>();
                return "<ContentType ID=\"" + contentType.Id + "\" Name=\"" + System.Security.SecurityElement.Escape(contentType.Name) + "\"><Fields>"
                    + string.Concat(contentType.Fields.Cast<SPField>().Select(f => f.SchemaXml)) + "</Fields>"
                    + (contentType.XmlDocuments.Count > 0 ? "<XmlDocuments>" + string.Concat(contentType.XmlDocuments.Elements) + "</XmlDocuments>" : string.Empty) + "</ContentType>";
            }
        }

        /// <summary>The scope: the server-relative URL of the web or list the content type belongs to.</summary>
        public string Scope
        {
            get { return Read<SPContentType>().Scope; }
        }

        public string DocumentTemplate
        {
            get { return GetLocal("DocumentTemplate", string.Empty); }
            set { SetLocal("DocumentTemplate", value); }
        }

        public string DocumentTemplateUrl
        {
            get { return GetLocal("DocumentTemplateUrl", string.Empty); }
        }

        public string NewFormUrl
        {
            get { return GetLocal("NewFormUrl", string.Empty); }
            set { SetLocal("NewFormUrl", value); }
        }

        public string EditFormUrl
        {
            get { return GetLocal("EditFormUrl", string.Empty); }
            set { SetLocal("EditFormUrl", value); }
        }

        public string DisplayFormUrl
        {
            get { return GetLocal("DisplayFormUrl", string.Empty); }
            set { SetLocal("DisplayFormUrl", value); }
        }

        public string NewFormTemplateName
        {
            get { return GetLocal("NewFormTemplateName", string.Empty); }
            set { SetLocal("NewFormTemplateName", value); }
        }

        public string EditFormTemplateName
        {
            get { return GetLocal("EditFormTemplateName", string.Empty); }
            set { SetLocal("EditFormTemplateName", value); }
        }

        public string DisplayFormTemplateName
        {
            get { return GetLocal("DisplayFormTemplateName", string.Empty); }
            set { SetLocal("DisplayFormTemplateName", value); }
        }

        public Workflow.WorkflowAssociationCollection WorkflowAssociations
        {
            get { return GetChild("WorkflowAssociations", () => Workflow.WorkflowAssociationCollection.Of(this)); }
        }

        /// <summary>The parent content type (the one whose id is the prefix of this one's).</summary>
        public ContentType Parent
        {
            get { return GetChild("Parent", () => new ContentType(Context, () => Read<SPContentType>().Parent)); }
        }

        public FieldCollection Fields
        {
            get { return GetChild("Fields", () => new FieldCollection(Context, () => Read<SPContentType>().Fields)); }
        }

        public FieldLinkCollection FieldLinks
        {
            get { return GetChild("FieldLinks", () => new FieldLinkCollection(Context, () => Read<SPContentType>())); }
        }

        public void DeleteObject()
        {
            AddAction(() => Server<SPContentType>().Delete());
        }

        /// <summary>Writes the properties set on the content type.</summary>
        public void Update(bool updateChildren)
        {
            Action apply = TakePendingValues();
            AddAction(() =>
            {
                apply();
                Server<SPContentType>().Update();
            });
        }

    }

    /// <summary>The content types of a web or list.</summary>
    public class ContentTypeCollection : ClientObjectCollection<ContentType>
    {
        internal ContentTypeCollection(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        /// <summary>The content type with the id; a missing one loads with ServerObjectIsNull true.</summary>
        public ContentType GetById(string contentTypeId)
        {
            return new ContentType(Context, () => Find(Server<SPContentTypeCollection>(), contentTypeId));
        }

        /// <summary>Creates a content type (its id from the parent's, or the one given).</summary>
        public ContentType Add(ContentTypeCreationInformation parameters)
        {
            var contentType = new ContentType(Context, null);
            ContentType parentType = parameters.ParentContentType;
            AddAction(() =>
            {
                SPContentTypeCollection contentTypes = Server<SPContentTypeCollection>();
                SPContentType parent = parentType == null ? null : parentType.Server<SPContentType>();
                SPContentType created = parent == null ? contentTypes.Add(contentTypes[new SPContentTypeId("0x01")]) : contentTypes.Add(parent);
                string id = created.Id.ToString();
                contentType.SetResolver(() => Find(Server<SPContentTypeCollection>(), id));
            });
            contentType.Description = parameters.Description;
            contentType.Group = parameters.Group;
            return contentType;
        }

        /// <summary>Adds a web's content type to a list.</summary>
        public ContentType AddExistingContentType(ContentType contentType)
        {
            var added = new ContentType(Context, null);
            AddAction(() =>
            {
                SPContentType created = Server<SPContentTypeCollection>().Add(contentType.Server<SPContentType>());
                string id = created.Id.ToString();
                added.SetResolver(() => Find(Server<SPContentTypeCollection>(), id));
            });
            return added;
        }

        protected internal override ContentType CreateItem(object serverItem)
        {
            string id = ((SPContentType)serverItem).Id.ToString();
            return new ContentType(Context, () => Find(Server<SPContentTypeCollection>(), id));
        }

        private static SPContentType Find(SPContentTypeCollection contentTypes, string id)
        {
            return contentTypes.Cast<SPContentType>().FirstOrDefault(c => string.Equals(c.Id.ToString(), id, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>The id of a content type.</summary>
    public class ContentTypeId : ClientValueObject
    {
        public ContentTypeId()
        {
            StringValue = "0x";
        }

        internal ContentTypeId(string value)
        {
            StringValue = value;
        }

        public string StringValue { get; private set; }

        public override string ToString()
        {
            return StringValue;
        }
    }

    /// <summary>The properties of a content type to create.</summary>
    public sealed class ContentTypeCreationInformation : ClientValueObject
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string Group { get; set; }

        public string Id { get; set; }

        public ContentType ParentContentType { get; set; }
    }

    /// <summary>A content type's reference to a field.</summary>
    public class FieldLink : ClientObject
    {
        internal FieldLink(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public Guid Id
        {
            get { return Read<SPField>().Id; }
        }

        public string Name
        {
            get { return Read<SPField>().InternalName; }
        }

        public bool Required
        {
            get { return Read<SPField>().Required; }
        }

        public bool Hidden
        {
            get { return Read<SPField>().Hidden; }
        }
    }

    /// <summary>The field links of a content type.</summary>
    public class FieldLinkCollection : ClientObjectCollection<FieldLink>
    {
        internal FieldLinkCollection(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        /// <summary>Adds a link to a field of the web to the content type.</summary>
        public FieldLink Add(FieldLinkCreationInformation parameters)
        {
            Field field = parameters.Field;
            var link = new FieldLink(Context, null);
            AddAction(() =>
            {
                SPContentType contentType = Server<SPContentType>();
                SPField serverField = field.Server<SPField>();
                contentType.FieldLinks.Add(new SPFieldLink(serverField));
                contentType.Update();
                link.SetServerObject(serverField);
            });
            return link;
        }

        protected internal override System.Collections.IEnumerable GetServerItems()
        {
            var contentType = (SPContentType)ResolveServerObject();
            return contentType == null ? new object[0] : contentType.Fields.Cast<object>();
        }

        protected internal override FieldLink CreateItem(object serverItem)
        {
            return new FieldLink(Context, () => serverItem);
        }
    }

    /// <summary>The field a new field link refers to.</summary>
    public sealed class FieldLinkCreationInformation : ClientValueObject
    {
        public Field Field { get; set; }
    }
}
