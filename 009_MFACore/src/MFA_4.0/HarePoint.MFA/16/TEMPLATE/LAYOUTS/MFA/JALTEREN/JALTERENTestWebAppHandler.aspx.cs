using HarePoint.MFA.Utils;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Microsoft.SharePoint.Administration.AccessControl;
using Microsoft.SharePoint.WebControls;
using Newtonsoft.Json;
using System.Globalization;
using Microsoft.Office.Server.UserProfiles;

namespace HarePoint.MFA.Layouts.JALTEREN
{
    public class WebApplicationStatus
    {
        public string DisplayName { get; set; }
        public bool HasUPSPermissions { get; set; }
        public bool IsActivated { get; set; }
        public bool RedirectFromDefaultSingInPage { get; set; }
        public List<WebApplicationZoneStatus> ZoneStatuses { get; set; }
    }

    public class WebApplicationZoneStatus
    {
        public string ZoneName { get; set; }
        public string CustomLoginPage { get; set; }
        public bool FormsEnabled { get; set; }
        public string MemebershipProvider { get; set; }
        public string RoleProvider { get; set; }
        public bool Compliant { get; set; }
    }

    public partial class Status : LayoutsPageBase
    {
        private uint? _language;
        private uint Language
        {
            get
            {
                if (!_language.HasValue)
                    _language = (uint)CultureInfo.CurrentUICulture.LCID;
                return _language.Value;
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            var rules = LoadAccessRulesForUPS();
            var webApps = from webApp in SPFarm.Local.Services.GetValue<SPWebService>("").WebApplications
                          select LoadWebAppStatus(rules, webApp);
            statusJson.Value = JsonConvert.SerializeObject(webApps);
        }

        private static WebApplicationStatus LoadWebAppStatus(IEnumerable<SPAclAccessRule<SPCentralAdministrationRights>> rules, SPWebApplication webApp)
        {
            var status = CreateWebAppStatus(rules, webApp);
            var webAppZones = from au in webApp.AlternateUrls
                              select au.UrlZone;
            foreach (SPUrlZone urlZone in Enum.GetValues(typeof(SPUrlZone)))
            {
                if (webAppZones.Contains(urlZone))
                {
                    var urlZoneStatus = CreateWebApplicationZoneStatus(webApp, urlZone);
                    urlZoneStatus.Compliant = status.HasUPSPermissions &&
                        status.IsActivated &&
                        (status.RedirectFromDefaultSingInPage && urlZoneStatus.CustomLoginPage == null ||
                        urlZoneStatus.CustomLoginPage != null && urlZoneStatus.CustomLoginPage.ToLower().TrimStart('~') == "/_layouts/jalteren/default.aspx") &&
                        (urlZoneStatus.FormsEnabled && !String.IsNullOrEmpty(urlZoneStatus.MemebershipProvider)) &&
                        !String.IsNullOrEmpty(urlZoneStatus.RoleProvider);
                    status.ZoneStatuses.Add(urlZoneStatus);
                }
            }
            return status;
        }
        private static WebApplicationStatus CreateWebAppStatus(IEnumerable<SPAclAccessRule<SPCentralAdministrationRights>> rules, SPWebApplication webApp)
        {
            var isFeatureActivated = webApp.Features.Any(f => f.DefinitionId == new Guid("a1fc4226-e088-418f-8141-62c27447bced"));
            return new WebApplicationStatus
            {
                DisplayName = webApp.DisplayName,
                HasUPSPermissions = WebAppHasUPSPermissions(rules, webApp),
                IsActivated = isFeatureActivated,
                RedirectFromDefaultSingInPage = isFeatureActivated,
                ZoneStatuses = new List<WebApplicationZoneStatus>()
            };
        }
        private static WebApplicationZoneStatus CreateWebApplicationZoneStatus(SPWebApplication webApp, SPUrlZone zone)
        {
            var webAppIis = webApp.GetIisSettingsWithFallback(zone);
            var formsEnabled = webAppIis.UseFormsClaimsAuthenticationProvider;
            var claimsRedirectionUrl = webAppIis.ClaimsAuthenticationRedirectionUrl?.ToString();
            var formsAuthenticationProvider = webAppIis.FormsClaimsAuthenticationProvider;
            var formLoginPage = formsAuthenticationProvider?.AuthenticationRedirectionUrl;
            var membership = formsAuthenticationProvider?.MembershipProvider;
            var role = formsAuthenticationProvider?.RoleProvider;
            return new WebApplicationZoneStatus
            {
                ZoneName = zone.ToString(),
                CustomLoginPage = claimsRedirectionUrl,
                FormsEnabled = formsEnabled,
                MemebershipProvider = membership,
                RoleProvider = role
            };
        }
        private static bool WebAppHasUPSPermissions(IEnumerable<SPAclAccessRule<SPCentralAdministrationRights>> rules, SPWebApplication webApp)
        {
            var account = webApp.ApplicationPool.ManagedAccount;
            var accountRule =
                rules.SingleOrDefault(
                    r => string.Equals(r.Name, account.Username, StringComparison.InvariantCultureIgnoreCase));
            var claimRule =
                rules.SingleOrDefault(
                    r => string.Equals(r.Name, "i:0#.w|" + account.Username, StringComparison.InvariantCultureIgnoreCase));

            return (accountRule != null && accountRule.AllowedRights == SPCentralAdministrationRights.FullControl) ||
                (claimRule != null && claimRule.AllowedRights == SPCentralAdministrationRights.FullControl);
        }

        private IEnumerable<SPAclAccessRule<SPCentralAdministrationRights>> LoadAccessRulesForUPS()
        {
            var upsApplication = GetUPSApplicationFromSSOM();
            if (upsApplication == null)
                upsApplication = GetUPSApplicationFromUPSManager();
            if (upsApplication == null)
                throw new Exception(Resources.GetLocalizedString("UPSApplicationNotFound", Language));
            return upsApplication.GetAdministrationAccessControl().GetAccessRules();
        }
        private static SPServiceApplication GetUPSApplicationFromSSOM()
        {
            var upsService = SPFarm.Local.Services.FirstOrDefault(s => s.TypeName == "User Profile Service");
            if (upsService == null)
            {
                Globals.LogULS.WriteError("Get UPS Application from SSOM. User Profile Service not found.");
                return null;
            }
            return upsService.Applications.FirstOrDefault();
        }
        private static SPServiceApplication GetUPSApplicationFromUPSManager()
        {
            SPServiceApplication ups = null;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                try
                {
                    var context = SPServiceContext.GetContext(SPContext.Current.Site);
                    var upsConfigManager = new UserProfileConfigManager(context);
                    var userProfileManager = new UserProfileManager(context);
                    var propInfo = userProfileManager.GetType().GetProperty("UserProfileApplication", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    ups = propInfo.GetValue(userProfileManager, null) as SPServiceApplication;
                }
                catch (Exception ex)
                {
                    Globals.LogULS.WriteError("Get UPS Application from UPS Manager Error. " + ex.Message);
                }
            });
            return ups;
        }
    }
}
