/*
 * Wraps a workflow's XOML file in the migration tree and records, as data members, who created and
 * last changed it and when.
 */
using System;
using System.Runtime.Serialization;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using File = Microsoft.SharePoint.Client.File;

namespace HarePoint.WorkflowManagement
{
    [DataContract]
    public class WorkflowXomlFile : WorkflowFile
    {
        public WorkflowXomlFile(WorkflowItem item, ClientContextEx context, File file)
            : base(item, context, file)
        {
            // User fields that were not loaded come out as Resource.StrNA through
            // WorkflowContributor.
            Author = new WorkflowContributor(file.Author);
            ModifiedBy = new WorkflowContributor(file.ModifiedBy);
            // Both times are stored in UTC, so the serialized values do not depend on the local
            // time zone.
            TimeLastModified = file.TimeLastModified.ToUniversalTime();
            TimeCreated = file.TimeCreated.ToUniversalTime();
        }

        [DataMember]
        public WorkflowContributor Author { get; private set; }

        [DataMember]
        public WorkflowContributor ModifiedBy { get; private set; }

        [DataMember]
        public DateTime TimeCreated { get; private set; }

        [DataMember]
        public DateTime TimeLastModified { get; private set; }
    }
}
