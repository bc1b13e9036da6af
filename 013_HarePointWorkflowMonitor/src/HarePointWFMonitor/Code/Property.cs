/*
 * Holds one named string setting as a serializable pair; XmlSerializer writes its name and value
 * as XML attributes of the element rather than as child elements.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using DevExpress.Web.ASPxCallbackPanel;
using HarePoint.WorkflowMonitor.LicensingWFM;

namespace HarePoint.WorkflowMonitor
{
    #region Propery class
    /// <summary>
    /// Class for keep properties
    /// </summary>
    [Serializable]
    public class Property
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string Value { get; set; }

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create instances while reading
        /// XML.
        /// </summary>
        public Property()
        { 
        }
        public Property(string name, string value)
        {
            Name = name;
            Value = value;
        }

    }
    #endregion
}
