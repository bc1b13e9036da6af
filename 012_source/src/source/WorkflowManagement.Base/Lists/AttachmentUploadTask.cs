/*
 * Declares an internal attachment upload task, built from a file item and a target server-relative
 * URL.
 */
namespace HarePoint.WorkflowManagement.Lists
{
    using HarePoint.SharePoint.Common.Base;
    using HarePoint.WorkflowManagement.Base;
    using Microsoft.SharePoint.Client;

    internal class AttachmentUploadTask
    {
        public AttachmentUploadTask(FileItem file, string targetServerRelativeUrl)
        {
        }
    }
}
