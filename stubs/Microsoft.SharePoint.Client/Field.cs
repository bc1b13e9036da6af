// Stand-in for SharePoint's client object model (CSOM): fields (site and list columns). Not the real product.
using System;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>A field, resolved to the server stand-in's SPField.</summary>
    public class Field : ClientObject
    {
        internal Field(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public Guid Id
        {
            get { return Read<SPField>().Id; }
        }

        public string Title
        {
            get { return GetValue("Title", () => Read<SPField>().Title); }
            set { SetValue("Title", value, v => Server<SPField>().Title = v); }
        }

        public string InternalName
        {
            get { return Read<SPField>().InternalName; }
        }

        public string StaticName
        {
            get { return Read<SPField>().StaticName; }
        }

        public string SchemaXml
        {
            get { return Read<SPField>().SchemaXml; }
        }

        public FieldType FieldTypeKind
        {
            get { return (FieldType)(int)Read<SPField>().Type; }
        }

        public string TypeAsString
        {
            get { return (string)System.Xml.Linq.XElement.Parse(Read<SPField>().SchemaXml).Attribute("Type"); }
        }

        public bool Hidden
        {
            get { return Read<SPField>().Hidden; }
        }

        public bool ReadOnlyField
        {
            get { return Read<SPField>().ReadOnlyField; }
        }

        public bool Required
        {
            get { return GetValue("Required", () => Read<SPField>().Required); }
            set { SetValue("Required", value, v => { }); }
        }

        public string Description
        {
            get { return Attribute("Description"); }
        }

        public string DefaultValue
        {
            get { return GetValue("DefaultValue", () => ElementText("Default")); }
            set { SetValue("DefaultValue", value, v => { }); }
        }

        public string Group
        {
            get { return Attribute("Group"); }
        }

        public string Scope
        {
            get
            {
                SPField field = Read<SPField>();
                return field.ParentList == null ? null : field.ParentList.RootFolder.ServerRelativeUrl;
            }
        }

        public bool FromBaseType
        {
            get { return string.Equals(Attribute("FromBaseType"), "TRUE", StringComparison.OrdinalIgnoreCase); }
        }

        public bool Sortable
        {
            get { return !string.Equals(Attribute("Sortable"), "FALSE", StringComparison.OrdinalIgnoreCase); }
        }

        public bool Filterable
        {
            get { return !string.Equals(Attribute("Filterable"), "FALSE", StringComparison.OrdinalIgnoreCase); }
        }

        public bool EnforceUniqueValues
        {
            get { return string.Equals(Attribute("EnforceUniqueValues"), "TRUE", StringComparison.OrdinalIgnoreCase); }
        }

        public string ValidationFormula
        {
            get { return GetLocal<string>("ValidationFormula", null) ?? Attribute("ValidationFormula") ?? ElementText("Validation"); }
            set { SetLocal("ValidationFormula", value); }
        }

        public string ValidationMessage
        {
            get { return Attribute("ValidationMessage"); }
        }

        /// <summary>Writes the properties set on the field.</summary>
        public void Update()
        {
            Action apply = TakePendingValues();
            AddAction(() =>
            {
                apply();
                Server<SPField>().Update();
            });
        }

        public void DeleteObject()
        {
            AddAction(() => Server<SPField>().Delete());
        }

        private string Attribute(string name)
        {
            return (string)System.Xml.Linq.XElement.Parse(Read<SPField>().SchemaXml).Attribute(name);
        }

        private string ElementText(string name)
        {
            var element = System.Xml.Linq.XElement.Parse(Read<SPField>().SchemaXml).Elements().FirstOrDefault(e => e.Name.LocalName == name);
            return element == null ? null : element.Value;
        }
    }

    /// <summary>A lookup field.</summary>
    public class FieldLookup : Field
    {
        internal FieldLookup(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public string LookupList
        {
            get { return Read<SPFieldLookup>().LookupList; }
        }

        public string LookupField
        {
            get { return Read<SPFieldLookup>().LookupField; }
        }

        public bool AllowMultipleValues
        {
            get { return Read<SPFieldLookup>().AllowMultipleValues; }
        }
    }

    /// <summary>The fields of a web or list.</summary>
    public class FieldCollection : ClientObjectCollection<Field>
    {
        internal FieldCollection(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        /// <summary>The field with the id; a missing field is an error when loaded.</summary>
        public Field GetById(Guid id)
        {
            return new Field(Context, () => Find(Server<System.Collections.IEnumerable>(), id));
        }

        /// <summary>The field with the internal name or title; a missing field is an error when loaded.</summary>
        public Field GetByInternalNameOrTitle(string strName)
        {
            return new Field(Context, () => Find(Server<System.Collections.IEnumerable>(), strName));
        }

        public Field GetByTitle(string title)
        {
            return GetByInternalNameOrTitle(title);
        }

        /// <summary>Where a field added goes, when not to the collection itself (a web's own site columns).</summary>
        internal Func<SPFieldCollection> AddTo { get; set; }

        /// <summary>Adds a field from its schema XML; one of an id or internal name the collection has is a duplicate.</summary>
        public Field AddFieldAsXml(string schemaXml, bool addToDefaultView, AddFieldOptions options)
        {
            var field = new Field(Context, null);
            AddAction(() =>
            {
                SPFieldCollection fields = AddTo != null ? AddTo() : Server<SPFieldCollection>();
                System.Xml.Linq.XElement schema = System.Xml.Linq.XElement.Parse(schemaXml);
                string added = (string)schema.Attribute("StaticName") ?? (string)schema.Attribute("Name");
                SPField duplicate = Server<System.Collections.IEnumerable>().Cast<SPField>().FirstOrDefault(f => (schema.Attribute("ID") != null && f.Id == new Guid((string)schema.Attribute("ID"))) || string.Equals(f.InternalName, added, StringComparison.OrdinalIgnoreCase));
                if (duplicate != null)
                {
                    throw new ServerException(string.Format("A duplicate field name \"{0}\" was found.", duplicate.InternalName), -2130575340, "Microsoft.SharePoint.SPException");
                }

                System.Xml.Linq.XElement formula = schema.Element("Formula");
                if (formula != null && System.Text.RegularExpressions.Regex.Matches(System.Text.RegularExpressions.Regex.Replace(formula.Value, "\"[^\"]*\"", string.Empty), "\\[([^\\]]+)\\]").Cast<System.Text.RegularExpressions.Match>()
                    .Any(m => !Server<System.Collections.IEnumerable>().Cast<SPField>().Any(f => string.Equals(f.Title, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase) || string.Equals(f.InternalName, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase))))
                {
                    throw new ServerException("The formula refers to a column that does not exist.  Check the formula for spelling mistakes or change the non-existing column to an existing column.", -2146232832, "Microsoft.SharePoint.SPException");
                }

                string name = fields.AddFieldAsXml(schemaXml);
                field.SetResolver(() => Find(Server<System.Collections.IEnumerable>(), name));
            });
            return field;
        }

        protected internal override Field CreateItem(object serverItem)
        {
            Guid id = ((SPField)serverItem).Id;
            return serverItem is SPFieldLookup
                ? new FieldLookup(Context, () => Find(Server<System.Collections.IEnumerable>(), id))
                : new Field(Context, () => Find(Server<System.Collections.IEnumerable>(), id));
        }

        private static SPField Find(System.Collections.IEnumerable fields, Guid id)
        {
            SPField field = fields.Cast<SPField>().FirstOrDefault(f => f.Id == id);
            if (field == null)
            {
                throw new ArgumentException("Invalid field name. {" + id + "}");
            }

            return field;
        }

        private static SPField Find(System.Collections.IEnumerable fields, string name)
        {
            SPField field = fields.Cast<SPField>().FirstOrDefault(f => string.Equals(f.InternalName, name, StringComparison.OrdinalIgnoreCase))
                ?? fields.Cast<SPField>().FirstOrDefault(f => string.Equals(f.Title, name, StringComparison.OrdinalIgnoreCase));
            if (field == null)
            {
                throw new ArgumentException(string.Format("Column '{0}' does not exist. It may have been deleted by another user.", name));
            }

            return field;
        }
    }
}
