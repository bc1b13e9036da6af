using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;

namespace HarePoint.WorkflowManagement.Taxonomy
{
    /// <summary>
    /// Options for uploading a term group, term set or term under a target item.
    /// </summary>
    public class TermItemUploadOptions : UploadOptions
    {
        public TermItemUploadOptions(ClientContextEx targetSiteContext, LogFile logFile)
            : base(targetSiteContext, logFile)
        {
        }

        /// <summary>Gets or sets the title the uploaded item gets (its own title when empty).</summary>
        public string NewTermTitle { get; set; }

        /// <summary>Gets or sets the target parent: a term store, term group, term set or term.</summary>
        public TermItem TargetTerm { get; set; }
    }
}
