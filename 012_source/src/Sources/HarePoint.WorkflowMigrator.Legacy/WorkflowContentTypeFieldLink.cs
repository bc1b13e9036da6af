/*
 * Copy of a content type's field link that takes the id, name and required flag from the client
 * FieldLink and keeps them in serializable read-only properties.
 */
using System;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement.Legacy
{
    [Serializable]
    public class WorkflowContentTypeFieldLink
    {
        public string Name { get; private set; }
        public Guid Id { get; private set; }
        public bool Required { get; private set; }

        public WorkflowContentTypeFieldLink(FieldLink link)
        {
            Id = link.Id;
            Name = link.Name;
            Required = link.Required;
        }
    }
}
