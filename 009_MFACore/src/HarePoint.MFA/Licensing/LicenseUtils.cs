/*
 * Re-evaluates the license against a site's user count and saves the result into the restored
 * application settings. The parameterless overload uses the current request's site. For People
 * licenses the stored Licensed flag is set from whether the count fits the licensed total, and
 * every check stamps LastCount and LastCheck.
 */
using HarePoint.MFA.Settings;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;

namespace HarePoint.MFA.Licensing {
    internal static class LicenseUtils {
        public static void CheckLicense() {
            CheckLicenseHelper();
        }

        public static void CheckLicense(SPSite site) {
            CheckLicenseHelper(site);
        }

        private static void CheckLicenseHelper() {
            CheckLicenseHelper(SPContext.Current.Site);
        }

        private static void CheckLicenseHelper(SPSite site) {
            var settings = AppSettings.Restore();
            var count = SettingsManager.CountUsers(site);
            settings.LicenseInfo.LastCount = count;
            if (settings.LicenseInfo.Type == LicenseType.People) {
                var required = settings.LicenseInfo.Count;
                // For example, 120 users against a People count of 150 is licensed, while 160
                // users is not.
                var licensed = count <= required;
                settings.LicenseInfo.Licensed = licensed;
            }
            // Stamping LastCheck keeps a People license from hitting the 7-day cutoff in Licensed.
            settings.LicenseInfo.LastCheck = DateTime.UtcNow;
            settings.Update();
        }
    }
}
