// Stand-in for SharePoint's client object model (CSOM): the workflow services manager and its deployment and subscription services. Not the real product.
using System;
using Server = Microsoft.SharePoint.WorkflowServices;

namespace Microsoft.SharePoint.Client.WorkflowServices
{
    /// <summary>
    /// The entry to a web's SharePoint 2013 workflow services, resolved to the server stand-in's manager; its services
    /// resolve to null (ServerObjectIsNull when loaded) when the farm has no Workflow Manager registered.
    /// </summary>
    public class WorkflowServicesManager : ClientObject
    {
        public WorkflowServicesManager(ClientRuntimeContext context, Web web)
            : base(context, () => new Server.WorkflowServicesManager(web.Server<SPWeb>()))
        {
        }

        /// <summary>Whether the farm has a Workflow Manager registered.</summary>
        public bool IsConnected
        {
            get { return Read<Server.WorkflowServicesManager>().IsConnected; }
        }

        /// <summary>The deployment service; the next query tells whether there is one (ServerObjectIsNull), as CSOM asks for an object a method returns.</summary>
        public WorkflowDeploymentService GetWorkflowDeploymentService()
        {
            var service = new WorkflowDeploymentService(Context, () => Server<Server.WorkflowServicesManager>().GetWorkflowDeploymentService());
            AddAction(() => service.ResolveForLoad());
            return service;
        }

        /// <summary>The subscription service; the next query tells whether there is one (ServerObjectIsNull).</summary>
        public WorkflowSubscriptionService GetWorkflowSubscriptionService()
        {
            var service = new WorkflowSubscriptionService(Context, () => Server<Server.WorkflowServicesManager>().GetWorkflowSubscriptionService());
            AddAction(() => service.ResolveForLoad());
            return service;
        }
    }

    /// <summary>Saves, publishes, lists and deletes the web's workflow definitions.</summary>
    public class WorkflowDeploymentService : ClientObject
    {
        internal WorkflowDeploymentService(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        /// <summary>The web's definitions (only the published ones, or all); filled when loaded.</summary>
        public WorkflowDefinitionCollection EnumerateDefinitions(bool publishedOnly)
        {
            return new WorkflowDefinitionCollection(Context, this, () => Server<Server.WorkflowDeploymentService>().EnumerateDefinitions(publishedOnly));
        }

        /// <summary>The definition with the id (ServerObjectIsNull when loaded: none).</summary>
        public WorkflowDefinition GetDefinition(Guid definitionId)
        {
            return new WorkflowDefinition(Context, Find(definitionId));
        }

        /// <summary>Saves the definition as a draft (a new one when its id is new); the result is its id.</summary>
        public ClientResult<Guid> SaveDefinition(WorkflowDefinition definition)
        {
            var result = new ClientResult<Guid>();
            AddAction(() =>
            {
                Guid id = Server<Server.WorkflowDeploymentService>().SaveDefinition(definition.ToServer());
                definition.Saved(id, Find(id));
                result.Value = id;
            });
            return result;
        }

        public void PublishDefinition(Guid definitionId)
        {
            AddAction(() => Server<Server.WorkflowDeploymentService>().PublishDefinition(definitionId));
        }

        public void DeleteDefinition(Guid definitionId)
        {
            AddAction(() => Server<Server.WorkflowDeploymentService>().DeleteDefinition(definitionId));
        }

        /// <summary>The resolver of a definition by id.</summary>
        internal Func<object> Find(Guid definitionId)
        {
            return () => Server<Server.WorkflowDeploymentService>().GetDefinition(definitionId);
        }
    }

    /// <summary>Publishes and lists the web's workflow subscriptions.</summary>
    public class WorkflowSubscriptionService : ClientObject
    {
        internal WorkflowSubscriptionService(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public WorkflowSubscriptionCollection EnumerateSubscriptions()
        {
            return new WorkflowSubscriptionCollection(Context, this, () => Server<Server.WorkflowSubscriptionService>().EnumerateSubscriptions());
        }

        public WorkflowSubscriptionCollection EnumerateSubscriptionsByDefinition(Guid definitionId)
        {
            return new WorkflowSubscriptionCollection(Context, this, () => Server<Server.WorkflowSubscriptionService>().EnumerateSubscriptionsByDefinition(definitionId));
        }

        public WorkflowSubscriptionCollection EnumerateSubscriptionsByList(Guid listId)
        {
            return new WorkflowSubscriptionCollection(Context, this, () => Server<Server.WorkflowSubscriptionService>().EnumerateSubscriptionsByList(listId));
        }

        public WorkflowSubscription GetSubscription(Guid subscriptionId)
        {
            return new WorkflowSubscription(Context, Find(subscriptionId));
        }

        /// <summary>Publishes the subscription (a new one gets its id); the result is its id.</summary>
        public ClientResult<Guid> PublishSubscription(WorkflowSubscription subscription)
        {
            return Publish(subscription, null);
        }

        /// <summary>Publishes the subscription on the list's events; the result is its id.</summary>
        public ClientResult<Guid> PublishSubscriptionForList(WorkflowSubscription subscription, Guid listId)
        {
            return Publish(subscription, listId);
        }

        public void DeleteSubscription(Guid subscriptionId)
        {
            AddAction(() => Server<Server.WorkflowSubscriptionService>().DeleteSubscription(subscriptionId));
        }

        /// <summary>The resolver of a subscription by id.</summary>
        internal Func<object> Find(Guid subscriptionId)
        {
            return () => Server<Server.WorkflowSubscriptionService>().GetSubscription(subscriptionId);
        }

        private ClientResult<Guid> Publish(WorkflowSubscription subscription, Guid? listId)
        {
            var result = new ClientResult<Guid>();
            AddAction(() =>
            {
                Server.WorkflowSubscriptionService service = Server<Server.WorkflowSubscriptionService>();
                Server.WorkflowSubscription server = subscription.ToServer();
                Guid id = listId.HasValue ? service.PublishSubscriptionForList(server, listId.Value) : service.PublishSubscription(server);
                subscription.Saved(id, Find(id));
                result.Value = id;
            });
            return result;
        }
    }
}
