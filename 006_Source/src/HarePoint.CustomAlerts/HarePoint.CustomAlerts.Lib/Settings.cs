using System;
using System.Xml.Serialization;
using HarePoint.Licensing;
using Microsoft.SharePoint;

namespace HarePoint.CustomAlerts.Lib
{
    /// <summary>
    /// Settings of HarePoint Custom Alerts in a web's property bag: the installed version (…_Version), and the
    /// licence with the "use templates across the site collection" choice (…_Lic, this object as XML).
    /// </summary>
    public class Settings
    {
        private const string FeatureId = "8415c204-302c-436c-9f10-e8aefe3d0fed";
        private static readonly string VersionKey = FeatureId + "_Version";
        private static readonly string LicenseKey = FeatureId + "_Lic";

        public Settings()
        {
            LicenseInfo = new LicenseInfo();
        }

        /// <summary>
        /// Installed version; null when the product was never installed on the web.
        /// </summary>
        [XmlIgnore]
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
            string saved = web.AllProperties[LicenseKey] as string;
            Settings settings = string.IsNullOrEmpty(saved) ? new Settings() : XmlSerilizeUtility.XmlStr2Obj<Settings>(saved);
            LicenseInfo = settings.LicenseInfo;
            isActiveForSC = settings.isActiveForSC;
        }

        public void SaveSettings(SPWeb web)
        {
            bool allowUnsafeUpdates = web.AllowUnsafeUpdates;
            web.AllowUnsafeUpdates = true;
            web.SetProperty(VersionKey, Version == null ? null : Version.ToString());
            web.SetProperty(LicenseKey, XmlSerilizeUtility.Obj2XmlStr(this));
            web.Update();
            web.AllowUnsafeUpdates = allowUnsafeUpdates;
        }
    }
}
