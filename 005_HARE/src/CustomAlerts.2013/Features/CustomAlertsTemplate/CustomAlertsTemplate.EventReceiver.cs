using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using System.Web;
using System.Xml.Serialization;  
using HarePoint.CustomAlerts.Lib;

namespace CustomAlerts2013.Features.CustomAlertsTemplate
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("0e181fa4-d7c9-4c4a-9b13-be9c4e38868c")]
    public class CustomAlertsTemplateEventReceiver : SPFeatureReceiver  
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            FeaturesManagment.ActivateWebFeature(properties);
        }


        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            FeaturesManagment.DeactivateFeature(properties);
        }
    }
}
