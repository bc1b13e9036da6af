using HarePoint.WorkflowManagement.Base;
using HarePoint.WorkflowManagement.ContentTypes;
using HarePoint.WorkflowManagement.Lists.Models;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using static HarePoint.WorkflowMigrator.Common.SharePointUtils;

namespace HarePoint.WorkflowManagement.Workflows
{
    /// <summary>
    /// Represents an abstraction of a SharePoint workflow.
    /// </summary>
    [DebuggerDisplay("Title = {Title}")]
    [DataContract(Namespace = "")]
    public abstract class WorkflowItemBase : MigrationItem
    {
        private static readonly object CreateTaskListSyncRoot = new object();
        internal static readonly string ContextCannotBeNull = "Context could not be null. The property must be deserialized or loaded using a valid ClientContext object.";
        private List<WorkflowFile> _files = new List<WorkflowFile>();

        /// <summary>
        /// Initializes a new instance of the <see cref="WorkflowItemBase"/> class using an authenticated context.
        /// </summary>
        /// <param name="context">The <see cref="ClientContextEx"/> object to initialize with.</param>
        public WorkflowItemBase(ClientContextEx context) : base(context) { }

        /// <summary>
        /// Gets or sets the title of the workflow.
        /// </summary>
        public abstract string Title { get; set; }

        /// <summary>
        /// Gets or sets the description of the workflow.
        /// </summary>
        public abstract string Description { get; set; }

        /// <summary>
        /// Gets the title of an associated history list.
        /// </summary>
        public abstract string HistoryListTitle { get; }

        /// <summary>
        /// Gets or sets the ID of an associated list.
        /// </summary>
        public abstract Guid AssociatedListId { get; set; }

        /// <summary>
        /// Gets the title of an associated list.
        /// </summary>
        public abstract string AssociatedListTitle { get; }

        /// <summary>
        /// Gets the author of the workflow.
        /// </summary>
        public abstract WorkflowContributor Author { get; }

        /// <summary>
        /// Gets or sets the workflow's associated content type ID.
        /// </summary>
        public abstract string ContentTypeId { get; set; }

        /// <summary>
        /// Gets a value indicating whether or not the workflow can be reused.
        /// </summary>
        public abstract bool IsReusable { get; }

        /// <summary>
        /// Gets or sets a value that specifies whether the item
        /// prompts the user when it is started.
        /// </summary>
        public abstract bool IsStartManually { get; set; }

        /// <summary>
        /// Gets or sets a value that specifies whether the item
        /// is started when it is changed.
        /// </summary>
        public abstract bool IsStartOnChange { get; set; }

        /// <summary>
        /// Gets or sets a value that specifies whether the item
        /// is started when it is created.
        /// </summary>
        public abstract bool IsStartOnCreate { get; set; }

        ///<summary>Gets a list of the lookup lists that need to be mapped.</summary>
        internal abstract LookupListsCollection LookupLists { get; }

        ///<summary>Gets a list of the lookup fields that need to be mapped.</summary>
        internal abstract LookupFieldCollection LookupFields { get; }

        /// <summary>
        /// Gets the person who last modified the workflow item.
        /// </summary>
        public abstract WorkflowContributor ModifiedBy { get; }

        /// <summary>
        /// Gets a reusable <see cref="ContentTypeItem"/>.
        /// </summary>
        public abstract ContentTypeItem ReusableContentType { get; protected set; }

        /// <summary>
        /// Gets the URL of the workflow's XOML file.
        /// </summary>
        public abstract string XomlUrl { get; }

        /// <summary>
        /// Gets the ID of an associated task list.
        /// </summary>
        public abstract Guid TaskListId { get; }

        /// <summary>
        /// Gets the title of an associated task list.
        /// </summary>
        public abstract string TaskListTitle { get; }

        /// <summary>
        /// Gets the time the workflow was created.
        /// </summary>
        public abstract DateTime TimeCreated { get; }

        /// <summary>
        /// Gets the latest modified time of the workflow.
        /// </summary>
        public abstract DateTime TimeLastModified { get; }

        /// <summary>
        /// Gets the workflow engine.
        /// </summary>
        public abstract WorkflowEngineKind Platform { get; }

        /// <summary>
        /// Gets the name of the platform the workflow runs on.
        /// </summary>
        public abstract string PlatformName { get; }

        /// <summary>
        /// Gets the type of workflow.
        /// </summary>
        public abstract WorkflowTemplateType WorkflowType { get; }

