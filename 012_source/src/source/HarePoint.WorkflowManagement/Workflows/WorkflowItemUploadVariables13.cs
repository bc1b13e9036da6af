/*
 * Extends the base upload variables with four client object model workflow objects: a definition,
 * the services manager, and the deployment and subscription services.
 */
using Microsoft.SharePoint.Client.WorkflowServices;

namespace HarePoint.WorkflowManagement.Workflows
{
    internal class WorkflowItemUploadVariables13 : WorkflowItemUploadVariables
    {
        public WorkflowItemUploadVariables13() : base()
        {
        }

        public WorkflowDefinition WorkflowDefinition { get; set; }
        public WorkflowServicesManager WorkflowServicesManager { get; set; }
        public WorkflowDeploymentService WorkflowDeploymentService { get; set; }
        public WorkflowSubscriptionService WorkflowSubscriptionService { get; set; }
    }
}
