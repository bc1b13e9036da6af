using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using Microsoft.SharePoint.Utilities;

namespace HarePoint.SharePoint.HelpDesk.Utils
{
    public static class MLUtils
    {
        /// <summary>
        /// A string of HelpDesk's resources (HarePointHelpDesk.resx) in the current UI culture.
        /// </summary>
        public static string GetLocalizedString(string key)
        {
            return SPUtility.GetLocalizedString("$Resources:HarePointHelpDesk," + key, "HarePointHelpDesk", (uint)CultureInfo.CurrentUICulture.LCID);
        }
    }

    public static class MLXmlSerializerHelper
    {
        public static T DeserializeXml<T>(string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
