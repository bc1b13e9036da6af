using System;
using HarePoint.Licensing;
using Microsoft.SharePoint;

namespace HarePoint.CustomAlerts.Lib
{
    /// <summary>
    /// Settings of HarePoint Custom Alerts in a web's property bag: the installed version, the licence and the
    /// "use templates across the site collection" choice.
    /// </summary>
    public class Settings
    {
        private const string FeatureId = "8415c204-302c-436c-9f10-e8aefe3d0fed";
        private static readonly string VersionKey = FeatureId + "_Version";
        private static readonly string LicenseKey = FeatureId + "_Lic";
        private static readonly string ActiveForSCKey = FeatureId + "_ActiveForSC";

        public Settings()
        {
            LicenseInfo = new LicenseInfo();
        }

        /// <summary>
        /// Installed version; null when the product was never installed on the web.
        /// </summary>
        public Version Version { get; set; }

        public LicenseInfo LicenseInfo { get; set; }

        /// <summary>
        /// Whether the root web's templates serve the webs of the whole site collection.
        /// </summary>
        public bool isActiveForSC { get; set; }

        public void RestoreSettings(SPWeb web)
        {
            string version = web.AllProperties[VersionKey] as string;
            Version = string.IsNullOrEmpty(version) ? null : new Version(version);
            string license = web.AllProperties[LicenseKey] as string;
            LicenseInfo = string.IsNullOrEmpty(license) ? new LicenseInfo() : XmlSerilizeUtility.XmlStr2Obj<LicenseInfo>(license);
            isActiveForSC = string.Equals(web.AllProperties[ActiveForSCKey] as string, bool.TrueString, StringComparison.OrdinalIgnoreCase);
        }

        public void SaveSettings(SPWeb web)
        {
            bool allowUnsafeUpdates = web.AllowUnsafeUpdates;
            web.AllowUnsafeUpdates = true;
            web.SetProperty(VersionKey, Version == null ? null : Version.ToString());
            web.SetProperty(LicenseKey, XmlSerilizeUtility.Obj2XmlStr(LicenseInfo));
            web.SetProperty(ActiveForSCKey, isActiveForSC.ToString());
            web.Update();
            web.AllowUnsafeUpdates = allowUnsafeUpdates;
        }
    }
}
