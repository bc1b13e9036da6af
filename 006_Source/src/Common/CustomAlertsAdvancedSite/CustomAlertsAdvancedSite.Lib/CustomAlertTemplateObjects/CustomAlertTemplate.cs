/*
 * Holds one alert template and its variants for each delivery type as serializable data. The
 * constructor that takes an id and XML splits the stored XML into one AlertTemplate per child
 * element of a Format (or lowercase format) element, keyed by the element name. When no such
 * element exists, it makes a single "Default" entry instead, and CurrentXml and OldXml both start
 * as that text. The constructor that takes a name and fields instead seeds empty "Digest" and
 * "Immediate" entries. UpdateCurrentXml splits new XML again into the existing entries, and
 * SaveChanges records edited markup and subject on the entry whose AlertType matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using System.Xml.Linq;

namespace HarePoint.CustomAlerts.Lib
{
    /// <summary>
    /// A variant keyed by AlertType, the value SaveChanges and GetAlertTemplateByType match on.
    /// CurrentXml and OldXml come from the split XML, while newXml, the three object XML fields and
    /// Subject are set by SaveChanges. The notify handler deserializes this type, picks the object
    /// markup by event and falls back to newXml when that markup is empty.
    /// </summary>
    [Serializable]
    public class AlertTemplate
    {
        public string AlertType { get; set; }
        public string CurrentXml { get; set; }		
        public string OldXml { get; set; }
		public string newXml { get; set; }
        public string PredifinedTemplate { get; set; }
        public string Subject { get; set; }
        public string ObjectAddedXml { get; set; }
        public string ObjectModifyXml { get; set; }
        public string ObjectDeletedXml { get; set; }
    }
    [Serializable]
    public class CustomAlertTemplate
    {
        public Guid Id { get; set; }
        public SPAlertTemplateType AlertTemplateType { get; set; }
        public string AlertTemplateNameFull { get; set; }
        public string AlertTemplateName { get; set; }		
		public string currentXml { get; set; }
        public bool isSMSTemplate { get; set; }
        public List<ContentTypeField> ContentTypeFields { get; set; }
        public List<AlertTemplate> AlertTemplates { get; set; }
        public CustomAlertTemplate()
        { 
        }
        /// <summary>
        /// Id, currentXml and AlertTemplateType keep their defaults, and the two seeded entries
        /// carry only AlertType. A later UpdateCurrentXml therefore needs XML with Digest and
        /// Immediate child elements.
        /// </summary>
        public CustomAlertTemplate(string AlertTemplateName, List<ContentTypeField> fields)
        {
            this.AlertTemplateName = AlertTemplateName;
            ContentTypeFields = fields;

            AlertTemplates = new List<AlertTemplate>();
            AlertTemplate defaultDigestTemplate = new AlertTemplate();
            defaultDigestTemplate.AlertType = "Digest";
            AlertTemplates.Add(defaultDigestTemplate);
            AlertTemplate defaultImmidiateTemplate = new AlertTemplate();
            defaultImmidiateTemplate.AlertType = "Immediate";
            AlertTemplates.Add(defaultImmidiateTemplate);
        }
        /// <summary>
        /// The prefix decides isSMSTemplate, but both prefixes are parsed as SPAlertTemplateType.
        /// For example, "SPAlertTemplateType.GenericList" is parsed from "GenericList". A suffix
        /// that is not an enum member makes Enum.Parse throw. With neither prefix,
        /// AlertTemplateType stays at the enum default and AlertTemplateName stays null.
        /// </summary>
        public CustomAlertTemplate(Guid ID, string AlertTemplateName, string CurrentXML, SPWeb currentWeb)
        { 
            Id = ID;
            AlertTemplateNameFull = AlertTemplateName;
			currentXml = CurrentXML;
            if (AlertTemplateName.StartsWith("SPAlertTemplateType."))
            {
                AlertTemplateType = (SPAlertTemplateType)Enum.Parse(typeof(SPAlertTemplateType), AlertTemplateName.Replace("SPAlertTemplateType.", ""));
                this.AlertTemplateName = AlertTemplateName.Replace("SPAlertTemplateType.", "");
                this.AlertTemplateName = Helpers.InsertSpaceBetwinCapitalLetters(this.AlertTemplateName);
                isSMSTemplate = false;
            }
            else if (AlertTemplateName.StartsWith("SPSmsAlertTemplateType."))
            {
                AlertTemplateType = (SPAlertTemplateType)Enum.Parse(typeof(SPAlertTemplateType), AlertTemplateName.Replace("SPSmsAlertTemplateType.", ""));
                this.AlertTemplateName = AlertTemplateName.Replace("SPSmsAlertTemplateType.", "");
                this.AlertTemplateName = Helpers.InsertSpaceBetwinCapitalLetters(this.AlertTemplateName);
                isSMSTemplate = true;
            }

            // Fields are looked up even when no prefix matched, in which case the default enum
            // value is used.
            ContentTypeFields = Helpers.GetFields(AlertTemplateType, currentWeb);
            // XDocument.Parse inside DistinguishTypes throws on malformed XML, so the object is
            // never fully built from such input.
            Dictionary<string, string> templates = DistinguishTypes(CurrentXML);
            AlertTemplates = new List<AlertTemplate>();
            foreach(KeyValuePair<string,string> keyValue in templates) 
            {
                AlertTemplate alertTemplate = new AlertTemplate();
                alertTemplate.AlertType = keyValue.Key;
                alertTemplate.CurrentXml = keyValue.Value;
                alertTemplate.OldXml = keyValue.Value;
                AlertTemplates.Add(alertTemplate);
            }
        }
        /// <summary>
        /// Every existing AlertType must appear as a key in the new XML, or the dictionary indexer
        /// throws KeyNotFoundException. Extra keys are ignored, and newXml, Subject and the object
        /// XML fields are left as they were.
        /// </summary>
        public void UpdateCurrentXml(string CurrentXml) 
        { 
            this.currentXml = CurrentXml;
            Dictionary<string,string> templates = DistinguishTypes(CurrentXml);
            for (int i = 0; i < AlertTemplates.Count; i++) 
            {
                AlertTemplates[i].CurrentXml = templates[AlertTemplates[i].AlertType];
            }
        }
        /// <summary>
        /// Only the first entry whose AlertType matches (ordinal, case-sensitive) is changed and
        /// returned. A null result means nothing was stored.
        /// </summary>
        public AlertTemplate SaveChanges(string AlertType, string NewXml, string AddedXml, string ModifiedXml, string DeletedXml, string EmailSubject)
        {
            for (int i = 0; i < AlertTemplates.Count; i++) 
            { 
                if(AlertTemplates[i].AlertType == AlertType) 
                {
                    AlertTemplates[i].newXml = NewXml;
                    AlertTemplates[i].ObjectAddedXml = AddedXml;
                    AlertTemplates[i].ObjectModifyXml = ModifiedXml;
                    AlertTemplates[i].ObjectDeletedXml = DeletedXml;
                    AlertTemplates[i].Subject = EmailSubject;
                    return AlertTemplates[i];
                }
            }
            return null;
        }
        /// <summary>
        /// Linear search with ordinal, case-sensitive equality that returns the first match or
        /// null.
        /// </summary>
        public AlertTemplate GetAlertTemplateByType(string Type)
        {
            for (int i = 0; i < AlertTemplates.Count; i++) 
            {
                if (AlertTemplates[i].AlertType == Type) 
                {
                    return AlertTemplates[i];
                }
            }
            return null;
        }
        /// <summary>
        /// Maps each child element's local name to its Value, which joins all nested text, so
        /// markup inside the child is flattened. Lowercase format is tried only when no Format
        /// exists, and children of every matching element are collected. A repeated child name
        /// makes Dictionary.Add throw. For example,
        /// &lt;x&gt;&lt;Format&gt;&lt;Digest&gt;a&lt;/Digest&gt;&lt;Immediate&gt;b&lt;/Immediate&gt;&lt;/Format&gt;&lt;/x&gt;
        /// gives {Digest: a, Immediate: b}. A Format with no children gives an empty dictionary.
        /// </summary>
        private Dictionary<string, string> DistinguishTypes(string xml) 
        {
            Dictionary<string,string> templates = new Dictionary<string,string>();
            XDocument doc; 
            doc = XDocument.Parse(xml);
            List<XElement> xmls = doc.Descendants("Format").ToList();
            if (xmls.Count == 0) 
            {
                xmls = doc.Descendants("format").ToList();
            }
            if (xmls.Count > 0)
            {
                foreach(XElement XmlValues in xmls.Elements()) 
                {
                    templates.Add(XmlValues.Name.LocalName, XmlValues.Value);
                }
            }
            else 
            {
                // Without any format element, the whole XML becomes one "Default" template.
                templates.Add("Default", xml);
            }
            return templates;
        }
        /// <summary>
        /// Sets the text of each Format child whose local name equals nodetype, replacing its
        /// content, and then writes the whole document back without an XML declaration. Only
        /// uppercase Format is matched, so without it the document is written back unchanged.
        /// </summary>
        private string SaveAlertOfType(string xml, string nodetype, string newnodexml)
        {
            string modifyXml = "";
            XDocument doc;
            doc = XDocument.Parse(xml);
            List<XElement> xmls = doc.Descendants("Format").ToList();
            if (xmls.Count > 0)
            {
                List<XElement> elements = doc.Descendants("Format").Elements().ToList();
                for (int i = 0; i < elements.Count; i++)
                {
                    if (elements[i].Name.LocalName == nodetype)
                    {
                        elements[i].Value = newnodexml;
                    }
                }
            }
            System.Text.StringBuilder templatexml = new System.Text.StringBuilder();
            System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(templatexml, settings);
            doc.Save(writer);
            // The writer buffers its output, so it is flushed before the builder is read.
            writer.Flush();
            modifyXml = templatexml.ToString();
            return modifyXml;
        }

    }
}
