using System.Collections.Generic;
using System.Xml.Linq;

namespace HarePoint.UserCatalog
{
    /// <summary>The catalog's properties by their internal id; the default set is read from the XML of UserCatalogRes.xmlProperties.</summary>
    public class PropertyCollection
    {
        private readonly Dictionary<string, Property> properties = new Dictionary<string, Property>();

        public Property this[string propertyInternalID]
        {
            get
            {
                Property property;
                return properties.TryGetValue(propertyInternalID, out property) ? property : null;
            }
        }

        public IEnumerable<Property> Values
        {
            get { return properties.Values; }
        }

        public void Add(Property property)
        {
            properties[property.PropertyInternalID] = property;
        }

        /// <summary>Adds the properties of the XML: &lt;Properties&gt;&lt;Property DisplayName= PropertyInternalID= PropertyType= PropertyName= NameAdditionalProperty= /&gt;…</summary>
        public void Deserialize(string xml)
        {
            foreach (XElement element in XElement.Parse(xml).Elements("Property"))
            {
                Add(new Property
                {
                    DisplayName = (string)element.Attribute("DisplayName"),
                    PropertyInternalID = (string)element.Attribute("PropertyInternalID"),
                    PropertyType = (string)element.Attribute("PropertyType"),
                    PropertyName = (string)element.Attribute("PropertyName"),
                    NameAdditionalProperty = (string)element.Attribute("NameAdditionalProperty") ?? "None"
                });
            }
        }
    }
}
