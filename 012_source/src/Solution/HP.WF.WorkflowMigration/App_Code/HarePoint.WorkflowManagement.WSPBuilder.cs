/*
 * Takes SharePoint content types through the client object model and copies them into serializable
 * objects. WorkflowContentType holds a content type's properties, its field links, the fields that
 * match them, and its parent as another WorkflowContentType. Each constructor finds a
 * ClientContext content type, either among the web's available types, in one list, or as an object
 * already obtained, and passes it to Init. Init loads the rest over the server round trips and
 * copies the results. Server errors during lookup are rethrown as ContentTypeNotFoundException.
 * WorkflowAlreadyExistsException adapts MigrationItemAlreadyExistsException for callers that may
 * have no migration item.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HarePoint.WorkflowManagement
{

    [Serializable]
    public class WorkflowContentType
    {
        public string Name { get; set; }
        public string Group { get; set; }
        public string Description { get; set; }
        public string DisplayFormUrl { get; set; }
        public string DisplayFormTemplateName { get; set; }
        public string EditFormUrl { get; set; }
        public string EditFormTemplateName { get; set; }
        public string NewFormUrl { get; set; }
        public string NewFormTemplateName { get; set; }
        public string DocumentTemplateUrl { get; set; }
        public string DocumentTemplate { get; set; }
        public bool Hidden { get; set; }
        public bool ReadOnly { get; set; }
        public string Scope { get; set; }
        /// <summary>
        /// Only the list-scoped constructor sets this to true. It does so after Init, because Init
        /// resets it to false.
        /// </summary>
        public bool IsList { get; private set; }

        public string Id { get; set; }

        public WorkflowContentType ParentContentType { get; set; }

        public WorkflowContentTypeFieldLink[] FieldLinks { get; set; }
        public WorkflowContentTypeField[] Fields { get; set; }

        /// <summary>
        /// Thrown by the id-based constructors and by Create when the server rejects a lookup or no
        /// content type comes back. The message carries the requested id or name.
        /// </summary>
        public class ContentTypeNotFoundException : Exception
        {
            public ContentTypeNotFoundException(string message)
                : base(message)
            {

            }
        }

        /// <summary>
        /// Looks the id up among the web's available content types, which include types inherited
        /// from parent sites. A ServerException becomes a ContentTypeNotFoundException whose
        /// message holds the id, the site URL and the server's error text.
        /// </summary>
        public WorkflowContentType(Microsoft.SharePoint.Client.ClientContext context, string contentTypeId)
        {
            Microsoft.SharePoint.Client.ContentType contentType;
            try
            {
                contentType = context.Web.AvailableContentTypes.GetById(contentTypeId);
                context.Load(contentType);
                context.ExecuteQuery();
            }
            catch (Microsoft.SharePoint.Client.ServerException ex)
            {
                throw new ContentTypeNotFoundException(string.Format("Could not find content type id={0} on {1}, {2}", contentTypeId, context.Url, ex.ToString()));
            }

            if (contentType == null)
            {
                throw new ContentTypeNotFoundException("Could not find content type " + contentTypeId);
            }
            Init(context, contentType);
        }

        /// <summary>
        /// Looks the content type up inside the list with listId. The list and the content type are
        /// loaded in the same ExecuteQuery, so a bad list id and a bad content type id fail the
        /// same way.
        /// </summary>
        public WorkflowContentType(Microsoft.SharePoint.Client.ClientContext context, Guid listId, string contentTypeId)
        {
            Microsoft.SharePoint.Client.ContentType contentType;
            try
            {
                var list = context.Web.Lists.GetById(listId);
                contentType = list.ContentTypes.GetById(contentTypeId);
                context.Load(list);
                context.Load(contentType);
                context.ExecuteQuery();
            }
            catch (Microsoft.SharePoint.Client.ServerException ex)
            {
                throw new ContentTypeNotFoundException(string.Format("Could not find content type id={0} on {1}, {2}", contentTypeId, context.Url, ex.ToString()));
            }

            if (contentType == null)
            {
                throw new ContentTypeNotFoundException("Could not find content type " + contentTypeId);
            }
            Init(context, contentType);
            // Must stay after Init; placed before it, Init would overwrite it with false.
            this.IsList = true;
        }

        /// <summary>
        /// Wraps a content type object the caller already holds, as Create and the parent step in
        /// Init do. This constructor has no try/catch, so server errors from Init reach the caller
        /// unchanged.
        /// </summary>
        public WorkflowContentType(Microsoft.SharePoint.Client.ClientContext context, Microsoft.SharePoint.Client.ContentType contentType)
        {
            Init(context, contentType);

        }

        /// <summary>
        /// Finds a content type by name rather than id. The name filter runs on the server through
        /// LoadQuery. When several available types share the name, the first one returned is used.
        /// </summary>
        public static WorkflowContentType Create(Microsoft.SharePoint.Client.ClientContext context, string contentTypeName)
        {
            Microsoft.SharePoint.Client.ContentType contentType = null;
            try
            {
                var contentTypes = context.Web.AvailableContentTypes.Where(ct => ct.Name.Equals(contentTypeName));
                var contentTypesEnumerable = context.LoadQuery(contentTypes);

                context.ExecuteQuery();

                contentType = contentTypesEnumerable.FirstOrDefault();
            }
            catch (Microsoft.SharePoint.Client.ServerException ex)
            {
                throw new ContentTypeNotFoundException(string.Format("Could not find content type id={0} on {1}, {2}", contentTypeName, context.Url, ex.ToString()));
            }

            if (contentType == null)
            {
                throw new ContentTypeNotFoundException("Could not find content type " + contentTypeName);
            }

            return new WorkflowContentType(context, contentType);
        }

        /// <summary>
        /// Fills this object in two batches. The first loads the content type, its Fields and
        /// FieldLinks collections, and only the parent's Id. The second loads each field and field
        /// link, so their properties can be read.
        /// </summary>
        private void Init(Microsoft.SharePoint.Client.ClientContext context, Microsoft.SharePoint.Client.ContentType contentType)
        {
            IsList = false;

            context.Load(contentType);
            context.Load(contentType.Fields);
            context.Load(contentType.FieldLinks);
            // Only the parent's Id is requested, which is enough for the self-parent check further
            // down; the parent's full data is loaded by its own Init.
            context.Load(contentType.Parent, ct => ct.Id);
            context.ExecuteQuery();

            // load in all parallel
            foreach (var fieldLink in contentType.FieldLinks)
            {
                context.Load(fieldLink);
            }

            foreach (var field in contentType.Fields)
            {
                context.Load(field);
            }

            // Sends all the per-item Load requests queued by the two loops above in one round
            // trip.
            context.ExecuteQuery();

            //transforming after result received.
            this.Id = contentType.Id.ToString();
            this.Description = contentType.Description;
            this.Group = contentType.Group;
            this.Name = contentType.Name;
            this.DisplayFormUrl = contentType.DisplayFormUrl;
            this.DisplayFormTemplateName = contentType.DisplayFormTemplateName;
            this.EditFormUrl = contentType.EditFormUrl;
            this.EditFormTemplateName = contentType.EditFormTemplateName;
            this.NewFormUrl = contentType.NewFormUrl;
            this.NewFormTemplateName = contentType.NewFormTemplateName;
            this.Hidden = contentType.Hidden;
            this.ReadOnly = contentType.ReadOnly;
            this.DocumentTemplateUrl = contentType.DocumentTemplateUrl;
            this.DocumentTemplate = contentType.DocumentTemplate;
            this.Scope = contentType.Scope;

            var fieldLinks = new List<WorkflowContentTypeFieldLink>();
            var fields = new List<WorkflowContentTypeField>();
            // Keeps only the field links that have a field with the same Id, so FieldLinks[i] and
            // Fields[i] always describe the same field. For example, with 3 links where one has no
            // matching field, both arrays end with 2 entries.
            for (int i = 0; i < contentType.FieldLinks.Count; i++)
            {
                var fieldLink = contentType.FieldLinks[i];
                // A linear search in Fields for each link. The cost is links times fields, which
                // is small for normal content types.
                var field = contentType.Fields.FirstOrDefault(f => f.Id == fieldLink.Id);
                if (field == null)
                {
                    continue;
                }
                fieldLinks.Add(new WorkflowContentTypeFieldLink(fieldLink));
                fields.Add(new WorkflowContentTypeField(field));
            }
            this.FieldLinks = fieldLinks.ToArray();
            this.Fields = fields.ToArray();

            try
            {
                // Recursion goes up one parent per call. Each parent's Init loads its own parent
                // in turn. The string comparison of ids stops the chain at a content type that
                // reports itself as its parent, so the recursion cannot loop there.
                if (contentType.Parent != null && contentType.Id.ToString() != contentType.Parent.Id.ToString())
                {
                    this.ParentContentType = new WorkflowContentType(context, contentType.Parent);
                }
            }
            catch (ContentTypeNotFoundException) { }
        }
    }

    /// <summary>
    /// Copies a field's properties into a serializable object. The field must already be fully
    /// loaded, as Init does for every field before building these.
    /// </summary>
    [Serializable]
    public class WorkflowContentTypeField
    {
        public string Title { get; private set; }
        public string StaticName { get; private set; }
        public Guid Id { get; private set; }
        public string Description { get; private set; }
        public int FieldTypeKind { get; private set; }
        public string DefaultValue { get; private set; }
        public string InternalName { get; private set; }
        public bool Hidden { get; private set; }
        public bool ReadOnlyField { get; private set; }
        public bool Sortable { get; private set; }
        public bool Filterable { get; private set; }
        public string Scope { get; private set; }
        public string ValidationFormula { get; private set; }
        public string ValidationMessage { get; private set; }
        public bool EnforceUniqueValues { get; private set; }
        public string SchemaXml { get; private set; }

        public WorkflowContentTypeField(Microsoft.SharePoint.Client.Field field)
        {
            this.Title = field.Title;
            this.StaticName = field.StaticName;
            this.Id = field.Id;
            this.Description = field.Description;
            // Stored as the number behind the FieldType enum value, so the serialized object does
            // not carry the client library's enum type.
            this.FieldTypeKind = (int)field.FieldTypeKind;
            this.DefaultValue = field.DefaultValue;
            this.InternalName = field.InternalName;
            this.Hidden = field.Hidden;
            this.ReadOnlyField = field.ReadOnlyField;
            this.Sortable = field.Sortable;
            this.Filterable = field.Filterable;
            this.ValidationFormula = field.ValidationFormula;
            this.ValidationMessage = field.ValidationMessage;
            this.EnforceUniqueValues = field.EnforceUniqueValues;
            this.Scope = field.Scope;
            this.SchemaXml = field.SchemaXml;
        }
    }

    /// <summary>
    /// Copies a field link's Id, Name and Required flag. The Id matches the Id of the field it
    /// points to.
    /// </summary>
    [Serializable]
    public class WorkflowContentTypeFieldLink
    {
        public string Name { get; private set; }
        public Guid Id { get; private set; }
        public bool Required { get; private set; }

        public WorkflowContentTypeFieldLink(Microsoft.SharePoint.Client.FieldLink link)
        {
            this.Id = link.Id;
            this.Name = link.Name;
            this.Required = link.Required;
        }
    }




    /// <summary>
    /// Lets workflow code raise the shared migration "already exists" error with or without a
    /// MigrationItem.
    /// </summary>
    public class WorkflowAlreadyExistsException : MigrationItemAlreadyExistsException
    {
        /// <summary>
        /// Passes null for both the item and the title, so handlers must not assume either is set.
        /// </summary>
        public WorkflowAlreadyExistsException()
            : base(null, null)
        {

        }

        public WorkflowAlreadyExistsException(string message)
            : base(null, null, message)
        {

        }

        public WorkflowAlreadyExistsException(string message, Exception innerException)
            : base(null, null, message, innerException)
        {

        }

        public WorkflowAlreadyExistsException(MigrationItem item, string title, string message)
            : base(item, title, message)
        {
        }

    }

}
