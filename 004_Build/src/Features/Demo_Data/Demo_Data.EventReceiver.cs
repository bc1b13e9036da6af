using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using ValtaLia;

namespace ValtaLia.Features.Demo_Data
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("bb5b35d1-c32f-41e9-a27d-1f3426f7cf1c")]
    public class Demo_DataEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Called after a feature has been activated.
        /// </summary>
        /// <param name="properties">An SPFeatureReceiverProperties object that represents the properties of the event handler.</param>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {

                MLDemoPackInstaller installer = new MLDemoPackInstaller((properties.Feature.Parent as SPWeb));
                string settingsCheckResult = installer.CheckSettings();
                if (!String.IsNullOrEmpty(settingsCheckResult))
                {
                    Exception ex = new Exception(settingsCheckResult);
                    MLULS.SendException(ex);
                    throw ex;
                }
                else
                {
                    try
                    {
                        installer.Deploy();
                    }
                    catch (Exception ex)
                    {
                        MLULS.SendException(ex);
                        throw ex;
                    }
                }

            });
        }

    }
}
