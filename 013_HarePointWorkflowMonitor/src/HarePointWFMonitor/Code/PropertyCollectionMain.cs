using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using HarePoint.WorkflowMonitor.LicensingWFM;

namespace HarePoint.WorkflowMonitor
{
    #region PropertyCollectionMain class
    /// <summary>
    /// The properties of the monitor (name and value) and how their values are written: the properties alone are
    /// serialized, as Property elements.
    /// </summary>
    [Serializable]
    public abstract class PropertyCollectionMain : IXmlSerializable
    {
        /// <summary>
        /// The properties
        /// </summary>
        public List<Property> list = new List<Property>();

        /// <summary>
        /// The property of the name, or null
        /// </summary>
        public Property this[string name]
        {
            get { return list.FirstOrDefault(p => p.Name == name); }
        }

        public void Add(Property property)
        {
            list.Add(property);
        }

        public bool Exist(string name)
        {
            return this[name] != null;
        }

        #region Values
        /// <summary>
        /// The data set (tables All, Half, Exclude) as XML with its schema
        /// </summary>
        public string SaveDataJob(DataSet data)
        {
            using (StringWriter writer = new StringWriter())
            {
                data.WriteXml(writer, XmlWriteMode.WriteSchema);
                return writer.ToString();
            }
        }

        public DataSet RestoreDataJob(string xml)
        {
            DataSet data = new DataSet();
            data.ReadXml(new StringReader(xml), XmlReadMode.ReadSchema);
            return data;
        }

        public string SaveLicensingInfo(LicenseInfo info)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(LicenseInfo));
            StringBuilder sb = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(sb))
            {
                serializer.Serialize(writer, info);
            }

            return sb.ToString();
        }

        public LicenseInfo RestoreLicensingInfo(string xml)
        {
            return (LicenseInfo)new XmlSerializer(typeof(LicenseInfo)).Deserialize(new StringReader(xml));
        }

        /// <summary>
        /// The time zone's id
        /// </summary>
        public object SaveTimeZone(SPTimeZone zone)
        {
            return zone.ID;
        }

        public SPTimeZone RestoreTimeZone(string id)
        {
            return WebHelper.GetTimeZoneById(id);
        }
        #endregion

        #region IXmlSerializable
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            list = new List<Property>();
            bool empty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (empty)
            {
                return;
            }

            while (reader.MoveToContent() == XmlNodeType.Element)
            {
                list.Add(new Property(reader.GetAttribute("Name"), reader.GetAttribute("Value")));
                reader.Skip();
            }

            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            foreach (Property property in list)
            {
                writer.WriteStartElement("Property");
                writer.WriteAttributeString("Name", property.Name);
                writer.WriteAttributeString("Value", property.Value);
                writer.WriteEndElement();
            }
        }
        #endregion
    }
    #endregion
}
