using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;

namespace HarePoint.WorkflowManagement.Workflows
{
    // This class is used for storing processing details between each method call. By only exposing
    // this data as a parameter, methods like this can have their entire logic state kept in a
    // single place. 
    internal class WorkflowItemUploadVariables
    {
        public WorkflowItemUploadVariables()
        {
            ContentTypesEmbeddedToConfig = new Dictionary<string, ApprovalActivityInfo>(StringComparer.OrdinalIgnoreCase);
            RenameXsn = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public string ConfigText { get; set; }

        public Dictionary<string, ApprovalActivityInfo> ContentTypesEmbeddedToConfig { get; private set; }

        public bool GenerateAspx { get; set; }

        public string NewWorkflowName { get; set; }

        public Dictionary<string, string> RenameXsn { get; private set; }

        public string RulesText { get; set; }

        public Folder TargetFolder { get; set; }

        public List TargetList { get; set; }

        public string XomlText { get; set; }

        public string ConfigFileUrl { get; set; }

        internal class ApprovalActivityInfo
        {
            public string ContentTypeId { get; set; }

            public string Name { get; set; }
        }
    }
}
