using System.Collections.Generic;
using HarePoint.Diagnostics;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace HarePoint.CustomAlerts.Lib
{
    /// <summary>
    /// Logs, resources and constants of HarePoint Custom Alerts.
    /// </summary>
    public static class Globals
    {
        public const string ProductTitle = "HarePoint Custom Alerts";

        /// <summary>
        /// ULS log of the product.
        /// </summary>
        public static readonly LogULS LogULS = new LogULS(ProductTitle);

        /// <summary>
        /// Windows event log of the product.
        /// </summary>
        public static readonly LogOS EventLog = new LogOS(ProductTitle);

        /// <summary>
        /// Public key tokens of the signed HarePoint.CustomAlerts.Lib builds that may be installed as alert handler.
        /// </summary>
        public static readonly List<string> NotifyAssebmlyPublicKeys = new List<string> { "365bb302630a47cb" };

        public static string GetLocalizedString(string key, SPWeb web)
        {
            return SPUtility.GetLocalizedString("$Resources:HarePointCustomAlerts," + key, "HarePointCustomAlerts", web.Language);
        }

        public static string GetLocalizedString(string key, SPSite site)
        {
            return GetLocalizedString(key, site.RootWeb);
        }
    }
}
