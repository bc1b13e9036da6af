using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using HarePoint.CustomAlerts.Lib;

namespace HarePoint.CustomAlerts.Features.CustomAlertTemplatesWebbApp
{
	/// <summary>
	/// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
	/// </summary>
	/// <remarks>
	/// The GUID attached to this class may be used during packaging and should not be modified.
	/// </remarks>

	[Guid("17633d55-8401-4175-b73f-2ac5fe023051")]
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
