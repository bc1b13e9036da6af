/*
 * Deploys the knowledge-base lists to a web in a given language by handing off to
 * ListDeploymentManager; retraction does nothing.
 */
using Microsoft.SharePoint;
using HarePoint.KnowledgeBase.Deployment.List;
using HarePoint.KnowledgeBase.Diagnostics;
using Microsoft.SharePoint.Administration;

namespace HarePoint.KnowledgeBase.Deployment
{
    static class HKBDataProvisioningProvider
    {
        public static void Deploy(SPWeb web, string language)
        {
            ListDeploymentManager listDeployer = new ListDeploymentManager(web, language);
            listDeployer.Deploy();
        }

        public static void Retract()
        {
        }
    }
}
