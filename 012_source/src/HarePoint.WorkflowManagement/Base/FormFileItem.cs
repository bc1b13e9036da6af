using System.Runtime.Serialization;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement.Base
{
    /// <summary>
    /// A form file (list form page or InfoPath template) that is recreated for a list or a list content type.
    /// </summary>
    [DataContract(Namespace = "")]
    public abstract class FormFileItem : FileItem
    {
        protected FormFileItem(MigrationItem item, ClientContextEx context, string filename, string fileServerRelativeUrl)
            : base(item, context, filename, fileServerRelativeUrl)
        {
        }

        /// <summary>Gets whether this form can be uploaded to a target list.</summary>
        public virtual bool CanBeUploaded
        {
            get { return true; }
        }

        /// <summary>Uploads this form to the target list (for the given list content type).</summary>
        public abstract void Upload(List targetList, string targetContentTypeId, UploadOptions options);

        /// <summary>Uploads this form to the target list as a list form.</summary>
        public void Upload(List targetList, UploadOptions options)
        {
            Upload(targetList, null, options);
        }
    }
}
