using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using System;
using System.Collections.Generic;
using System.Linq;

namespace HarePoint.WorkflowManagement.Workflows
{
    public class WorkflowItemUploadOptions : UploadOptions
    {
        public WorkflowItemUploadOptions(ClientContextEx targetSiteContext, LogFile logFile, Guid taskListId, Guid historyListId) : base(targetSiteContext, logFile)
        {
            TaskListId = taskListId;
            HistoryListId = historyListId;
            NewContentTypeId = string.Empty;
            IsCopyContentType = true;

            UnavailableFields = new UnavailableFieldCollection();
            UnavailableLists = new UnavailableListCollection();
            SubscriptionListIds = new List<Guid>();
        }

        public Guid AssociatedListId { get; set; }

        public Guid TaskListId { get; set; }

        public Guid HistoryListId { get; set; }

        public bool IsCopyContentType { get; set; }

        public bool? IsStartManually { get; set; }

        public bool? IsStartOnCreate { get; set; }

        public bool? IsStartOnChange { get; set; }

        public string NewContentTypeId { get; set; }

        public UnavailableListCollection UnavailableLists { get; private set; }

        public UnavailableFieldCollection UnavailableFields { get; private set; }

        public List<Guid> SubscriptionListIds { get; private set; }

        public string WorkflowTitle { get; set; }

        /// <summary>
        /// Represents a field that the upload process could not find on the target.
        /// </summary>
        /// <remarks>
        /// Since the target list doesn't exist, we can't "create" a missing field
        /// through any reasonable method. Therefore you'll need to create the missing
        /// field manually.
        /// </remarks>
        public class UnavailableField : IEquatable<UnavailableField>
        {
            public string InternalName;
            public Guid ParentListId;
            public string ParentListTitle;
            public string Title;

            public bool Equals(UnavailableField other)
            {
                return ParentListId == other.ParentListId && InternalName == other.InternalName;
            }

            public override bool Equals(object obj)
            {
                if (obj is UnavailableField)
                {
                    return Equals((UnavailableField)obj);
                }
                throw new InvalidOperationException();
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = 17;
                    hash = hash * 11 + ParentListId.GetHashCode();
                    if (InternalName != null)
                    {
                        hash = hash * 11 + InternalName.GetHashCode();
                    }
                    return hash;
                }
            }
        }

        /// <summary>
        /// Represents a collection of unavailable fields.
        /// </summary>
        /// <remarks>
        /// A HashSet is used to remove redundant entries.
        /// </remarks>
        public class UnavailableFieldCollection : HashSet<UnavailableField>
        {
        }

        /// <summary>
        /// Represents a list that contains a name column which is referenced in a workflow
        /// that was not uploaded due to the target lacking the list.
        /// </summary>
        public class UnavailableList : IEquatable<UnavailableList>
        {
            public UnavailableList(Guid id, string title)
            {
                Id = id;
                Title = title;
            }

            public Guid Id { get; private set; }

            public string Title { get; private set; }

            public bool Equals(UnavailableList other)
            {
                return Id == other.Id && Title == other.Title;
            }

            public override bool Equals(object obj)
            {
                if (obj is UnavailableList)
                {
                    return Equals((UnavailableList)obj);
                }
                throw new InvalidOperationException();
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    return 17 * 11 + Id.GetHashCode();
                }
            }
        }

        /// <summary>
        /// Represents a collection of unavailable lists.
        /// </summary>
        /// <remarks>
        /// A HashSet is used to remove redundant entries.
        /// </remarks>
        public class UnavailableListCollection : HashSet<UnavailableList>
        {
            public bool Contains(Guid id)
            {
                return this.Any(l => l.Id == id);
            }
        }
    }
}
