using System;
using HarePoint.SharePoint.HelpDesk.Deployment.ProductSettings;
using HarePoint.SharePoint.HelpDesk.Diagnostics;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace HarePoint.SharePoint.HelpDesk.Features.HarePointHelpDesk
{
    /// <summary>
    /// HelpDesk's farm feature: registers the farm configuration (which starts the trial) and the diagnostics service.
    /// </summary>
    public class HarePointHelpDeskEventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            if (MLGlobalConfig.Local == null)
            {
                new MLGlobalConfig("HarePointHelpDeskGlobalConfig", SPFarm.Local, DateTime.Now).Update();
            }

            if (SPFarm.Local.GetChild<MLHHDDiagnosticsService>() == null)
            {
                new MLHHDDiagnosticsService(MLHHDDiagnosticsService.AreaName, SPFarm.Local).Update();
            }
        }
    }
}
