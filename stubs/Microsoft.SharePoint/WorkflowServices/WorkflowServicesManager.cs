// Stand-in for SharePoint 2013's workflow services (Microsoft.SharePoint.WorkflowServices): the workflow
// definitions and subscriptions a web keeps in the Workflow Manager, here in the web's data; a definition's XAML
// is also saved as a file of the web (wfsvc/<id>/workflow.xaml). The farm's Workflow Manager registration is the
// farm property "WorkflowServicesConfigured" (absent: registered). Not the real product.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Microsoft.SharePoint.WorkflowServices
{
    /// <summary>The entry to a web's workflow services.</summary>
    public class WorkflowServicesManager
    {
        /// <summary>The farm property that says whether a Workflow Manager is registered (false: none).</summary>
        public const string ConfiguredProperty = "WorkflowServicesConfigured";

        public WorkflowServicesManager(SPWeb web)
        {
            if (web == null)
            {
                throw new ArgumentNullException("web");
            }

            Web = web;
        }

        public SPWeb Web { get; private set; }

        /// <summary>Whether the farm has a Workflow Manager registered (SharePoint's Register-SPWorkflowService).</summary>
        public bool IsConnected
        {
            get
            {
                object value;
                lock (FarmData.Current.SyncRoot)
                {
                    value = FarmData.Current.Properties[ConfiguredProperty];
                }

                return !(value is bool && !(bool)value) && !string.Equals(value as string, "false", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>The definitions service; null when no Workflow Manager is registered.</summary>
        public WorkflowDeploymentService GetWorkflowDeploymentService()
        {
            return IsConnected ? new WorkflowDeploymentService(this) : null;
        }

        /// <summary>The subscriptions service; null when no Workflow Manager is registered.</summary>
        public WorkflowSubscriptionService GetWorkflowSubscriptionService()
        {
            return IsConnected ? new WorkflowSubscriptionService(this) : null;
        }

        internal List<WorkflowDefinitionData> Definitions
        {
            get { return Web.Data.WorkflowDefinitions ?? (Web.Data.WorkflowDefinitions = new List<WorkflowDefinitionData>()); }
        }

        internal List<WorkflowSubscriptionData> Subscriptions
        {
            get { return Web.Data.WorkflowSubscriptions ?? (Web.Data.WorkflowSubscriptions = new List<WorkflowSubscriptionData>()); }
        }
    }

    /// <summary>Saves, publishes, lists and deletes the web's workflow definitions.</summary>
    public class WorkflowDeploymentService
    {
        private readonly WorkflowServicesManager manager;

        internal WorkflowDeploymentService(WorkflowServicesManager manager)
        {
            this.manager = manager;
        }

        /// <summary>The web's definitions (only the published ones, or all).</summary>
        public WorkflowDefinitionCollection EnumerateDefinitions(bool publishedOnly)
        {
            lock (FarmData.Current.SyncRoot)
            {
                return new WorkflowDefinitionCollection(manager.Definitions.Where(d => d.Published || !publishedOnly).Select(d => new WorkflowDefinition(d.Copy())).ToList());
            }
        }

        /// <summary>The definition with the id, or null.</summary>
        public WorkflowDefinition GetDefinition(Guid definitionId)
        {
            lock (FarmData.Current.SyncRoot)
            {
                WorkflowDefinitionData data = manager.Definitions.FirstOrDefault(d => d.Id == definitionId);
                return data == null ? null : new WorkflowDefinition(data.Copy());
            }
        }

        /// <summary>
        /// Saves the definition (a new one when its id is new; an empty id gets one), as a draft: its XAML goes to the
        /// file wfsvc/&lt;id&gt;/workflow.xaml of the web, and the store adds its own properties (Definition.*, ServerUrl).
        /// </summary>
        public Guid SaveDefinition(WorkflowDefinition definition)
        {
            if (definition == null)
            {
                throw new ArgumentNullException("definition");
            }

            if (definition.Id == Guid.Empty)
            {
                definition.Id = Guid.NewGuid();
            }

            SPWeb web = manager.Web;
            SPUser user = web.CurrentUser ?? web.EnsureUser("SHAREPOINT\\system");
            string folder = "wfsvc/" + definition.Id.ToString("N");
            string serverUrl = web.ServerRelativeUrl.TrimEnd('/') + "/" + folder + "/workflow.xaml";
            web.RootFolder.Files.Add(folder + "/workflow.xaml", Encoding.UTF8.GetBytes(definition.Xaml ?? string.Empty), true);
            lock (FarmData.Current.SyncRoot)
            {
                WorkflowDefinitionData data = manager.Definitions.FirstOrDefault(d => d.Id == definition.Id);
                if (data == null)
                {
                    data = new WorkflowDefinitionData { Id = definition.Id };
                    data.Properties["Definition.AuthorId"] = Contributor(user);
                    data.Properties["Definition.AuthorLogin"] = user.LoginName;
                    data.Properties["Definition.CreatedDate"] = data.Created.ToString(CultureInfo.InvariantCulture);
                    data.Properties["Definition.CreatedDateUTC"] = data.Created.ToUniversalTime().ToString(CultureInfo.InvariantCulture);
                    manager.Definitions.Add(data);
                }

                string[] own = { "Definition.AuthorId", "Definition.AuthorLogin", "Definition.CreatedDate", "Definition.CreatedDateUTC" };
                Dictionary<string, string> properties = new Dictionary<string, string>(definition.Properties, StringComparer.OrdinalIgnoreCase);
                foreach (string key in own)
                {
                    properties[key] = data.Properties[key];
                }

                data.DisplayName = definition.DisplayName;
                data.Description = definition.Description;
                data.Xaml = definition.Xaml;
                data.RestrictToType = definition.RestrictToType;
                data.RestrictToScope = definition.RestrictToScope;
                data.Modified = DateTime.Now;
                data.Properties = properties;
                properties["Definition.Id"] = data.Id.ToString();
                properties["Definition.DisplayName"] = data.DisplayName ?? string.Empty;
                properties["Definition.Description"] = data.Description ?? string.Empty;
                properties["Definition.ModifiedDate"] = data.Modified.ToString(CultureInfo.InvariantCulture);
                properties["Definition.ModifiedDateUTC"] = data.Modified.ToUniversalTime().ToString(CultureInfo.InvariantCulture);
                properties["Definition.EditorId"] = Contributor(user);
                properties["Definition.EditorLogin"] = user.LoginName;
                properties["Definition.Path"] = folder;
                properties["ServerUrl"] = serverUrl;
                if (data.RestrictToType != null)
                {
                    properties["RestrictToType"] = data.RestrictToType;
                }

                if (data.RestrictToScope != null)
                {
                    properties["RestrictToScope"] = data.RestrictToScope;
                }
            }

            return definition.Id;
        }

        /// <summary>Publishes the saved definition.</summary>
        public void PublishDefinition(Guid definitionId)
        {
            lock (FarmData.Current.SyncRoot)
            {
                Find(definitionId).Published = true;
            }
        }

        /// <summary>Deletes the definition, its subscriptions and its XAML file.</summary>
        public void DeleteDefinition(Guid definitionId)
        {
            lock (FarmData.Current.SyncRoot)
            {
                manager.Definitions.Remove(Find(definitionId));
                manager.Subscriptions.RemoveAll(s => s.DefinitionId == definitionId);
            }

            SPFile file = manager.Web.GetFile("wfsvc/" + definitionId.ToString("N") + "/workflow.xaml");
            if (file.Exists)
            {
                file.Delete();
            }
        }

        private WorkflowDefinitionData Find(Guid definitionId)
        {
            WorkflowDefinitionData data = manager.Definitions.FirstOrDefault(d => d.Id == definitionId);
            if (data == null)
            {
                throw new ArgumentException(string.Format("The workflow definition with ID '{0}' does not exist.", definitionId));
            }

            return data;
        }

        // The user as the store writes it: id;#PrincipalAccountType.User,#login,#display name,#email.
        private static string Contributor(SPUser user)
        {
            return string.Format("{0};#PrincipalAccountType.User,#{1},#{2},#{3}", user.ID, user.LoginName, user.Name, user.Email);
        }
    }

    /// <summary>Publishes, lists and deletes the web's workflow subscriptions.</summary>
    public class WorkflowSubscriptionService
    {
        private readonly WorkflowServicesManager manager;

        internal WorkflowSubscriptionService(WorkflowServicesManager manager)
        {
            this.manager = manager;
        }

        public WorkflowSubscriptionCollection EnumerateSubscriptions()
        {
            return Select(s => true);
        }

        public WorkflowSubscriptionCollection EnumerateSubscriptionsByDefinition(Guid definitionId)
        {
            return Select(s => s.DefinitionId == definitionId);
        }

        public WorkflowSubscriptionCollection EnumerateSubscriptionsByEventSource(Guid eventSourceId)
        {
            return Select(s => s.EventSourceId == eventSourceId);
        }

        public WorkflowSubscriptionCollection EnumerateSubscriptionsByList(Guid listId)
        {
            return Select(s => s.EventSourceId == listId);
        }

        /// <summary>The subscription with the id, or null.</summary>
        public WorkflowSubscription GetSubscription(Guid subscriptionId)
        {
            return Select(s => s.Id == subscriptionId).FirstOrDefault();
        }

        /// <summary>Saves the subscription (an empty id gets one) and returns its id.</summary>
        public Guid PublishSubscription(WorkflowSubscription subscription)
        {
            if (subscription == null)
            {
                throw new ArgumentNullException("subscription");
            }

            if (subscription.Id == Guid.Empty)
            {
                subscription.Id = Guid.NewGuid();
            }

            lock (FarmData.Current.SyncRoot)
            {
                if (!manager.Definitions.Any(d => d.Id == subscription.DefinitionId))
                {
                    throw new ArgumentException(string.Format("The workflow definition with ID '{0}' does not exist.", subscription.DefinitionId));
                }

                WorkflowSubscriptionData data = subscription.Data.Copy();
                data.Modified = DateTime.Now;
                int index = manager.Subscriptions.FindIndex(s => s.Id == data.Id);
                if (index >= 0)
                {
                    data.Created = manager.Subscriptions[index].Created;
                    manager.Subscriptions[index] = data;
                }
                else
                {
                    manager.Subscriptions.Add(data);
                }
            }

            return subscription.Id;
        }

        /// <summary>Publishes the subscription on the list's events.</summary>
        public Guid PublishSubscriptionForList(WorkflowSubscription subscription, Guid listId)
        {
            subscription.EventSourceId = listId;
            return PublishSubscription(subscription);
        }

        public void DeleteSubscription(Guid subscriptionId)
        {
            lock (FarmData.Current.SyncRoot)
            {
                manager.Subscriptions.RemoveAll(s => s.Id == subscriptionId);
            }
        }

        private WorkflowSubscriptionCollection Select(Func<WorkflowSubscriptionData, bool> predicate)
        {
            lock (FarmData.Current.SyncRoot)
            {
                return new WorkflowSubscriptionCollection(manager.Subscriptions.Where(predicate).Select(s => new WorkflowSubscription(s.Copy())).ToList());
            }
        }
    }

    /// <summary>A workflow definition: a copy of the stored one, or a new one; SaveDefinition stores it.</summary>
    public class WorkflowDefinition
    {
        internal readonly WorkflowDefinitionData Data;

        public WorkflowDefinition()
            : this(new WorkflowDefinitionData { Id = Guid.Empty })
        {
        }

        internal WorkflowDefinition(WorkflowDefinitionData data)
        {
            Data = data;
        }

        public Guid Id
        {
            get { return Data.Id; }
            set { Data.Id = value; }
        }

        public string DisplayName
        {
            get { return Data.DisplayName; }
            set { Data.DisplayName = value; }
        }

        public string Description
        {
            get { return Data.Description; }
            set { Data.Description = value; }
        }

        public string Xaml
        {
            get { return Data.Xaml; }
            set { Data.Xaml = value; }
        }

        public string RestrictToType
        {
            get { return Data.RestrictToType; }
            set { Data.RestrictToType = value; }
        }

        public string RestrictToScope
        {
            get { return Data.RestrictToScope; }
            set { Data.RestrictToScope = value; }
        }

        public bool Published
        {
            get { return Data.Published; }
        }

        public DateTime Created
        {
            get { return Data.Created; }
        }

        public DateTime Modified
        {
            get { return Data.Modified; }
        }

        public IDictionary<string, string> Properties
        {
            get { return Data.Properties; }
        }

        public void SetProperty(string propertyName, string value)
        {
            Data.Properties[propertyName] = value;
        }
    }

    /// <summary>A workflow subscription: a copy of the stored one, or a new one; PublishSubscription stores it.</summary>
    public class WorkflowSubscription
    {
        internal readonly WorkflowSubscriptionData Data;

        public WorkflowSubscription()
            : this(new WorkflowSubscriptionData())
        {
        }

        internal WorkflowSubscription(WorkflowSubscriptionData data)
        {
            Data = data;
        }

        public Guid Id
        {
            get { return Data.Id; }
            set { Data.Id = value; }
        }

        public string Name
        {
            get { return Data.Name; }
            set { Data.Name = value; }
        }

        public Guid DefinitionId
        {
            get { return Data.DefinitionId; }
            set { Data.DefinitionId = value; }
        }

        public Guid EventSourceId
        {
            get { return Data.EventSourceId; }
            set { Data.EventSourceId = value; }
        }

        public IList<string> EventTypes
        {
            get { return Data.EventTypes; }
            set { Data.EventTypes = value == null ? new List<string>() : new List<string>(value); }
        }

        public bool Enabled
        {
            get { return Data.Enabled; }
            set { Data.Enabled = value; }
        }

        public string StatusFieldName
        {
            get { return Data.StatusFieldName; }
            set { Data.StatusFieldName = value; }
        }

        public IDictionary<string, string> PropertyDefinitions
        {
            get { return Data.PropertyDefinitions; }
        }

        public void SetProperty(string name, string value)
        {
            Data.PropertyDefinitions[name] = value;
        }

        public string GetProperty(string name)
        {
            string value;
            return Data.PropertyDefinitions.TryGetValue(name, out value) ? value : null;
        }
    }

    public class WorkflowDefinitionCollection : ReadOnlyCollection<WorkflowDefinition>
    {
        internal WorkflowDefinitionCollection(IList<WorkflowDefinition> definitions)
            : base(definitions)
        {
        }
    }

    public class WorkflowSubscriptionCollection : ReadOnlyCollection<WorkflowSubscription>
    {
        internal WorkflowSubscriptionCollection(IList<WorkflowSubscription> subscriptions)
            : base(subscriptions)
        {
        }
    }
}
