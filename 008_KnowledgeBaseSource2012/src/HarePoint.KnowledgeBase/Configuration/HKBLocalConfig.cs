using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using HarePoint.KnowledgeBase.Utils;

namespace HarePoint.KnowledgeBase.Configuration
{
    /// <summary>
    /// The configuration of one Knowledge Base web: its properties (RSS feed, product name and e-mail), user roles and
    /// who may comment articles. Kept as XML in the web's property bag.
    /// </summary>
    public class HKBLocalConfig
    {
        public const string PropertyName = "HarePointKnowledgeBaseLocalConfig";

        public HKBLocalConfig()
        {
            Properties = new HKBConfigProperties();
            UserRoles = new HKBUserRoles();
            CommentPermissions = HKBCommentPermissionsMode.Authenticated;
        }

        public HKBConfigProperties Properties { get; set; }

        public HKBUserRoles UserRoles { get; set; }

        public HKBCommentPermissionsMode CommentPermissions { get; set; }

        /// <summary>
        /// Loads the configuration of the web; a web without one gets the default configuration.
        /// </summary>
        public static HKBLocalConfig GetConfig(Guid siteId, Guid webId)
        {
            using (SPSite site = new SPSite(siteId))
            using (SPWeb web = site.OpenWeb(webId))
            {
                return XmlUtils.DeserializeXml<HKBLocalConfig>(web.Properties[PropertyName]) ?? CreateDefault();
            }
        }

        private static HKBLocalConfig CreateDefault()
        {
            HKBLocalConfig config = new HKBLocalConfig();
            config.Properties.SetValue("RssFeedTitle", "HarePoint Knowledge Base");
            config.Properties.SetValue("RssFeedDescription", "The articles of the Knowledge Base");
            config.Properties.SetValue("RssFeedComments", string.Empty);
            return config;
        }

        /// <summary>
        /// Saves the configuration in the web's property bag.
        /// </summary>
        public void Save(SPWeb web)
        {
            bool allowUnsafeUpdates = web.AllowUnsafeUpdates;
            web.AllowUnsafeUpdates = true;
            web.Properties[PropertyName] = XmlUtils.SerializeXml(this);
            web.Properties.Update();
            web.AllowUnsafeUpdates = allowUnsafeUpdates;
        }

        public bool CanCurrentUserCommentArticles(SPContext context)
        {
            switch (CommentPermissions)
            {
                case HKBCommentPermissionsMode.Everyone:
                    return true;
                case HKBCommentPermissionsMode.Authenticated:
                    return context != null && context.Web.CurrentUser != null;
                default:
                    return false;
            }
        }
    }

    public class HKBConfigProperty
    {
        public HKBConfigProperty()
        {
        }

        public HKBConfigProperty(string key, string value)
        {
            Key = key;
            Value = value;
        }

        [XmlAttribute]
        public string Key { get; set; }

        public string Value { get; set; }
    }

    public class HKBConfigProperties : List<HKBConfigProperty>
    {
        public T GetValue<T>(string key)
        {
            return GetValue(key, default(T));
        }

        /// <summary>
        /// The property's value as T, or the default value where the property is not set.
        /// </summary>
        public T GetValue<T>(string key, T defaultValue)
        {
            HKBConfigProperty property = Find(p => p.Key == key);
            return property == null || property.Value == null ? defaultValue : (T)Convert.ChangeType(property.Value, typeof(T), CultureInfo.InvariantCulture);
        }

        public void SetValue(string key, object value)
        {
            RemoveAll(p => p.Key == key);
            Add(new HKBConfigProperty(key, Convert.ToString(value, CultureInfo.InvariantCulture)));
        }
    }
}
