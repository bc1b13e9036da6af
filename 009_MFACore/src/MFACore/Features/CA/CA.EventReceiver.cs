using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using HarePoint.MFA.Features.CA.Job;
using HarePoint.MFA.Settings;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;

namespace HarePoint.MFA.Features.CA
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("a9035ca8-acb0-4798-b8f3-c2a30b4263e0")]
    public class CAEventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate
                {
                    SPWebApplication webapp = (properties.Feature.Parent as SPWeb).Site.WebApplication;

                    foreach (SPJobDefinition job in webapp.JobDefinitions)
                    {
                        if (job.Name == "jalteren_checker")
                            job.Delete();
                    }

                    LicensingJob licenseCheckingJob = new LicensingJob(webapp);
                    licenseCheckingJob.Update();
                });
            }
            catch (Exception ex)
            {
                Globals.LogULS.WriteError("Creating License Job error. " + ex.Message);
            }
        }


        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate
                {
                    SPWebApplication webapp = (properties.Feature.Parent as SPWeb).Site.WebApplication;

                    foreach (SPJobDefinition job in webapp.JobDefinitions)
                    {
                        if (job.Name == "jalteren_checker")
                            job.Delete();
                    }
                });
            }
            catch (Exception ex)
            {
                Globals.LogULS.WriteError("Deleting License Job error. " + ex.Message);
            }
        }
    }
}
