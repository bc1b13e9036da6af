/*
 * Sets up and tears down the farm-level parts of the product on the Central Administration web
 * application. Install and uninstall add or retract web.config modifications on that application
 * and push them to the servers. Activation saves two property collections, calls the list helpers
 * on the first Central Administration site, resets state flags and recreates the timer jobs.
 * Deactivation deletes every job whose name contains the shared prefix and, only when a farm
 * property asks for it, deletes the product's lists. Activation and job deletion log exceptions
 * instead of rethrowing them, so the feature still activates or deactivates when a step fails.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using HarePoint.WorkflowMonitor.Deployment.WebConfigModifications;
using HarePoint.WorkflowMonitor;
using System.Data.SqlClient;
using HarePoint.WorkflowMonitor.Actions;
using Microsoft.SharePoint.Workflow;
using System.Web;
using System.Linq;
using HarePoint.WorkflowMonitor.LicensingWFM;
using System.Diagnostics;
using HarePoint.DevExpressSupport;


namespace HarePoint.WorkflowMonitor.Features.WorkflowMonitorActivation
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("2160591a-476b-44cd-96a1-e9ffa726ee7a")]
    public class WorkflowMonitorActivationEventReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            // The three Deploy calls only queue entries in admin.WebConfigModifications. Update
            // persists them and ApplyWebConfigModifications pushes them, so these calls must stay
            // in this order.
            var admin = SPAdministrationWebApplication.Local;
            MLDevExHttpHandler.Deploy(admin.WebConfigModifications);
            MLDevExpressFix.Deploy(admin.WebConfigModifications, "WorkflowMonitor");
            MLDevExHttpModule.Deploy(admin.WebConfigModifications);
            admin.Update();
            admin.WebService.ApplyWebConfigModifications();
            // The helper gets 120 as its wait limit, and the modules fix job runs only after that
            // wait returns.
            MLDevExpressFix.WaitForWebConfigJobToFinish(admin.Farm, 120);
            MLDevExpressFix.RunModulesFixJob(admin.WebService);
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            var admin = SPAdministrationWebApplication.Local;
            // Retraction takes the same arguments and order as the Deploy calls in
            // FeatureInstalled, then the application is updated and the change is applied the same
            // way.
            MLDevExHttpHandler.Retract(admin.WebConfigModifications);
            MLDevExpressFix.Retract(admin.WebConfigModifications, "WorkflowMonitor");
            MLDevExHttpModule.Retract(admin.WebConfigModifications);
            admin.Update();
            admin.WebService.ApplyWebConfigModifications();
            admin.Update();

        }

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            var admin = SPAdministrationWebApplication.Local;

            // Any exception is caught and logged below, so a failure skips all later steps but
            // does not fail activation.
            try
            {
                PropertyCollectionConst col = new PropertyCollectionConst();
                // NewProperty returns the object that replaces col, and that returned object is
                // the one saved by UpdateProperty.
                col = col.NewProperty(false);
                col.UpdateProperty();

                PropertyCollection col1 = new PropertyCollection();
                col1 = col1.NewProperty(false);
                col1.UpdateProperty();

                // Sites[0] is the first site collection of Central Administration; the using block
                // disposes it.
                using (SPSite site = admin.Sites[0])
                {
                    var rootWeb = site.RootWeb;

                    
                    // The return values are discarded, so these calls run only for their effect on
                    // the site and its root web.
                    WebHelper.GetReportList(rootWeb, Globals.nameGraphListMinutly);
                    WebHelper.GetReportList(rootWeb, Globals.nameGraphListHourly);
                    WebHelper.GetReportList(rootWeb, Globals.nameGraphListDayly);
                    WebHelper.GetVsosLog(site);
                    WebHelper.GetDiagramArchive();
                }
                // These flags live on the Central Administration web application, and Update
                // stores them all in one save.
                SPAdministrationWebApplication.Local.Properties["Welcome"] = true;
                SPAdministrationWebApplication.Local.Properties["cancel"] = false;
                SPAdministrationWebApplication.Local.Properties["clear"] = false;
                SPAdministrationWebApplication.Local.Properties["hourReagregate"] = false;
                SPAdministrationWebApplication.Local.Properties["dayReagregate"] = false;
                SPAdministrationWebApplication.Local.Properties["CorrectionError"] = false;
                SPAdministrationWebApplication.Local.Update();

                // Any job whose name contains the prefix is removed, not only names that start
                // with it, so reactivation does not leave duplicate jobs.
                foreach(SPJobDefinition job in admin.JobDefinitions.Where(d => d.Name.Contains(Globals.jobWorkflowMonitorPrefix)))
                {
                    job.Delete();
                }
                // Each graph job is registered disabled, with exec and disableAfterExec both
                // false.
                SPJobDefinition jobData = new GraphListMinutlyJob(admin);
                jobData.Properties.Add("exec", false);
                jobData.Properties.Add("disableAfterExec", false);
                jobData.IsDisabled = true;
                jobData.Update();

                jobData = new GraphListHourlyJob(admin);
                jobData.Properties.Add("exec", false);
                jobData.Properties.Add("disableAfterExec", false);
                jobData.IsDisabled = true;
                jobData.Update();

                jobData = new GraphListDaylyJob(admin);
                jobData.Properties.Add("exec", false);
                jobData.Properties.Add("disableAfterExec", false);
                jobData.IsDisabled = true;
                jobData.Update();

                // Unlike the other jobs, the notification job keeps its default enabled state.
                var jobNotification = new WeeklyNotification(admin);
                jobNotification.Update();

                var jobVsos = new Vsos(admin);
                jobVsos.IsDisabled = true;
                jobVsos.Properties.Add("exec", false);
                jobVsos.Properties.Add("run", false);
                jobVsos.Update();
            }
            catch (Exception ex)
            {
                // Unwraps to the innermost exception, so the log gets the root cause's message and
                // its own stack trace.
                while (ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                LoggingService.LogError("Error", ex.Message, ex.StackTrace);
            }
        }


        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            try
            {
                foreach (SPJobDefinition job in SPAdministrationWebApplication.Local.JobDefinitions.Where(d => d.Name.Contains(Globals.jobWorkflowMonitorPrefix)))
                {
                    job.Delete();
                }
            }
            catch (Exception ex)
            {
                while (ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                LoggingService.LogError("Error", ex.Message, ex.StackTrace);
            }
            finally
            {
                // Because this sits in finally, list removal still runs when job deletion throws.
                // It happens only when the farm property's text is exactly "remove", compared
                // case-sensitively.
                if (SPFarm.Local.Properties.ContainsKey("harepoint_installer_removedata_HWM"))
                {
                    string removeData = SPFarm.Local.Properties["harepoint_installer_removedata_HWM"].ToString();
                    if (removeData == "remove")
                    {
                        // The site from the indexer is not in a using block, so the inner finally
                        // disposes it even when a delete throws.
                        var site = SPAdministrationWebApplication.Local.Sites[0];
                        try
                        {
                            var rootWeb = site.RootWeb;
                            WebHelper.DeleteListUnsafe(rootWeb, Globals.nameGraphListDayly);
                            WebHelper.DeleteListUnsafe(rootWeb, Globals.nameGraphListHourly);
                            WebHelper.DeleteListUnsafe(rootWeb, Globals.nameGraphListMinutly);
                            WebHelper.DeleteListUnsafe(rootWeb, Globals.nameDiagramArchive);
                            WebHelper.DeleteListUnsafe(rootWeb, Globals.nameVsosLog);
                            rootWeb.Update();
                        }
                        finally
                        {
                            if (site != null) { site.Dispose(); }
                        }
                    }
                }
            }
        }

        private static SPWebConfigModification GetModificationForHandler()
        {
            // EnsureChildNode uses Name as the XPath that finds an existing node, so the add
            // element is written once under system.webServer/modules.
            var modification = new SPWebConfigModification { Path = "configuration/system.webServer/modules", Name = "add[@name='WFMASPxHttpHandlerModule'][@type='DevExpress.Web.ASPxClasses.ASPxHttpHandlerModule, DevExpress.Web.v11.1, Version=11.1.8.0, Culture=neutral, PublicKeyToken=0b038ebbdeed38cf']", Sequence = 0, Owner = "User Name", Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode, Value = @"<add name='WFMASPxHttpHandlerModule' type='DevExpress.Web.ASPxClasses.ASPxHttpHandlerModule, DevExpress.Web.v11.1, Version=11.1.8.0, Culture=neutral, PublicKeyToken=0b038ebbdeed38cf'/>" };
            return modification;
        }

        /// <summary>
        /// Each call saves the farm at once, so setting several properties this way costs one
        /// Update per property.
        /// </summary>
        private static void SaveFarmProperty<T>(SPFarm farm, string propertyName, T propertyValue)
        {
            farm.Properties[propertyName] = propertyValue;
            farm.Update();
        }

        /// <summary>
        /// Returns default(T) when the key is missing or the cast fails. For example, a stored int
        /// read as string fails the cast and returns null, and a stored null read as int returns 0.
        /// </summary>
        private static T GetFarmProperty<T>(SPFarm farm, string propertyName)
        {
            var result = default(T);
            if (farm.Properties.ContainsKey(propertyName))
            {
                try { result = (T)farm.Properties[propertyName]; }
                catch { result = default(T); }
            }
            return result;
        }


    }
}
