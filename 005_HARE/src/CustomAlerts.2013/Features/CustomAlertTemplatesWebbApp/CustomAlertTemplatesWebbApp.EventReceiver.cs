using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using System.Web;
using HarePoint.CustomAlerts.Lib;

namespace CustomAlerts2013.Features.CustomAlertTemplatesWebbApp
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("807c1cdf-492f-492a-a8ce-0148c1e45075")]
    public class CustomAlertTemplatesWebbAppEventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            FeaturesManagment.ActivateWebApplicationFeature();
        }


        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            FeaturesManagment.DeActivateWebApplicationFeature();
        }

    }
}
