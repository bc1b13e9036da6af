using System;
using System.Runtime.Serialization;
using HarePoint.WorkflowManagement.Base;
using HarePoint.WorkflowManagement.Lists.Models;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// One earlier version of a document: its file, SharePoint version id (512 * major + minor), author and comment.
    /// </summary>
    [DataContract(Namespace = "")]
    public class ItemFileVersion
    {
        public ItemFileVersion(FileItem file, int versionId, User createdBy, string comment, bool isCurrent)
        {
            File = file ?? throw new ArgumentNullException(nameof(file));
            VersionNumber = versionId;
            Comments = comment;
            IsCurrentVersion = isCurrent;
            if (createdBy != null && createdBy.IsPropertyAvailable("LoginName"))
            {
                CreatedBy = new SharePointUser(createdBy.Id, createdBy.LoginName, createdBy.Title ?? createdBy.LoginName,
                    createdBy.IsPropertyAvailable("Email") && createdBy.Email != null ? createdBy.Email : string.Empty);
            }
        }

        private ItemFileVersion()
        {
        }

        /// <summary>Gets the file of this version.</summary>
        [DataMember]
        public FileItem File { get; private set; }

        /// <summary>Gets the SharePoint version id (512 * major + minor).</summary>
        [DataMember]
        public int VersionNumber { get; private set; }

        /// <summary>Gets the user who created this version.</summary>
        [DataMember]
        public SharePointUser CreatedBy { get; private set; }

        /// <summary>Gets the check-in comment.</summary>
        [DataMember]
        public string Comments { get; private set; }

        /// <summary>Gets whether this is the current version of the document.</summary>
        [DataMember]
        public bool IsCurrentVersion { get; private set; }

        /// <summary>Gets the time this version was created.</summary>
        public DateTime Created
        {
            get { return File.TimeCreated; }
        }

        public int MajorVersion
        {
            get { return VersionNumber / 512; }
        }

        public int MinorVersion
        {
            get { return VersionNumber % 512; }
        }

        public bool IsMajorVersion
        {
            get { return MinorVersion == 0; }
        }
    }
}
