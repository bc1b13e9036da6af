using System;
using HarePoint.SharePoint.HelpDesk.Licensing;
using Microsoft.SharePoint.Administration;

namespace HarePoint.SharePoint.HelpDesk.Deployment.ProductSettings
{
    /// <summary>
    /// HelpDesk's farm-wide settings, kept in the farm.
    /// </summary>
    [Serializable]
    public class MLGlobalConfig : SPPersistedObject
    {
        private DateTime trialStartDate;

        public MLGlobalConfig(string name, SPPersistedObject parent, DateTime trialStartDate)
            : base(name, parent)
        {
            this.trialStartDate = trialStartDate;
        }

        /// <summary>
        /// The farm's configuration; null where HelpDesk is not installed.
        /// </summary>
        public static MLGlobalConfig Local
        {
            get { return SPFarm.Local.GetChild<MLGlobalConfig>(); }
        }

        public MLLicenseStatus LicenseStatus
        {
            get { return new MLLicenseStatus(trialStartDate); }
        }
    }
}
