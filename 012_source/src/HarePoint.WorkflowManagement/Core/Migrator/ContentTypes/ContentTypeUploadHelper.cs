using System;
using System.Linq;
using Microsoft.SharePoint.Client;
using HarePoint.WorkflowManagement.Columns;
using HarePoint.WorkflowManagement.Common;
using HarePoint.WorkflowManagement.Lists;
using HarePoint.WorkflowManagement.Views;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using HarePoint.SharePoint.Common;
using NLog;
using SpException = Microsoft.SharePoint.Client.ServerException;
using VersionConflictException = HarePoint.SharePoint.Common.VersionConflictException;

namespace HarePoint.WorkflowManagement.ContentTypes
{
    /// <summary>
    /// Represents ContentTypeUploadOptions
    /// </summary>
    public class ContentTypeUploadOptions : UploadOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ContentTypeUploadOptions"/> class.
        /// </summary>
        /// <param name="targetSiteContext">The target site context.</param>
        /// <param name="logFile">The log file.</param>
        public ContentTypeUploadOptions(ClientContextEx targetSiteContext, LogFile logFile)
            : base(targetSiteContext, logFile)
        {
            IsOverwriteExistingId = false;
            IsCreateCopyExistingId = false;
            AlreadyExistsAction = MigrationItemAlreadyExists.Rename;
            AlreadyUploaded = new ConcurrentSet<string>();
        }

        /// <summary>
        /// Gets or sets the new content type title.
        /// </summary>
        /// <value>
        /// The new content type title.
        /// </value>
        public string NewContentTypeTitle { get; set; }

        /// <summary>
        /// Gets or sets the parent content type id.
        /// </summary>
        /// <value>
        /// The parent content type id.
        /// </value>
        public string ParentContentTypeId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is overwrite existing id.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is overwrite existing id; otherwise, <c>false</c>.
        /// </value>
        public bool IsOverwriteExistingId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is create copy existing id.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is create copy existing id; otherwise, <c>false</c>.
        /// </value>
        public bool IsCreateCopyExistingId { get; set; }

        /// <summary>
        /// Gets or sets the already uploaded.
        /// </summary>
        /// <value>
        /// The already uploaded.
        /// </value>
        public ConcurrentSet<string> AlreadyUploaded { get; set; }
        

        /// <summary>
        /// Determines whether the specified id is already uploaded.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns></returns>
        public bool IsAlreadyUploaded(string id)
        {
            return AlreadyUploaded.Contains(id);
        }

        /// <summary>
        /// Deeps the copy.
        /// </summary>
        /// <param name="other">The other.</param>
        public override void DeepCopy(UploadOptions other)
        {
            base.DeepCopy(other);

            other.IsCloneContextNeeded = false;
        } 
    }
}
