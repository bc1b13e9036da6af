using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;


namespace HarePoint.MFA.Features.Activation
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("bb1168ab-7d4e-49ed-bfc2-4ce7c90ec025")]
    public class ActivationEventReceiver : SPFeatureReceiver
    {

        private const string MODIFICATION_OWNER = "JALTEREN";


        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            try
            {
                SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;

                Globals.LogULS.WriteInformation("Updating web config for " + webApp.DisplayName);

                SPSecurity.RunWithElevatedPrivileges(delegate
                {
                    var modifications = webApp.WebConfigModifications;

                    for (int i = modifications.Count - 1; i > -1; i--)
                        if (modifications[i].Owner == MODIFICATION_OWNER)
                            modifications.Remove(modifications[i]);

                    webApp.Update();
                    ApplyWebConfigModifications(webApp.Farm.Services.GetValue<SPWebService>());

                    webApp.WebConfigModifications.Add(InitSection());
                    webApp.WebConfigModifications.Add(GetModification());
                    webApp.WebConfigModifications.Add(GetMobileModification());
                    webApp.WebConfigModifications.Add(GetMobile15Modification());

                    if ( GetSharePointVersion() == 16 ) {
                        webApp.WebConfigModifications.Add(GetAssemblyRedirectModification());
                    }

                    webApp.Update();
                    ApplyWebConfigModifications(webApp.Farm.Services.GetValue<SPWebService>());
                });

                Globals.LogULS.WriteInformation("Web config updated for " + webApp.DisplayName);
            }
            catch (Exception ex)
            {
                Globals.LogULS.WriteError("Activating feature error. " + ex.Message);
                throw;
            }
        }


        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate
                {
                    SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;

                    var modifications = webApp.WebConfigModifications;

                    for (int i = modifications.Count - 1; i > -1; i--)
                        if (modifications[i].Owner == MODIFICATION_OWNER)
                            modifications.Remove(modifications[i]);

                    webApp.Update();
                    ApplyWebConfigModifications(webApp.Farm.Services.GetValue<SPWebService>());
                    webApp.WebConfigModifications.Add(InitSection());
                    webApp.WebConfigModifications.Add(GetModification(true));
                    webApp.WebConfigModifications.Add(GetMobileModification(true));
                    webApp.WebConfigModifications.Add(GetMobile15Modification(true));

                    webApp.Update();
                    ApplyWebConfigModifications(webApp.Farm.Services.GetValue<SPWebService>());

                });
            }
            catch (Exception)
            {
                throw;
            }
        }

        private int GetSharePointVersion() {
            return typeof(SPWebApplication).Assembly.GetName().Version.Major;
        }

        private static SPWebConfigModification GetAssemblyRedirectModification() {
            return new SPWebConfigModification
            {
                Owner = MODIFICATION_OWNER,
                Name = "add[@name=\"Microsoft.SharePoint.IdentityModel\"]",
                Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                Path = "/configuration/runtime/*[local-name()=\"assemblyBinding\" and namespace-uri()=\"urn:schemas-microsoft-com:asm.v1\"]",
                Value = "<dependentAssembly><assemblyIdentity name=\"Microsoft.SharePoint.IdentityModel\" publicKeyToken=\"71e9bce111e9429c\" culture=\"neutral\" /><bindingRedirect oldVersion=\"15.0.0.0\" newVersion=\"16.0.0.0\" /></dependentAssembly>"
            };
        }

        private static SPWebConfigModification InitSection()
        {
            var result = new SPWebConfigModification
            {
                Owner = MODIFICATION_OWNER,
                Name = "urlMappings",
                Type = SPWebConfigModification.SPWebConfigModificationType.EnsureSection,
                Path = "/configuration/system.web",
                Value = "<urlMappings enabled=\"true\"/>"
            };
            return result;
        }
        /// <summary>Make the url mapping for the forms sign-in page</summary>
        private static SPWebConfigModification GetModification(bool forRemove = false)
        {
            if (forRemove)
                return new SPWebConfigModification
                {
                    Owner = MODIFICATION_OWNER,
                    Name = "add[@url=\"~/_forms/default.aspx\"]",
                    Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                    Path = "/configuration/system.web/urlMappings",
                    Value = "<add url=\"~/_forms/default.aspx\" mappedUrl=\"~/_forms/default.aspx\"/>"
                };

            return new SPWebConfigModification
            {
                Owner = MODIFICATION_OWNER,
                Name = "add[@url=\"~/_forms/default.aspx\"]",
                Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                Path = "/configuration/system.web/urlMappings",
                Value = "<add url=\"~/_forms/default.aspx\" mappedUrl=\"~/_layouts/JALTEREN/Default.aspx\"/>"
            };
        }
        /// <summary>Make the url mapping for the mobile sign-in page</summary>
        private static SPWebConfigModification GetMobile15Modification(bool forRemove = false)
        {
            if (forRemove)
                return new SPWebConfigModification
                {
                    Owner = MODIFICATION_OWNER,
                    Name = "add[@url=\"~/_layouts/15/mobile/mbllogin.aspx\"]",
                    Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                    Path = "/configuration/system.web/urlMappings",
                    Value = "<add url=\"~/_layouts/15/mobile/mbllogin.aspx\" mappedUrl=\"~/_layouts/15/mobile/mbllogin.aspx\"/>"
                };

            return new SPWebConfigModification
            {
                Owner = MODIFICATION_OWNER,
                Name = "add[@url=\"~/_layouts/15/mobile/mbllogin.aspx\"]",
                Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                Path = "/configuration/system.web/urlMappings",
                Value = "<add url=\"~/_layouts/15/mobile/mbllogin.aspx\" mappedUrl=\"~/_layouts/JALTEREN/Default.aspx\"/>"
            };
        }
        private static SPWebConfigModification GetMobileModification(bool forRemove = false)
        {
            if (forRemove)
                return new SPWebConfigModification
                {
                    Owner = MODIFICATION_OWNER,
                    Name = "add[@url=\"~/_layouts/mobile/mbllogin.aspx\"]",
                    Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                    Path = "/configuration/system.web/urlMappings",
                    Value = "<add url=\"~/_layouts/mobile/mbllogin.aspx\" mappedUrl=\"~/_layouts/mobile/mbllogin.aspx\"/>"
                };

            return new SPWebConfigModification
            {
                Owner = MODIFICATION_OWNER,
                Name = "add[@url=\"~/_layouts/mobile/mbllogin.aspx\"]",
                Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                Path = "/configuration/system.web/urlMappings",
                Value = "<add url=\"~/_layouts/mobile/mbllogin.aspx\" mappedUrl=\"~/_layouts/JALTEREN/Default.aspx\"/>"
            };
        }
        private static void ApplyWebConfigModifications(SPWebService service)
        {
            WaitForWebConfigJobPerformed(service);
            service.ApplyWebConfigModifications();
        }
        private static void WaitForWebConfigJobPerformed(SPWebService service)
        {
            string webApplicationJobName = "job-webconfig-modification";
            var farm = service.Farm;
            if (farm.TimerService.Instances.Count > 1)
            {
                DateTime begin = DateTime.Now;
                Guid jobId;

                do
                {
                    if (!IsJobDefined(farm, webApplicationJobName, out jobId))
                        break;

                    Globals.LogULS.WriteInformation("Web.config modification timer job is running. Waiting for complete.");
                    Thread.Sleep(10000);
                    TimeSpan time = DateTime.Now - begin;
                }
                while ((DateTime.Now - begin).TotalSeconds < 1200);
            }
        }
        private static bool IsJobRunning(SPFarm farm, Guid jobId)
        {
            foreach (var service in farm.Services)
            {
                foreach (SPRunningJob runningJob in service.RunningJobs)
                {
                    if (runningJob.JobDefinitionId.Equals(jobId))
                        return true;
                }
            }
            return false;
        }
        private static bool IsJobDefined(SPFarm farm, string jobName, out Guid jobId)
        {
            var services = farm.Services;
            jobId = Guid.Empty;

            foreach (var s in services)
            {
                foreach (var jobDefinition in s.JobDefinitions)
                {
                    if (string.Compare(jobDefinition.Name, jobName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        jobId = jobDefinition.Id;
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
