using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using System.Globalization;

namespace HarePoint.UserCatalog
{
    /// <summary>
    /// calss XML serilize related
    /// </summary>
    public class XmlSerilizeUtility
    {
        /// <summary>
        /// Gets the string from obj
        /// </summary>
        /// <param name="obj">obj</param>
        /// <returns>XML string</returns>
        public static string Obj2XmlStr(object obj, string nameSpace)
        {
            if (obj == null)
            {
                return string.Empty;
            }
            var xmlSerializer = new XmlSerializer(obj.GetType());
            var stringBuilder = new StringBuilder();
            var stringWriter = new StringWriter(stringBuilder, CultureInfo.InvariantCulture);
            xmlSerializer.Serialize(stringWriter, obj, new XmlSerializerNamespaces(new[] { new XmlQualifiedName("", nameSpace) }));
            return stringBuilder.ToString();
        }

        public static string Obj2XmlStr(object obj)
        {
            if (obj == null)
            {
                return string.Empty;
            }
            var xmlSerializer = new XmlSerializer(obj.GetType());
            var stringBuilder = new StringBuilder();
            var stringWriter = new StringWriter(stringBuilder, CultureInfo.InvariantCulture);
            xmlSerializer.Serialize(stringWriter, obj, new XmlSerializerNamespaces(new[] { new XmlQualifiedName(string.Empty) }));
            return stringBuilder.ToString();
        }
        /// <summary>
        /// Gets the obj from xml string
        /// </summary>
        /// <typeparam name="T">return type</typeparam>
        /// <param name="xml">the xml string</param>
        /// <returns>obj</returns>
        public static T XmlStr2Obj<T>(string xml)
        {
            if (xml == null)
                return default(T);

            if (xml == string.Empty)
                return (T)Activator.CreateInstance(typeof(T));

            var reader = new StringReader(xml);
            var xmlReader = new XmlTextReader(reader);
            xmlReader.XmlResolver = null;
            var serializer = new XmlSerializer(typeof(T));
            return (T)serializer.Deserialize(xmlReader);
        }
    }
}
