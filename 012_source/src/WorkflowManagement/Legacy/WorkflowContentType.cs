/*
 * Builds a serializable copy of a SharePoint content type. The type is looked up by id, either
 * among the web's available content types or within one list, and loaded with its fields and field
 * links through the client object model. Its scalar properties are then copied into plain
 * properties, and each field and link is wrapped in its own object. The parent content type is
 * built the same way, recursively, until a parent reports the child's own id. Server errors during
 * lookup surface as ContentTypeNotFoundException, whose message carries the id, the site url and
 * the original exception.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Client;
using HarePoint.WorkflowManagement.Columns;
using ContentType = Microsoft.SharePoint.Client.ContentType;

namespace HarePoint.WorkflowManagement.Legacy
{
    /// <summary>
    /// Only copied values are stored; no field keeps the ClientContext or any client object.
    /// </summary>
    [Serializable]
    public class WorkflowContentType
    {
        /// <summary>
        /// Thrown by the lookup constructors. Init catches it while building the parent, which
        /// leaves ParentContentType null.
        /// </summary>
        public class ContentTypeNotFoundException : Exception
        {
            public ContentTypeNotFoundException(string message) : base(message) { }
        }

        /// <param name="context">Context.</param>
        /// <param name="contentTypeId">Id of content type, Link from http://msdn.microsoft.com/en-us/library/dd923461%28office.12%29.aspx</param>
        public WorkflowContentType(ClientContext context, string contentTypeId)
        {
            ContentType contentType;
            try
            {
                contentType = context.Web.AvailableContentTypes.GetById(contentTypeId);
                context.Load(contentType);
                context.ExecuteQuery();
            }
            catch (ServerException ex)
            {
                throw new ContentTypeNotFoundException(
                    string.Format("Could not find content type id={0} on {1}, {2}",
                        contentTypeId, context.Url, ex.ToString()));
            }

            // A second guard after the query, with a shorter message that carries no server
            // details.
            if (contentType == null)
            {
                throw new ContentTypeNotFoundException("Could not find content type " + contentTypeId);
            }

            Init(context, contentType);
        }

        /// <summary>
        /// Resolves the list by id and the content type within that list's content types, loading
        /// both in a single query. A missing list and a missing content type therefore raise the
        /// same exception.
        /// </summary>
        public WorkflowContentType(ClientContext context, Guid listId, string contentTypeId)
        {
            ContentType contentType;
            try
            {
                List list = context.Web.Lists.GetById(listId);
                contentType = list.ContentTypes.GetById(contentTypeId);
                context.Load(list);
                context.Load(contentType);
                context.ExecuteQuery();
            }
            catch (ServerException ex)
            {
                throw new ContentTypeNotFoundException(
                    string.Format("Could not find content type id={0} on {1}, {2}",
                        contentTypeId, context.Url, ex.ToString()));
            }

            if (contentType == null)
            {
                throw new ContentTypeNotFoundException("Could not find content type " + contentTypeId);
            }

            Init(context, contentType);
        }

        /// <summary>
        /// Uses a content type that was already obtained, without a lookup. This is the path taken
        /// for each parent during the recursion in Init.
        /// </summary>
        public WorkflowContentType(ClientContext context, ContentType contentType)
        {
            Init(context, contentType);
        }

        /// <summary>
        /// Needs two round trips. The first loads the content type, its collections and only the Id
        /// of its parent. The second loads each field link and field one by one before they are
        /// copied.
        /// </summary>
        private void Init(ClientContext context, ContentType contentType)
        {
            context.Load(contentType);
            context.Load(contentType.Fields);
            context.Load(contentType.FieldLinks);
            // Only the Id is needed here, for the comparison before recursion. The parent's other
            // properties are loaded when its own Init runs.
            context.Load(contentType.Parent, ct => ct.Id);
            context.ExecuteQuery();

            foreach (var fieldLink in contentType.FieldLinks)
            {
                context.Load(fieldLink);
            }

            foreach (var field in contentType.Fields)
            {
                context.Load(field);
            }

            context.ExecuteQuery();



            Id = contentType.Id.ToString();
            Description = contentType.Description;
            Group = contentType.Group;
            Name = contentType.Name;
            DisplayFormUrl = contentType.DisplayFormUrl;
            DisplayFormTemplateName = contentType.DisplayFormTemplateName;
            EditFormUrl = contentType.EditFormUrl;
            EditFormTemplateName = contentType.EditFormTemplateName;
            NewFormUrl = contentType.NewFormUrl;
            NewFormTemplateName = contentType.NewFormTemplateName;
            Hidden = contentType.Hidden;
            ReadOnly = contentType.ReadOnly;
            DocumentTemplateUrl = contentType.DocumentTemplateUrl;
            DocumentTemplate = contentType.DocumentTemplate;
            Scope = contentType.Scope;

            var flinks = new List<WorkflowContentTypeFieldLink>();
            var fields = new List<WorkflowContentTypeField>();

            for (int i = 0; i < contentType.FieldLinks.Count; i++)
            {
                FieldLink fl = contentType.FieldLinks[i];

                flinks.Add(new WorkflowContentTypeFieldLink(fl));
            }

            for (int i = 0; i < contentType.Fields.Count; i++)
            {
                Field f = contentType.Fields[i];

                fields.Add(new WorkflowContentTypeField(f));
            }

            FieldLinks = flinks.ToArray();
            Fields = fields.ToArray();

            try
            {
                // The ids are compared as strings. A parent that reports the same id as the child
                // would otherwise be built again and again without end.
                if (contentType.Parent != null && contentType.Id.ToString() != contentType.Parent.Id.ToString())
                {
                    ParentContentType = new WorkflowContentType(context, contentType.Parent);
                }
            }
            catch (WorkflowContentType.ContentTypeNotFoundException) { }
        }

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
        public string Id { get; set; }
        public WorkflowContentType ParentContentType { get; set; }
        public WorkflowContentTypeFieldLink[] FieldLinks { get; set; }
        public WorkflowContentTypeField[] Fields { get; set; }
    }
}
