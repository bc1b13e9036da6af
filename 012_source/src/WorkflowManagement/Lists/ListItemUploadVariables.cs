/*
 * Holds the state shared while one ListItem is uploaded: the target list and item, term stores,
 * permission uploader and the full and per-list content type sets. The properties are set from
 * outside, except the semaphore, which the constructor creates once so every user of this instance
 * shares the same one.
 */
using HarePoint.WorkflowManagement.Base;
using HarePoint.WorkflowManagement.ContentTypes;
using HarePoint.WorkflowManagement.Items;
using HarePoint.WorkflowManagement.Taxonomy;
using Microsoft.SharePoint.Client;
using System.Threading;

namespace HarePoint.WorkflowManagement.Lists
{
    public class ListItemUploadVariables
    {
        public ListItemUploadVariables(ListItem sourceList)
        {
            // Starts with Globals.MaxThreads free slots out of a maximum of Globals.MaxThreads, so
            // up to that many holders can be inside at the same time.
            UploadAttachmentsSemaphore = new Semaphore(Globals.MaxThreads, Globals.MaxThreads);
            SourceList = sourceList;
        }

        public List TargetList { get; set; }
        public ListItem TargetListItem { get; set; }
        public TermStore[] TermStores { get; set; }
        public ListItem SourceList { get; set; }
        public PermissionUploader PermissionUploader { get; set; }
        public ContentTypeItemCollection AllContentTypes { get; set; }
        public ContentTypeItemCollection ListContentTypes { get; set; }
        public Semaphore UploadAttachmentsSemaphore { get; private set; }
    }
}
