using System;
using HarePoint.WorkflowManagement.Lists.Models;

namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// Represents basic list item file version properties.
    /// </summary>
    public class SharePointListItemFileVersion : SharePointItemBasic
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SharePointListItemFileVersion"/> class.
        /// </summary>
        /// <param name="id">The version id of the item.</param>
        /// <param name="created">The datetime when version was created.</param>
        /// <param name="isCurrentVersion">A value indicates whether version is the latest.</param>
        /// <param name="versionLabel">The version label.</param>
        /// <param name="checkinComment">The checkin comment.</param>
        public SharePointListItemFileVersion(int id, DateTime created, bool isCurrentVersion, string versionLabel, string checkinComment) : base(id)
        {
            this.Created = created;
            this.IsCurrentVersion = isCurrentVersion;
            this.VersionLabel = versionLabel;
            this.CheckInComment = checkinComment;
        }

        public string CheckInComment { get; set; }

        public DateTime Created { get; set; }

        public SharePointUser CreatedBy { get; set; }

        public bool IsCurrentVersion { get; set; }

        public long? Length { get; set; }

        public string Url { get; set; }

        public string VersionLabel { get; set; }
    }
}
