using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;

namespace HarePoint.SharePoint.HelpDesk.Deployment.ProductSettings
{
    /// <summary>
    /// A HelpDesk site's settings, in the web's property bag: hhd_technicians and hhd_users (ids of SharePoint
    /// groups or users, separated by ';') and one hhd_property_NAME entry a property.
    /// </summary>
    public class MLHelpDeskConfig
    {
        private const string PropertyPrefix = "hhd_property_";
        private readonly Guid siteId;
        private readonly Guid webId;

        private MLHelpDeskConfig(Guid siteId, Guid webId)
        {
            this.siteId = siteId;
            this.webId = webId;
            properties = new Dictionary<string, string>();
            UserPermissions = new MLUserPermissions();
        }

        public Dictionary<string, string> properties { get; private set; }

        public MLUserPermissions UserPermissions { get; private set; }

        public static MLHelpDeskConfig GetConfig(Guid siteId, Guid webId)
        {
            MLHelpDeskConfig config = new MLHelpDeskConfig(siteId, webId);
            using (SPSite site = new SPSite(siteId))
            using (SPWeb web = site.OpenWeb(webId))
            {
                foreach (string key in web.AllProperties.Keys.Cast<string>().Where(k => k.StartsWith(PropertyPrefix, StringComparison.Ordinal)))
                {
                    config.properties[key.Substring(PropertyPrefix.Length)] = web.AllProperties[key] as string;
                }

                config.UserPermissions.Technicians.AddRange(Ids(web.AllProperties["hhd_technicians"] as string));
                config.UserPermissions.Users.AddRange(Ids(web.AllProperties["hhd_users"] as string));
            }

            return config;
        }

        public void UpdateConfig()
        {
            using (SPSite site = new SPSite(siteId))
            using (SPWeb web = site.OpenWeb(webId))
            {
                foreach (KeyValuePair<string, string> property in properties)
                {
                    web.SetProperty(PropertyPrefix + property.Key, property.Value);
                }

                web.SetProperty("hhd_technicians", string.Join(";", UserPermissions.Technicians));
                web.SetProperty("hhd_users", string.Join(";", UserPermissions.Users));
                web.Update();
            }
        }

        private static IEnumerable<int> Ids(string value)
        {
            return (value ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse);
        }
    }

    /// <summary>
    /// Who works with HelpDesk: technicians and users (SharePoint group or user ids).
    /// </summary>
    public class MLUserPermissions
    {
        public MLUserPermissions()
        {
            Technicians = new List<int>();
            Users = new List<int>();
        }

        public List<int> Technicians { get; private set; }

        public List<int> Users { get; private set; }
    }
}
