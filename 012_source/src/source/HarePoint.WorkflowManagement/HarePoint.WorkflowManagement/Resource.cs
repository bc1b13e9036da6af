namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// The texts the library shows in progress reports, messages and errors.
    /// </summary>
    public static class Resource
    {
        public static readonly string StrNA = "N/A";

        public static readonly string StrCopyingContentType = "Copying content type '{0}'...";
        public static readonly string StrCopyingItems = "Copying items...";
        public static readonly string StrCopyingList = "Copying list...";
        public static readonly string StrCopyingListColumns = "Copying list columns...";
        public static readonly string StrCopyingViews = "Copying views...";
        public static readonly string StrItemsSaved = "{0} of {1} items saved";
        public static readonly string StrSavingList = "Saving list '{0}'...";
        public static readonly string StrSavingWorkflow = "Saving workflow '{0}'...";
        public static readonly string StrValidatingWorkflow = "Validating workflow...";
        public static readonly string StrPublishingWorkflow = "Publishing workflow...";

        public static readonly string StrWorkflowPlatform2010 = "SharePoint 2010 Workflow";
        public static readonly string StrWorkflowPlatform2013 = "SharePoint 2013 Workflow";

        public static readonly string StrWorkflowPublishError = "Could not publish the workflow.";
        public static readonly string StrWorkflowDeleteCollision = "The existing workflow cannot be overwritten because it is the workflow being copied.";
        public static readonly string StrErrorWorkflowAlreadyExists = "The workflow '{0}' already exists on the site '{1}'.";
        public static readonly string StrErrorGloballyReusableSubsite = "A globally reusable workflow can be copied only to the top-level site of a site collection.";
        public static readonly string StrErrorNoTermset = "The term set '{0}' was not found on the target site.";
        public static readonly string StrErrorNoLookupList = "The lookup list '{0}' of the column '{1}' was not found on the target site.";
        public static readonly string StrErrorTargetSiteNoAction = "The following workflow actions are not available on the target site:";
        public static readonly string StrErrorUploadLookupField = "Could not create the lookup column '{0}'.";
        public static readonly string StrErrorDocumentTemplateUploadFail = "Could not upload the document template '{0}'.";
        public static readonly string StrAttachmentsNotUploaded = "The attachments of the following items were not uploaded:";
        public static readonly string StrCancelledByUser = "Cancelled by the user.";
        public static readonly string StrNoWorkflowServices = "Workflow Manager (SharePoint 2013 workflow services) is not configured on the site.";

        /// <summary>
        /// The initiation form page of a workflow (see <see cref="Properties.Resource.InitiationFormTemplate"/>).
        /// </summary>
        public static string InitiationFormTemplate
        {
            get { return Properties.Resource.InitiationFormTemplate; }
        }
    }
}
