/*
 * A named list type for content type field links that adds nothing to List's behavior.
 */
using System.Collections.Generic;

namespace HarePoint.WorkflowManagement.ContentTypes
{
    public class ContentTypeFieldLinkCollection : List<ContentTypeFieldLink>
    {
        public ContentTypeFieldLinkCollection() : base()
        {
        }
    }
}
