/*
 * Holds the application's license data and a version string, and stores them as one XML string in
 * the site collection's root web property bag under the key Globals.ActivationFeatureId. Restore
 * reads and deserializes that entry; if the key is absent it returns a fresh default object.
 * Update serializes the current instance and writes it back. Both run with elevated privileges,
 * and the parameterless overloads use the current request's site, so they need an SPContext.
 */
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.SharePoint;

namespace HarePoint.DiscussionBoard
{
    [System.Serializable]
    public class AppProperties
    {
        [XmlElement]
        public HarePoint.Licensing.LicenseInfo LicenseInfo { get; set; }

        [XmlAttribute]
        public string Version { get; set; }

        /// <summary>
        /// The defaults describe an object that was never saved: a new LicenseInfo, whose
        /// installation time is the moment it was constructed, and version 0.0.0.0.
        /// </summary>
        public AppProperties()
        {
            LicenseInfo = new HarePoint.Licensing.LicenseInfo();
            Version = "0.0.0.0";
        }

        public static AppProperties Restore()
        {
            return Restore(SPContext.Current.Site);
        }

        public static AppProperties Restore(SPSite site)
        {
            AppProperties settings = new AppProperties();

            // The property bag is read under elevated privileges, so the caller's own rights on
            // the root web do not limit the read.
            SPSecurity.RunWithElevatedPrivileges(
                delegate()
                {
                    var rootWeb = site.RootWeb;
                    if (rootWeb.AllProperties.ContainsKey(Globals.ActivationFeatureId))
                    {
                        string xmlSettings = rootWeb.AllProperties[Globals.ActivationFeatureId].ToString();

                        XmlSerializer serializer = new XmlSerializer(typeof(AppProperties));
                        using (StringReader stringReader = new StringReader(xmlSettings))
                        {
                            XmlReader xmlReader = XmlReader.Create(stringReader);
                            // The as-cast gives null rather than throwing if the deserialized
                            // object is not an AppProperties, and that null is what gets returned.
                            settings = serializer.Deserialize(xmlReader) as AppProperties;
                        }
                    }
                });

            return settings;
        }

        public void Update()
        {
            Update(SPContext.Current.Site);
        }

        public void Update(SPSite site)
        {
            SPSecurity.RunWithElevatedPrivileges(
                delegate()
                {
                    var rootWeb = site.RootWeb;

                    XmlSerializer serializer = new XmlSerializer(typeof(AppProperties));
                    StringBuilder sb = new StringBuilder();
                    using (XmlWriter writer = XmlWriter.Create(sb))
                    {
                        serializer.Serialize(writer, this);
                    }
                    // A new key is added with Add and an existing key is overwritten through the
                    // indexer. rootWeb.Update then commits the property bag; without it the new
                    // value is not persisted.
                    if (!rootWeb.AllProperties.ContainsKey(Globals.ActivationFeatureId))
                        rootWeb.AllProperties.Add(Globals.ActivationFeatureId, sb.ToString());
                    else
                        rootWeb.AllProperties[Globals.ActivationFeatureId] = sb.ToString();
                    rootWeb.Update();
                });
        }
    }
}
