// Stand-in for SharePoint's client object model (CSOM): SharePoint 2013 workflow definitions and subscriptions. Not the real product.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Server = Microsoft.SharePoint.WorkflowServices;

namespace Microsoft.SharePoint.Client.WorkflowServices
{
    /// <summary>
    /// A workflow definition: one of the store (read from it; a load takes a copy of its properties) or a new one
    /// made on the client; the values set on it and its Properties are what SaveDefinition stores.
    /// </summary>
    public class WorkflowDefinition : ClientObject
    {
        private IDictionary<string, string> properties;

        public WorkflowDefinition(ClientRuntimeContext context)
            : base(context, null)
        {
            properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        internal WorkflowDefinition(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public Guid Id
        {
            get { return GetValue("Id", () => Read<Server.WorkflowDefinition>().Id); }
            set { SetValue("Id", value, v => { }); }
        }

        public string DisplayName
        {
            get { return GetValue("DisplayName", () => Read<Server.WorkflowDefinition>().DisplayName); }
            set { SetValue("DisplayName", value, v => { }); }
        }

        public string Description
        {
            get { return GetValue("Description", () => Read<Server.WorkflowDefinition>().Description); }
            set { SetValue("Description", value, v => { }); }
        }

        public string Xaml
        {
            get { return GetValue("Xaml", () => Read<Server.WorkflowDefinition>().Xaml); }
            set { SetValue("Xaml", value, v => { }); }
        }

        public string RestrictToType
        {
            get { return GetValue("RestrictToType", () => Read<Server.WorkflowDefinition>().RestrictToType); }
            set { SetValue("RestrictToType", value, v => { }); }
        }

        public string RestrictToScope
        {
            get { return GetValue("RestrictToScope", () => Read<Server.WorkflowDefinition>().RestrictToScope); }
            set { SetValue("RestrictToScope", value, v => { }); }
        }

        public bool Published
        {
            get { return Read<Server.WorkflowDefinition>().Published; }
        }

        /// <summary>The definition's properties: a copy of the stored ones, changed on the client until saved.</summary>
        public IDictionary<string, string> Properties
        {
            get
            {
                return properties ?? (properties = new Dictionary<string, string>(Read<Server.WorkflowDefinition>().Properties, StringComparer.OrdinalIgnoreCase));
            }
        }

        public void SetProperty(string propertyName, string value)
        {
            Properties[propertyName] = value;
        }

        internal override void LoadNow(IList<LambdaExpression> retrievals, bool allScalars)
        {
            base.LoadNow(retrievals, allScalars);
            var server = ResolveServerObject() as Server.WorkflowDefinition;
            if (server != null)
            {
                properties = new Dictionary<string, string>(server.Properties, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>The definition to store: the client's values over the stored ones.</summary>
        internal Server.WorkflowDefinition ToServer()
        {
            var stored = ResolveServerObject() as Server.WorkflowDefinition;
            var definition = new Server.WorkflowDefinition();
            definition.Id = GetValue("Id", () => stored == null ? Guid.Empty : stored.Id);
            definition.DisplayName = GetValue("DisplayName", () => stored == null ? null : stored.DisplayName);
            definition.Description = GetValue("Description", () => stored == null ? null : stored.Description);
            definition.Xaml = GetValue("Xaml", () => stored == null ? null : stored.Xaml);
            definition.RestrictToType = GetValue("RestrictToType", () => stored == null ? null : stored.RestrictToType);
            definition.RestrictToScope = GetValue("RestrictToScope", () => stored == null ? null : stored.RestrictToScope);
            foreach (KeyValuePair<string, string> property in properties ?? (stored == null ? new Dictionary<string, string>() : stored.Properties))
            {
                definition.SetProperty(property.Key, property.Value);
            }

            return definition;
        }

        /// <summary>After a save: the definition is the stored one with the id.</summary>
        internal void Saved(Guid id, Func<object> resolver)
        {
            SetValue("Id", id, v => { });
            SetResolver(resolver);
        }
    }

    /// <summary>Definitions of the deployment service.</summary>
    public class WorkflowDefinitionCollection : ClientObjectCollection<WorkflowDefinition>
    {
        private readonly WorkflowDeploymentService service;

        internal WorkflowDefinitionCollection(ClientRuntimeContext context, WorkflowDeploymentService service, Func<object> resolver)
            : base(context, resolver)
        {
            this.service = service;
        }

        protected internal override WorkflowDefinition CreateItem(object serverItem)
        {
            return new WorkflowDefinition(Context, service.Find(((Server.WorkflowDefinition)serverItem).Id));
        }
    }

    /// <summary>
    /// A workflow subscription: one of the store or a new one made on the client; the values set on it and its
    /// property definitions are what PublishSubscription stores.
    /// </summary>
    public class WorkflowSubscription : ClientObject
    {
        private IDictionary<string, string> propertyDefinitions;

        public WorkflowSubscription(ClientRuntimeContext context)
            : base(context, null)
        {
            propertyDefinitions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        internal WorkflowSubscription(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public Guid Id
        {
            get { return GetValue("Id", () => Read<Server.WorkflowSubscription>().Id); }
            set { SetValue("Id", value, v => { }); }
        }

        public string Name
        {
            get { return GetValue("Name", () => Read<Server.WorkflowSubscription>().Name); }
            set { SetValue("Name", value, v => { }); }
        }

        public Guid DefinitionId
        {
            get { return GetValue("DefinitionId", () => Read<Server.WorkflowSubscription>().DefinitionId); }
            set { SetValue("DefinitionId", value, v => { }); }
        }

        /// <summary>The list (or web) whose events start the workflow.</summary>
        public Guid EventSourceId
        {
            get { return GetValue("EventSourceId", () => Read<Server.WorkflowSubscription>().EventSourceId); }
            set { SetValue("EventSourceId", value, v => { }); }
        }

        /// <summary>The events that start the workflow: ItemAdded, ItemUpdated, WorkflowStart.</summary>
        public IList<string> EventTypes
        {
            get { return GetValue<IList<string>>("EventTypes", () => Read<Server.WorkflowSubscription>().EventTypes.ToList()); }
            set { SetValue("EventTypes", value, v => { }); }
        }

        public bool Enabled
        {
            get { return GetValue("Enabled", () => Read<Server.WorkflowSubscription>().Enabled); }
            set { SetValue("Enabled", value, v => { }); }
        }

        public string StatusFieldName
        {
            get { return GetValue("StatusFieldName", () => Read<Server.WorkflowSubscription>().StatusFieldName); }
            set { SetValue("StatusFieldName", value, v => { }); }
        }

        /// <summary>The subscription's properties (TaskListId, HistoryListId, ...): a copy, changed on the client until published.</summary>
        public IDictionary<string, string> PropertyDefinitions
        {
            get
            {
                return propertyDefinitions ?? (propertyDefinitions = new Dictionary<string, string>(Read<Server.WorkflowSubscription>().PropertyDefinitions, StringComparer.OrdinalIgnoreCase));
            }
        }

        public void SetProperty(string name, string value)
        {
            PropertyDefinitions[name] = value;
        }

        internal override void LoadNow(IList<LambdaExpression> retrievals, bool allScalars)
        {
            base.LoadNow(retrievals, allScalars);
            var server = ResolveServerObject() as Server.WorkflowSubscription;
            if (server != null)
            {
                propertyDefinitions = new Dictionary<string, string>(server.PropertyDefinitions, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>The subscription to store: the client's values over the stored ones.</summary>
        internal Server.WorkflowSubscription ToServer()
        {
            var stored = ResolveServerObject() as Server.WorkflowSubscription;
            var subscription = new Server.WorkflowSubscription();
            subscription.Id = GetValue("Id", () => stored == null ? Guid.Empty : stored.Id);
            subscription.Name = GetValue("Name", () => stored == null ? null : stored.Name);
            subscription.DefinitionId = GetValue("DefinitionId", () => stored == null ? Guid.Empty : stored.DefinitionId);
            subscription.EventSourceId = GetValue("EventSourceId", () => stored == null ? Guid.Empty : stored.EventSourceId);
            subscription.EventTypes = GetValue<IList<string>>("EventTypes", () => stored == null ? new List<string>() : stored.EventTypes);
            subscription.Enabled = GetValue("Enabled", () => stored == null || stored.Enabled);
            subscription.StatusFieldName = GetValue("StatusFieldName", () => stored == null ? null : stored.StatusFieldName);
            foreach (KeyValuePair<string, string> property in propertyDefinitions ?? (stored == null ? new Dictionary<string, string>() : stored.PropertyDefinitions))
            {
                subscription.SetProperty(property.Key, property.Value);
            }

            return subscription;
        }

        /// <summary>After a publish: the subscription is the stored one with the id.</summary>
        internal void Saved(Guid id, Func<object> resolver)
        {
            SetValue("Id", id, v => { });
            SetResolver(resolver);
        }
    }

    /// <summary>Subscriptions of the subscription service.</summary>
    public class WorkflowSubscriptionCollection : ClientObjectCollection<WorkflowSubscription>
    {
        private readonly WorkflowSubscriptionService service;

        internal WorkflowSubscriptionCollection(ClientRuntimeContext context, WorkflowSubscriptionService service, Func<object> resolver)
            : base(context, resolver)
        {
            this.service = service;
        }

        protected internal override WorkflowSubscription CreateItem(object serverItem)
        {
            return new WorkflowSubscription(Context, service.Find(((Server.WorkflowSubscription)serverItem).Id));
        }
    }
}
