// Stand-in for SharePoint's workflow object model (Microsoft.SharePoint.Workflow) over the farm: the templates of
// the features active on a site (Workflow elements), associations on lists and webs, and instances with their
// state, history and tasks. SharePoint's own templates run as one approval step: starting one adds its task and
// a history event; the task marked Completed completes the workflow; a workflow whose lists are gone faults.
// Not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Workflow
{
    [Flags]
    public enum SPWorkflowState
    {
        None = 0,
        Locked = 1,
        Running = 2,
        Completed = 4,
        Cancelled = 8,
        Expiring = 16,
        Expired = 32,
        Faulting = 64,
        Terminated = 128,
        Suspended = 256,
        Orphaned = 512,
        HasNewEvents = 1024,
        NotStarted = 2048,
        All = 4095
    }

    public enum SPWorkflowHistoryEventType
    {
        None = 0,
        WorkflowStarted = 1,
        WorkflowCompleted = 2,
        WorkflowCancelled = 3,
        WorkflowDeleted = 4,
        TaskCreated = 5,
        TaskCompleted = 6,
        TaskModified = 7,
        TaskRolledBack = 8,
        TaskDeleted = 9,
        WorkflowError = 10,
        WorkflowComment = 11
    }

    public enum SPWorkflowActivityStatus
    {
        Initialized = 0,
        Executing = 1,
        Canceling = 2,
        Closed = 3,
        Compensating = 4,
        Faulting = 5
    }

    /// <summary>A step the workflow ran.</summary>
    public class SPWorkflowActivityDetails
    {
        internal SPWorkflowActivityDetails(string name, SPWorkflowActivityStatus status)
        {
            QualifiedName = name;
            Name = name;
            Status = status;
        }

        public string QualifiedName { get; private set; }

        public string Name { get; private set; }

        public SPWorkflowActivityStatus Status { get; private set; }

        /// <summary>The shape of the step in the workflow's Visio diagram: none here.</summary>
        public string ShapeId
        {
            get { return null; }
        }

        public string ExtendedActivityDetails
        {
            get { return null; }
        }
    }

    /// <summary>A workflow template: a Workflow element of a feature active on the site.</summary>
    public class SPWorkflowTemplate
    {
        internal SPWorkflowTemplate(XElement element)
        {
            Element = element;
        }

        internal XElement Element { get; private set; }

        public Guid Id
        {
            get { return new Guid((string)Element.Attribute("Id")); }
        }

        public Guid BaseId
        {
            get { return Id; }
        }

        public string Name
        {
            get { return (string)Element.Attribute("Name"); }
        }

        public string Description
        {
            get { return (string)Element.Attribute("Description") ?? string.Empty; }
        }

        public bool AutoStartCreate { get; set; }

        public bool AutoStartChange { get; set; }

        public bool AllowManual
        {
            get { return true; }
        }

        public bool IsDeclarative
        {
            get { return false; }
        }

        /// <summary>Published for the whole site collection: a feature's templates always are.</summary>
        internal bool IsRootPublic
        {
            get { return true; }
        }

        public string Xml
        {
            get { return Element.ToString(); }
        }

        /// <summary>A property of the template (an attribute of its Workflow element), or null.</summary>
        public object this[string property]
        {
            get { return (string)Element.Attribute(property); }
            set { Element.SetAttributeValue(property, value); }
        }
    }

    /// <summary>The web's templates: those of its features, and the SharePoint Designer workflows published on it.</summary>
    public class SPWorkflowTemplateCollection : IEnumerable<SPWorkflowTemplate>
    {
        private readonly List<SPWorkflowTemplate> templates;
        private readonly SPWeb web;

        internal SPWorkflowTemplateCollection(SPWeb web)
        {
            this.web = web;
            templates = web.Site.Features.Concat(web.Features)
                .Where(f => f.Definition != null)
                .SelectMany(f => f.Definition.Elements("Workflow"))
                .Select(e => new SPWorkflowTemplate(e))
                .Concat((web.Data.WorkflowConfigs ?? new List<string>()).ToList().Select(u => Declarative(web.GetFile(u))).Where(t => t != null))
                .ToList();
        }

        public int Count
        {
            get { return templates.Count; }
        }

        public SPWorkflowTemplate this[int index]
        {
            get { return templates[index]; }
        }

        public SPWorkflowTemplate this[Guid id]
        {
            get { return templates.FirstOrDefault(t => t.Id == id); }
        }

        public SPWorkflowTemplate GetTemplateByName(string templateName, System.Globalization.CultureInfo fallbackCulture)
        {
            return templates.FirstOrDefault(t => t.Name == templateName);
        }

        public SPWorkflowTemplate GetTemplateByBaseID(Guid baseId)
        {
            return this[baseId];
        }

        /// <summary>
        /// Makes the SharePoint Designer workflow of the configuration file (web-relative URL) a template of the web,
        /// as SharePoint's AssociateWorkflowMarkup does; it stays one while the file is there.
        /// </summary>
        internal SPWorkflowTemplate Publish(string configUrl)
        {
            lock (FarmData.Current.SyncRoot)
            {
                List<string> configs = web.Data.WorkflowConfigs ?? (web.Data.WorkflowConfigs = new List<string>());
                if (!configs.Contains(configUrl, StringComparer.OrdinalIgnoreCase))
                {
                    configs.Add(configUrl);
                }
            }

            return Declarative(web.GetFile(configUrl));
        }

        /// <summary>The template of a workflow configuration file (its Template's attributes); null where the file is gone.</summary>
        private static SPWorkflowTemplate Declarative(SPFile config)
        {
            if (!config.Exists)
            {
                return null;
            }

            System.Xml.XmlDocument document = new System.Xml.XmlDocument();
            using (MemoryStream content = new MemoryStream(config.OpenBinary()))
            {
                document.Load(content);
            }

            return SPWorkflowNoCodeSupport.CreateWorkflowTemplate(config.Web, SPWorkflowNoCodeSupport.WorkflowNameFromConfig(config.Web, document), document, null, DateTime.UtcNow);
        }

        public IEnumerator<SPWorkflowTemplate> GetEnumerator()
        {
            return templates.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>A template added to a list or a web, with its task and history lists.</summary>
    public class SPWorkflowAssociation
    {
        internal SPWorkflowAssociation(WorkflowAssociationData data, SPWeb web, SPList list)
        {
            Data = data;
            ParentWeb = web;
            ParentList = list;
        }

        internal WorkflowAssociationData Data { get; private set; }

        public static SPWorkflowAssociation CreateListAssociation(SPWorkflowTemplate template, string name, SPList taskList, SPList historyList)
        {
            return new SPWorkflowAssociation(New(template, name, taskList, historyList), historyList.ParentWeb, null);
        }

        public static SPWorkflowAssociation CreateListContentTypeAssociation(SPWorkflowTemplate template, string name, SPList taskList, SPList historyList)
        {
            return new SPWorkflowAssociation(New(template, name, taskList, historyList), historyList.ParentWeb, null);
        }

        public static SPWorkflowAssociation CreateWebAssociation(SPWorkflowTemplate template, string name, SPList taskList, SPList historyList)
        {
            return new SPWorkflowAssociation(New(template, name, taskList, historyList), historyList.ParentWeb, null);
        }

        public Guid Id
        {
            get { return Data.Id; }
        }

        public Guid BaseId
        {
            get { return Data.BaseId; }
        }

        public SPWorkflowTemplate BaseTemplate
        {
            get { return ParentWeb.WorkflowTemplates[Data.BaseId]; }
        }

        public string Name
        {
            get { return Data.Name; }
            set { Data.Name = value; }
        }

        public string InternalName
        {
            get { return Data.Name; }
        }

        public string Description
        {
            get { return Data.Description ?? string.Empty; }
            set { Data.Description = value; }
        }

        public bool Enabled
        {
            get { return Data.Enabled; }
            set { Data.Enabled = value; }
        }

        public bool AllowManual
        {
            get { return Data.AllowManual; }
            set { Data.AllowManual = value; }
        }

        public bool AutoStartCreate
        {
            get { return Data.AutoStartCreate; }
            set { Data.AutoStartCreate = value; }
        }

        public bool AutoStartChange
        {
            get { return Data.AutoStartChange; }
            set { Data.AutoStartChange = value; }
        }

        public int AutoCleanupDays
        {
            get { return Data.AutoCleanupDays; }
            set { Data.AutoCleanupDays = value; }
        }

        public DateTime Created
        {
            get { return Data.Created; }
        }

        public DateTime Modified
        {
            get { return Data.Modified; }
        }

        /// <summary>The id of the user who added the association.</summary>
        public int Author
        {
            get { return Data.Author; }
        }

        public Guid TaskListId
        {
            get { return Data.TaskListId; }
        }

        public Guid HistoryListId
        {
            get { return Data.HistoryListId; }
        }

        public void SetTaskList(SPList list)
        {
            Data.TaskListId = list.ID;
        }

        public void SetHistoryList(SPList list)
        {
            Data.HistoryListId = list.ID;
        }

        public bool IsDeclarative
        {
            get { return false; }
        }

        public SPWeb ParentWeb { get; private set; }

        public SPSite ParentSite
        {
            get { return ParentWeb.Site; }
        }

        public SPList ParentList { get; internal set; }

        /// <summary>The content type the association is on (its "Workflow settings"); null for a list's or a web's.</summary>
        public SPContentType ParentContentType { get; internal set; }

        public Guid SiteId
        {
            get { return ParentWeb.Site.ID; }
        }

        public Guid WebId
        {
            get { return ParentWeb.ID; }
        }

        public Guid ListId
        {
            get { return ParentList == null ? Guid.Empty : ParentList.ID; }
        }

        /// <summary>The association's instances that are running.</summary>
        public int RunningInstances
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    return ParentWeb.Data.Workflows.Count(w => w.AssociationId == Data.Id && (w.State & (int)SPWorkflowState.Running) != 0);
                }
            }
        }

        private static WorkflowAssociationData New(SPWorkflowTemplate template, string name, SPList taskList, SPList historyList)
        {
            SPUser user = historyList.ParentWeb.CurrentUser;
            return new WorkflowAssociationData { BaseId = template.Id, Name = name, TaskListId = taskList.ID, HistoryListId = historyList.ID, Author = user == null ? 0 : user.ID };
        }
    }

    /// <summary>The workflow associations of a list or of a web.</summary>
    public class SPWorkflowAssociationCollection : IEnumerable<SPWorkflowAssociation>
    {
        private readonly List<WorkflowAssociationData> associations;
        private readonly SPWeb web;
        private readonly SPList list;
        private readonly SPContentType contentType;

        internal SPWorkflowAssociationCollection(List<WorkflowAssociationData> associations, SPWeb web, SPList list, SPContentType contentType = null)
        {
            this.associations = associations;
            this.web = web;
            this.list = list;
            this.contentType = contentType;
        }

        public int Count
        {
            get { return associations.Count; }
        }

        public SPWorkflowAssociation this[int index]
        {
            get { return Wrap(associations[index]); }
        }

        public SPWorkflowAssociation this[Guid associationId]
        {
            get { return Wrap(associations.FirstOrDefault(a => a.Id == associationId)); }
        }

        public SPWorkflowAssociation GetAssociationByName(string associationName, System.Globalization.CultureInfo fallbackCulture)
        {
            return Wrap(associations.FirstOrDefault(a => a.Name == associationName));
        }

        public SPWorkflowAssociation GetAssociationByBaseID(Guid baseId)
        {
            return Wrap(associations.FirstOrDefault(a => a.BaseId == baseId));
        }

        public SPWorkflowAssociation Add(SPWorkflowAssociation association)
        {
            lock (FarmData.Current.SyncRoot)
            {
                associations.Add(association.Data);
            }

            association.ParentList = list;
            association.ParentContentType = contentType;
            return association;
        }

        /// <summary>Saves the association's changed settings.</summary>
        public void Update(SPWorkflowAssociation association)
        {
            lock (FarmData.Current.SyncRoot)
            {
                association.Data.Modified = DateTime.Now;
                int index = associations.FindIndex(a => a.Id == association.Id);
                if (index >= 0)
                {
                    associations[index] = association.Data;
                }
            }
        }

        public void Remove(SPWorkflowAssociation association)
        {
            lock (FarmData.Current.SyncRoot)
            {
                associations.RemoveAll(a => a.Id == association.Id);
            }
        }

        public IEnumerator<SPWorkflowAssociation> GetEnumerator()
        {
            return associations.ToList().Select(Wrap).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private SPWorkflowAssociation Wrap(WorkflowAssociationData data)
        {
            return data == null ? null : new SPWorkflowAssociation(data, web, list) { ParentContentType = contentType };
        }
    }

    /// <summary>A workflow instance.</summary>
    public class SPWorkflow
    {
        private readonly SPWeb web;
        private readonly Guid instanceId;
        private readonly WorkflowData data;

        internal SPWorkflow(SPWeb web, WorkflowData data)
        {
            this.web = web;
            this.data = data;
        }

        /// <summary>The instance of the web; an unknown id fails when the instance is first used.</summary>
        public SPWorkflow(SPWeb web, Guid workflowInstanceId)
        {
            this.web = web;
            instanceId = workflowInstanceId;
            lock (FarmData.Current.SyncRoot)
            {
                data = web.Data.Workflows.FirstOrDefault(w => w.InstanceId == workflowInstanceId);
            }
        }

        internal WorkflowData Data
        {
            get
            {
                if (data == null)
                {
                    throw new ArgumentException(string.Format("The workflow {0} does not exist.", instanceId));
                }

                return data;
            }
        }

        public Guid InstanceId
        {
            get { return Data.InstanceId; }
        }

        public Guid AssociationId
        {
            get { return Data.AssociationId; }
        }

        public SPWorkflowState InternalState
        {
            get { return (SPWorkflowState)Data.State; }
        }

        public bool IsCompleted
        {
            get { return (InternalState & (SPWorkflowState.Completed | SPWorkflowState.Cancelled | SPWorkflowState.Faulting | SPWorkflowState.Terminated)) != 0; }
        }

        public DateTime Created
        {
            get { return Data.Created; }
        }

        public DateTime Modified
        {
            get { return Data.Modified; }
        }

        public int Author
        {
            get { return Data.Author; }
        }

        public SPUser AuthorUser
        {
            get { return web.SiteUsers.FirstOrDefault(u => u.ID == Data.Author); }
        }

        public SPWeb ParentWeb
        {
            get { return web; }
        }

        public Guid WebId
        {
            get { return web.ID; }
        }

        public Guid SiteId
        {
            get { return web.Site.ID; }
        }

        public Guid ListId
        {
            get { return Data.ListId; }
        }

        public int ItemId
        {
            get { return Data.ItemId; }
        }

        public SPList ParentList
        {
            get { return Data.ListId == Guid.Empty ? null : web.Lists[Data.ListId]; }
        }

        public SPListItem ParentItem
        {
            get { return ParentList == null ? null : ParentList.GetItemById(Data.ItemId); }
        }

        public SPWorkflowAssociation ParentAssociation
        {
            get
            {
                return ParentList == null ? web.WorkflowAssociations[Data.AssociationId] : ParentList.WorkflowAssociations[Data.AssociationId]
                    ?? ParentList.ContentTypes.Cast<SPContentType>().Select(c => c.WorkflowAssociations[Data.AssociationId]).FirstOrDefault(a => a != null);
            }
        }

        public Guid TaskListId
        {
            get { return ParentAssociation.TaskListId; }
        }

        public Guid HistoryListId
        {
            get { return ParentAssociation.HistoryListId; }
        }

        /// <summary>The steps run: the approval step, closed once the workflow ended.</summary>
        public SPWorkflowActivityDetails[] GetActivityDetails()
        {
            return new[] { new SPWorkflowActivityDetails("Approval", IsCompleted ? SPWorkflowActivityStatus.Closed : SPWorkflowActivityStatus.Executing) };
        }

        /// <summary>The status column's value (SharePoint's internal status number); only the first status column is kept.</summary>
        internal int GetIStatus(int index)
        {
            return InternalState.HasFlag(SPWorkflowState.Completed) ? 5 : InternalState.HasFlag(SPWorkflowState.Cancelled) ? 15 : InternalState.HasFlag(SPWorkflowState.Faulting) ? 3 : 2;
        }

        internal string GetIStatusAsText(int status)
        {
            return status == 5 ? "Completed" : status == 15 ? "Canceled" : status == 3 ? "Error Occurred" : "In Progress";
        }
    }

    /// <summary>The workflow instances of a list (of one association), of an item, or the site workflows of a web.</summary>
    public class SPWorkflowCollection : IEnumerable<SPWorkflow>
    {
        private readonly List<SPWorkflow> workflows;

        public SPWorkflowCollection(SPList list)
            : this(list.ParentWeb, w => w.ListId == list.ID)
        {
        }

        public SPWorkflowCollection(SPList list, Guid associationId)
            : this(list.ParentWeb, w => w.ListId == list.ID && w.AssociationId == associationId)
        {
        }

        public SPWorkflowCollection(SPWeb web)
            : this(web, w => w.ListId == Guid.Empty)
        {
        }

        internal SPWorkflowCollection(SPWeb web, Func<WorkflowData, bool> filter)
        {
            lock (FarmData.Current.SyncRoot)
            {
                workflows = web.Data.Workflows.Where(filter).Select(w => new SPWorkflow(web, w)).ToList();
            }
        }

        public int Count
        {
            get { return workflows.Count; }
        }

        public SPWorkflow this[int index]
        {
            get { return workflows[index]; }
        }

        public SPWorkflow this[Guid instanceId]
        {
            get { return workflows.FirstOrDefault(w => w.InstanceId == instanceId); }
        }

        public IEnumerator<SPWorkflow> GetEnumerator()
        {
            return workflows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>Starts and cancels workflows; the approval step of SharePoint's own templates.</summary>
    public class SPWorkflowManager
    {
        internal SPWorkflowManager()
        {
        }

        /// <summary>Publishes the no-code template of the configuration (SPWorkflowNoCodeSupport.ConfigNameEncoding's name) on its web.</summary>
        internal static void AddNoCodeTemplate(string config, SPWorkflowTemplate template)
        {
            string[] name = config.Split('|');
            using (SPSite site = new SPSite(name[0]))
            {
                site.OpenWeb().WorkflowTemplates.Publish(name[1]);
            }
        }

        /// <summary>
        /// Starts the association on the item (or, for a web's association, a site workflow): running, with its
        /// approval task for the initiator and the history event; faulting where its task or history list is gone.
        /// </summary>
        public SPWorkflow StartWorkflow(object context, SPWorkflowAssociation association, string eventData)
        {
            SPListItem item = context as SPListItem;
            SPWeb web = association.ParentWeb;
            SPUser user = web.CurrentUser;
            WorkflowData data = new WorkflowData { AssociationId = association.Id, ListId = item == null ? Guid.Empty : item.ParentList.ID, ItemId = item == null ? 0 : item.ID, Author = user == null ? 0 : user.ID, State = (int)SPWorkflowState.Running };
            lock (FarmData.Current.SyncRoot)
            {
                web.Data.Workflows.Add(data);
            }

            SPWorkflow workflow = new SPWorkflow(web, data);
            SPList tasks = web.Lists.FirstOrDefault(l => l.ID == association.TaskListId);
            SPList history = web.Lists.FirstOrDefault(l => l.ID == association.HistoryListId);
            if (tasks == null || history == null)
            {
                data.State = (int)SPWorkflowState.Faulting;
                return workflow;
            }

            AddHistory(workflow, SPWorkflowHistoryEventType.WorkflowStarted, "Workflow started");
            SPListItem task = tasks.AddItem();
            task["Title"] = string.Format("Please approve {0}", item == null ? association.Name : item.Title);
            task["AssignedTo"] = user;
            task["Status"] = "Not Started";
            task["WorkflowInstanceID"] = data.InstanceId.ToString("B");
            task.Update();
            AddHistory(workflow, SPWorkflowHistoryEventType.TaskCreated, "Task created");
            return workflow;
        }

        /// <summary>Cancels the running workflow: its tasks are deleted and the history records it.</summary>
        public static void CancelWorkflow(SPWorkflow workflow)
        {
            if (!workflow.InternalState.HasFlag(SPWorkflowState.Running))
            {
                return;
            }

            SPList tasks = workflow.ParentWeb.Lists.FirstOrDefault(l => l.ID == workflow.TaskListId);
            foreach (SPListItem task in tasks == null ? new List<SPListItem>() : Tasks(tasks, workflow))
            {
                task.Delete();
            }

            End(workflow, SPWorkflowState.Cancelled, SPWorkflowHistoryEventType.WorkflowCancelled, "Workflow cancelled");
        }

        /// <summary>A task of a running workflow saved as Completed completes its workflow.</summary>
        internal static void TaskChanged(SPListItem task)
        {
            string instance = Convert.ToString(task["WorkflowInstanceID"]);
            if (string.IsNullOrEmpty(instance) || Convert.ToString(task["Status"]) != "Completed")
            {
                return;
            }

            WorkflowData data;
            lock (FarmData.Current.SyncRoot)
            {
                data = task.Web.Data.Workflows.FirstOrDefault(w => w.InstanceId == new Guid(instance));
            }

            SPWorkflow workflow = data == null ? null : new SPWorkflow(task.Web, data);
            if (workflow != null && workflow.InternalState.HasFlag(SPWorkflowState.Running))
            {
                AddHistory(workflow, SPWorkflowHistoryEventType.TaskCompleted, "Task completed");
                End(workflow, SPWorkflowState.Completed, SPWorkflowHistoryEventType.WorkflowCompleted, "Workflow completed");
            }
        }

        private static IEnumerable<SPListItem> Tasks(SPList tasks, SPWorkflow workflow)
        {
            return tasks.Items.Where(t => Convert.ToString(t["WorkflowInstanceID"]) == workflow.InstanceId.ToString("B")).ToList();
        }

        private static void End(SPWorkflow workflow, SPWorkflowState state, SPWorkflowHistoryEventType type, string description)
        {
            lock (FarmData.Current.SyncRoot)
            {
                workflow.Data.State = (int)state;
                workflow.Data.Modified = DateTime.Now;
            }

            AddHistory(workflow, type, description);
        }

        private static void AddHistory(SPWorkflow workflow, SPWorkflowHistoryEventType type, string description)
        {
            SPList history = workflow.ParentWeb.Lists.FirstOrDefault(l => l.ID == workflow.HistoryListId);
            if (history == null)
            {
                return;
            }

            SPUser user = workflow.ParentWeb.CurrentUser;
            SPListItem item = history.AddItem();
            item["Title"] = description;
            item["Event"] = (int)type;
            item["Description"] = description;
            item["WorkflowInstance"] = workflow.InstanceId.ToString("B");
            item["WorkflowAssociation"] = workflow.AssociationId.ToString("B");
            item["List"] = workflow.ListId.ToString("B");
            item["Item"] = workflow.ItemId;
            item["User"] = user;
            item["Occurred"] = DateTime.Now;
            item.Update();
        }
    }
}