        /// <summary>
        /// Returns a value indicating whether the workflow contains workflow
        /// custom workflow actions.
        /// </summary>
        public abstract bool HasCustomWorkflowActions { get; }

        public abstract bool HasHarePointWorkflowActions { get; }

        public abstract int WorkflowActionsCount { get; }

        /// <summary>
        /// Gets the source URL for the workflow (where it's coming from).
        /// </summary>
        public virtual string SourceUrl
        {
            get
            {
                if (Context != null)
                {
                    return Context.Url;
                }
                if (ZipFile != null)
                {
                    return ".zip";
                }
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Gets the workflow files that make up the workflow.
        /// </summary>
        [DataMember(Name = "Files")]
        public List<WorkflowFile> Files
        {
            get { return _files; }
            protected set { _files = value; }
        }

        public abstract void Delete();

        /// <summary>
        /// Gets a work flow file by specified filename;
        /// </summary>
        /// <param name="fileName">The filename to search for.</param>
        /// <returns>A WorkflowFile instance if found, otherwise null.</returns>
        protected WorkflowFile GetFile(string fileName)
        {
            // Right now we store the workflow files in a list, but in the future we may store
            // specifc typed item properties. So we abstract this so the client doesn't have
            // to worry about the exact underlying implementation.
            return Files.Where(f => f.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        }

        /// <summary>
        /// Ensures the referenced dependencies are loaded.
        /// </summary>
        /// <remarks>
        /// The ideal design would not have this extra member, it does not work nicely with data serializer and takes an uninvited burden 
        /// of casting default(IQueryable&lt;WorkflowManagment&gt;) to ISharePointWorkflowManagmentQueryable
        /// </remarks>
        public virtual void LazyLoad() { }

        public abstract void Upload(WorkflowItemUploadOptions options);

        /// <summary>
        /// Ensures that default workflow lists are set up if not specified by the user.
        /// </summary>
        /// <param name="options">The upload options to use.</param>
        internal void EnsureDefaultWorkflowLists(
            WorkflowItemUploadOptions options,
            WorkflowItemUploadVariables vars)
        {
            lock (CreateTaskListSyncRoot)
            {
                var svc = new WorkflowListService(options.TargetSiteContext, new LogWriter(options.LogFile));

                // Before we upload the workflow, let's first check if the user has selected
                // a history/task list. If they explicitly checked the checkbox to create a new
                // list, then we'll make it for them. Otherwise, if no workflow task list is
                // specified, let's see if there's already a default one.
                if (options.TaskListId == Guid.Empty)
                {
                    options.TaskListId = svc.GetDefaultWorkflowTaskList();
                }
                else if (options.TaskListId == Globals.NewWorkflowListId)
                {
                    options.TaskListId = svc.CreateNewTaskList(vars.NewWorkflowName + " " + GetTaskListName(options.TargetSiteContext)).Id;
                }

                // Check if HistoryList is specfied, if not see if there's a default list we can use.
                if (options.HistoryListId == Guid.Empty)
                {
                    options.HistoryListId = svc.GetDefaultWorkflowHistoryList();
                }
                else if (options.HistoryListId == Globals.NewWorkflowListId)
                {
                    options.HistoryListId = svc.CreateNewHistoryList(vars.NewWorkflowName + " " + GetHistoryListName(options.TargetSiteContext)).Id;
                }
            }
        }

        /// <summary>
        /// Gets the types known to the data contract serializer for workflow items.
        /// </summary>
        protected static IEnumerable<Type> GetDataContractSerializerTypes()
        {
            return new[] {
                typeof (WorkflowItemBase),
                typeof (ContentTypeItem),
                typeof (HarePoint.WorkflowManagement.Columns.ColumnItem),
                typeof (HarePoint.WorkflowManagement.Columns.ColumnItemCollection),
                typeof (ContentTypeFieldLink),
                typeof (ContentTypeFieldLinkCollection),
                typeof (WorkflowXomlFile),
                typeof (WorkflowFile),
                typeof (WorkflowConfigFile),
                typeof (SharePointUser),
                typeof (SharePointPrincipal),
                typeof (SharePointGroup),
                typeof (WorkflowContributor),
                typeof (WorkflowXomlFile),
                typeof (WorkflowXsnFile),
                typeof (WorkflowAspxFile),
                typeof (WorkflowRulesFile),
                typeof (LookupField),
                typeof (LookupFieldCollection),
                typeof (LookupListsCollection),
                typeof (MigrationItem),
                typeof (NameIdPair)
            };
        }
    }
}
