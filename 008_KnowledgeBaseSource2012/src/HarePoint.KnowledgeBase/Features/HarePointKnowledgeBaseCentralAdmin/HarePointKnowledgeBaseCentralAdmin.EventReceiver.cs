using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using HarePoint.KnowledgeBase;
using HarePoint.KnowledgeBase.Configuration;
using HarePoint.KnowledgeBase.Diagnostics;

namespace HarePoint.KnowledgeBase.Features.HarePointKnowledgeBaseCentralAdmin
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("30a3285e-5cff-4363-90bc-efff24b79fdc")]
    public class HarePointKnowledgeBaseCentralAdminEventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            try
            {
                using (SPMonitoredScope scope = new SPMonitoredScope("[HKB] Global config installation"))
                {
                    HKBGlobalConfig hkbGlobalConfig = HKBGlobalConfig.Local;

                    hkbGlobalConfig.UpdateConfig();

                    // Записываем текущую версию, как версию, установленную на ферму.
                    Version version = SPFarm.Local.GetProperty<Version>("HarePointKnowledgeBaseVersion");
                    if (version == null || version < Globals.Version)
                    {
                        // Только для первой установки либо при обновлении запоминаем время инсталляции. 
                        // Это удобно для определения времени жизни в режиме оценки.
                        SPFarm.Local.SetProperty("HarePointKnowledgeBaseInstallTime", DateTime.Now);
                    }
                    SPFarm.Local.SetProperty("HarePointKnowledgeBaseVersion", Globals.Version);
                }
            }
            catch (Exception ex)
            {
                HKBLog.WriteException(ex, "Unable to update global config");
                throw;
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            try
            {
                using (SPMonitoredScope scope = new SPMonitoredScope("[HKB] Global config uninstallation"))
                {
                    HKBGlobalConfig.Retract();
                }
            }
            catch (Exception ex)
            {
                HKBLog.WriteException(ex, "Unable to remove global config");
            }
        }
    }
}
