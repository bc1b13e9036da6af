// Stand-in for SharePoint's field type definitions: the FieldType elements of TEMPLATE/XML/fldtypes*.xml, which
// name each custom field type's parent type and class. Not the real product.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>A custom field type: its TypeName, ParentType and FieldTypeClass ("Namespace.Class, Assembly").</summary>
    internal class SPFieldTypeDefinition
    {
        private static List<SPFieldTypeDefinition> all;

        private SPFieldTypeDefinition(XElement fieldType)
        {
            Func<string, string> value = name => fieldType.Elements("Field").Where(f => (string)f.Attribute("Name") == name).Select(f => f.Value.Trim()).FirstOrDefault();
            TypeName = value("TypeName");
            ParentType = value("ParentType");
            FieldTypeClass = value("FieldTypeClass");
        }

        public string TypeName { get; private set; }

        /// <summary>The SharePoint type whose behaviour the field keeps (Text, Choice, ...).</summary>
        public string ParentType { get; private set; }

        public string FieldTypeClass { get; private set; }

        /// <summary>The custom field types of the host's TEMPLATE/XML/fldtypes*.xml, read once.</summary>
        private static List<SPFieldTypeDefinition> All
        {
            get
            {
                if (all == null)
                {
                    string folder = Path.Combine(FarmData.SetupPath, "TEMPLATE", "XML");
                    all = (Directory.Exists(folder) ? Directory.GetFiles(folder, "fldtypes*.xml") : new string[0])
                        .SelectMany(f => XElement.Load(f).Elements("FieldType"))
                        .Select(t => new SPFieldTypeDefinition(t))
                        .Where(t => t.TypeName != null && t.FieldTypeClass != null)
                        .ToList();
                }

                return all;
            }
        }

        /// <summary>The custom field type of the name; null for SharePoint's own types (SPFieldType) and unknown names.</summary>
        public static SPFieldTypeDefinition Find(string typeName)
        {
            SPFieldType own;
            return typeName == null || Enum.TryParse(typeName.Replace("Multi", string.Empty), true, out own) ? null : All.FirstOrDefault(t => t.TypeName == typeName);
        }

        /// <summary>The parent type of a custom field type; SharePoint's own types as they are.</summary>
        public static string BaseTypeName(string typeName)
        {
            SPFieldTypeDefinition custom = Find(typeName);
            return custom != null ? custom.ParentType : typeName;
        }

        /// <summary>The field's object of the type's class, made through its (SPFieldCollection, typeName, displayName) constructor, public or not.</summary>
        public SPField CreateField(SPFieldCollection fields, FieldData data)
        {
            return (SPField)Activator.CreateInstance(Type.GetType(FieldTypeClass, true), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { fields, TypeName, data.Title }, null);
        }
    }
}
