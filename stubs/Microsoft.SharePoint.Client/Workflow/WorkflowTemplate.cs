// Stand-in for SharePoint's client object model (CSOM): SharePoint 2010 workflow templates and associations (Microsoft.SharePoint.Client.Workflow). Not the real product.
using System;
using System.Linq;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint.Client.Workflow
{
    /// <summary>A workflow template of the web, resolved to the server stand-in's SPWorkflowTemplate.</summary>
    public class WorkflowTemplate : ClientObject
    {
        internal WorkflowTemplate(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public Guid Id
        {
            get { return Read<SPWorkflowTemplate>().Id; }
        }

        public string Name
        {
            get { return Read<SPWorkflowTemplate>().Name; }
        }

        public string Description
        {
            get { return Read<SPWorkflowTemplate>().Description; }
        }
    }

    /// <summary>The web's workflow templates.</summary>
    public class WorkflowTemplateCollection : ClientObjectCollection<WorkflowTemplate>
    {
        internal WorkflowTemplateCollection(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        /// <summary>The web's templates (for Web.WorkflowTemplates).</summary>
        internal static WorkflowTemplateCollection Of(Web web)
        {
            return new WorkflowTemplateCollection(web.Context, () => web.Server<SPWeb>().WorkflowTemplates);
        }

        /// <summary>The template with the id; the next query tells whether there is one (ServerObjectIsNull).</summary>
        public WorkflowTemplate GetById(Guid templateId)
        {
            return Identified(new WorkflowTemplate(Context, () => Server<SPWorkflowTemplateCollection>()[templateId]));
        }

        /// <summary>The template with the name; the next query tells whether there is one (ServerObjectIsNull).</summary>
        public WorkflowTemplate GetByName(string name)
        {
            return Identified(new WorkflowTemplate(Context, () => Server<SPWorkflowTemplateCollection>().GetTemplateByName(name, System.Globalization.CultureInfo.CurrentCulture)));
        }

        // As CSOM asks for an object a method returns, the queue finds out whether it exists.
        private WorkflowTemplate Identified(WorkflowTemplate template)
        {
            AddAction(() => template.ResolveForLoad());
            return template;
        }

        protected internal override WorkflowTemplate CreateItem(object serverItem)
        {
            Guid id = ((SPWorkflowTemplate)serverItem).Id;
            return new WorkflowTemplate(Context, () => Server<SPWorkflowTemplateCollection>()[id]);
        }
    }

    /// <summary>A workflow association of a list, a web or a content type, resolved to the server stand-in's SPWorkflowAssociation.</summary>
    public class WorkflowAssociation : ClientObject
    {
        private readonly WorkflowAssociationCollection collection;

        internal WorkflowAssociation(WorkflowAssociationCollection collection, Func<object> resolver)
            : base(collection.Context, resolver)
        {
            this.collection = collection;
        }

        public Guid Id
        {
            get { return Read<SPWorkflowAssociation>().Id; }
        }

        /// <summary>The id of the association's template.</summary>
        public Guid BaseId
        {
            get { return Read<SPWorkflowAssociation>().BaseId; }
        }

        public string Name
        {
            get { return GetValue("Name", () => Read<SPWorkflowAssociation>().Name); }
            set { SetValue("Name", value, v => Server<SPWorkflowAssociation>().Name = v); }
        }

        public string Description
        {
            get { return GetValue("Description", () => Read<SPWorkflowAssociation>().Description); }
            set { SetValue("Description", value, v => Server<SPWorkflowAssociation>().Description = v); }
        }

        public bool Enabled
        {
            get { return GetValue("Enabled", () => Read<SPWorkflowAssociation>().Enabled); }
            set { SetValue("Enabled", value, v => Server<SPWorkflowAssociation>().Enabled = v); }
        }

        public Guid TaskListId
        {
            get { return Read<SPWorkflowAssociation>().TaskListId; }
        }

        public Guid HistoryListId
        {
            get { return Read<SPWorkflowAssociation>().HistoryListId; }
        }

        /// <summary>Saves the values set on the association.</summary>
        public void Update()
        {
            Action apply = TakePendingValues();
            AddAction(() =>
            {
                apply();
                collection.Server<SPWorkflowAssociationCollection>().Update(Server<SPWorkflowAssociation>());
            });
        }

        public void DeleteObject()
        {
            AddAction(() => collection.Server<SPWorkflowAssociationCollection>().Remove(Server<SPWorkflowAssociation>()));
        }
    }

    /// <summary>The workflow associations of a list, a web or a content type.</summary>
    public class WorkflowAssociationCollection : ClientObjectCollection<WorkflowAssociation>
    {
        internal WorkflowAssociationCollection(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        /// <summary>The list's associations (for List.WorkflowAssociations).</summary>
        internal static WorkflowAssociationCollection Of(List list)
        {
            return new WorkflowAssociationCollection(list.Context, () => list.Server<SPList>().WorkflowAssociations);
        }

        /// <summary>The content type's associations (for ContentType.WorkflowAssociations).</summary>
        internal static WorkflowAssociationCollection Of(ContentType contentType)
        {
            return new WorkflowAssociationCollection(contentType.Context, () => contentType.Server<SPContentType>().WorkflowAssociations);
        }

        /// <summary>The web's associations (for Web.WorkflowAssociations).</summary>
        internal static WorkflowAssociationCollection Of(Web web)
        {
            return new WorkflowAssociationCollection(web.Context, () => web.Server<SPWeb>().WorkflowAssociations);
        }

        /// <summary>
        /// Adds an association of the template, with the task and history lists given (or, for a content type, named);
        /// it is added when the queue runs.
        /// </summary>
        public WorkflowAssociation Add(WorkflowAssociationCreationInformation parameters)
        {
            WorkflowAssociation association = null;
            association = new WorkflowAssociation(this, null);
            AddAction(() =>
            {
                SPWorkflowTemplate template = parameters.Template.Server<SPWorkflowTemplate>();
                SPWeb web = parameters.HistoryList != null ? parameters.HistoryList.Server<SPList>().ParentWeb : ((ClientContext)Context).Web.Server<SPWeb>();
                SPList taskList = parameters.TaskList != null ? parameters.TaskList.Server<SPList>() : web.Lists[parameters.ContentTypeAssociationTaskListName];
                SPList historyList = parameters.HistoryList != null ? parameters.HistoryList.Server<SPList>() : web.Lists[parameters.ContentTypeAssociationHistoryListName];
                SPWorkflowAssociation added = Server<SPWorkflowAssociationCollection>().Add(SPWorkflowAssociation.CreateListAssociation(template, parameters.Name, taskList, historyList));
                Guid id = added.Id;
                association.SetResolver(() => Server<SPWorkflowAssociationCollection>()[id]);
            });
            AddLoadedItem(association);
            return association;
        }

        public WorkflowAssociation GetById(Guid associationId)
        {
            return new WorkflowAssociation(this, () => Server<SPWorkflowAssociationCollection>()[associationId]);
        }

        protected internal override WorkflowAssociation CreateItem(object serverItem)
        {
            Guid id = ((SPWorkflowAssociation)serverItem).Id;
            return new WorkflowAssociation(this, () => Server<SPWorkflowAssociationCollection>()[id]);
        }
    }

    /// <summary>What a new workflow association is made of: its name, template, and task and history lists.</summary>
    public sealed class WorkflowAssociationCreationInformation : ClientValueObject
    {
        public string Name { get; set; }

        public WorkflowTemplate Template { get; set; }

        public List TaskList { get; set; }

        public List HistoryList { get; set; }

        /// <summary>The task list of a content type's association, by title.</summary>
        public string ContentTypeAssociationTaskListName { get; set; }

        /// <summary>The history list of a content type's association, by title.</summary>
        public string ContentTypeAssociationHistoryListName { get; set; }
    }
}
