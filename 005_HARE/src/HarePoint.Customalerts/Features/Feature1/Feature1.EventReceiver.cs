using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using HarePoint.CustomAlerts.Lib;

namespace HarePoint.CustomAlerts.Features.Feature1
{
	/// <summary>
	/// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
	/// </summary>
	/// <remarks>
	/// The GUID attached to this class may be used during packaging and should not be modified.
	/// </remarks>

	[Guid("40bfa472-fb45-41a2-8571-5291e1f48332")]
	public class Feature1EventReceiver : SPFeatureReceiver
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
