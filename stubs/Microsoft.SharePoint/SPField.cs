// Stand-in for SharePoint's fields and field values. Not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Microsoft.SharePoint
{
    public enum SPFieldType
    {
        Invalid = 0,
        Integer = 1,
        Text = 2,
        Note = 3,
        DateTime = 4,
        Counter = 5,
        Choice = 6,
        Lookup = 7,
        Boolean = 8,
        Number = 9,
        Guid = 14,
        Calculated = 17,
        User = 20
    }

    public enum SPRelationshipDeleteBehavior
    {
        None,
        Cascade,
        Restrict
    }

    public class SPField
    {
        internal readonly FieldData Data;

        internal SPField(FieldData data, SPList list)
        {
            Data = data;
            ParentList = list;
        }

        public SPList ParentList { get; private set; }

        public bool CanBeDisplayedInEditForm
        {
            get { return !Hidden && !ReadOnlyField; }
        }

        public bool ReadOnlyField
        {
            get { return Data.ReadOnly || Data.Type == SPFieldType.Counter || Data.Type == SPFieldType.Calculated; }
        }

        /// <summary>The field's definition as CAML; setting it redefines the field.</summary>
        public string SchemaXml
        {
            get
            {
                return new System.Xml.Linq.XElement(
                    "Field",
                    new System.Xml.Linq.XAttribute("ID", Data.Id.ToString("B")),
                    new System.Xml.Linq.XAttribute("Name", Data.InternalName),
                    new System.Xml.Linq.XAttribute("DisplayName", Data.Title),
                    new System.Xml.Linq.XAttribute("Type", Data.Type + (Data.AllowMultipleValues ? "Multi" : string.Empty))).ToString();
            }

            set
            {
                FieldData parsed = FieldData.FromXml(System.Xml.Linq.XElement.Parse(value));
                Data.InternalName = parsed.InternalName;
                Data.Title = parsed.Title;
                Data.Type = parsed.Type;
                Data.AllowMultipleValues = parsed.AllowMultipleValues;
                Data.ReadOnly = parsed.ReadOnly;
            }
        }

        public Guid Id
        {
            get { return Data.Id; }
        }

        public string Title
        {
            get { return Data.Title; }
        }

        public string InternalName
        {
            get { return Data.InternalName; }
        }

        public string StaticName
        {
            get { return Data.InternalName; }
        }

        public SPFieldType Type
        {
            get { return Data.Type; }
        }

        public bool Hidden
        {
            get { return Data.Hidden; }
        }

        /// <summary>The type of the values the field holds.</summary>
        public Type FieldValueType
        {
            get
            {
                switch (Data.Type)
                {
                    case SPFieldType.Integer:
                    case SPFieldType.Counter:
                        return typeof(int);
                    case SPFieldType.Number:
                        return typeof(double);
                    case SPFieldType.DateTime:
                        return typeof(DateTime);
                    case SPFieldType.Boolean:
                        return typeof(bool);
                    case SPFieldType.Lookup:
                    case SPFieldType.User:
                        return typeof(SPFieldLookupValue);
                    default:
                        return typeof(string);
                }
            }
        }

        /// <summary>The value of the field's type that the text stands for.</summary>
        public virtual object GetFieldValue(string value)
        {
            switch (Data.Type)
            {
                case SPFieldType.Integer:
                case SPFieldType.Counter:
                    return int.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                case SPFieldType.Number:
                    return double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                case SPFieldType.DateTime:
                    return DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                case SPFieldType.Boolean:
                    return value == "1" || string.Equals(value, "TRUE", StringComparison.OrdinalIgnoreCase);
                default:
                    return value;
            }
        }

        public virtual string GetFieldValueAsText(object value)
        {
            return value == null ? string.Empty : Convert.ToString(value);
        }

        public virtual string GetFieldValueAsHtml(object value)
        {
            return System.Web.HttpUtility.HtmlEncode(GetFieldValueAsText(value));
        }

        /// <summary>Saves the field's settings.</summary>
        public void Update()
        {
            lock (FarmData.Current.SyncRoot)
            {
                Store();
            }
        }

        public void Update(bool pushChangesToLists)
        {
            Update();
        }

        public void Delete()
        {
            lock (FarmData.Current.SyncRoot)
            {
                ParentList.Data.Fields.Remove(Data);
            }
        }

        internal virtual void Store()
        {
        }

        internal static SPField Create(FieldData data, SPList list)
        {
            switch (data.Type)
            {
                case SPFieldType.Choice:
                    return new SPFieldChoice(data, list);
                case SPFieldType.Calculated:
                    return new SPFieldCalculated(data, list);
                case SPFieldType.Lookup:
                    return new SPFieldLookup(data, list);
                case SPFieldType.User:
                    return new SPFieldUser(data, list);
                default:
                    return new SPField(data, list);
            }
        }
    }

    public class SPFieldChoice : SPField
    {
        private readonly StringCollection choices = new StringCollection();

        private string defaultValue;

        internal SPFieldChoice(FieldData data, SPList list)
            : base(data, list)
        {
            choices.AddRange(data.Choices.ToArray());
            defaultValue = data.DefaultValue;
        }

        public StringCollection Choices
        {
            get { return choices; }
        }

        public string DefaultValue
        {
            get { return defaultValue; }
            set { defaultValue = value; }
        }

        internal override void Store()
        {
            Data.Choices = choices.Cast<string>().ToList();
            Data.DefaultValue = defaultValue;
        }
    }

    public class SPFieldCalculated : SPField
    {
        internal SPFieldCalculated(FieldData data, SPList list)
            : base(data, list)
        {
        }

        /// <summary>A calculated value is stored as "type;#value".</summary>
        public override string GetFieldValueAsText(object value)
        {
            string text = Convert.ToString(value);
            int split = text.IndexOf(";#", StringComparison.Ordinal);
            return split < 0 ? text : text.Substring(split + 2);
        }
    }

    /// <summary>A lookup field: its values are items of another list, "id;#title".</summary>
    public class SPFieldLookup : SPField
    {
        internal SPFieldLookup(FieldData data, SPList list)
            : base(data, list)
        {
        }

        /// <summary>The id of the list looked up, "{guid}".</summary>
        public string LookupList
        {
            get { return Data.LookupList; }
            set { Data.LookupList = value; }
        }

        public bool AllowMultipleValues
        {
            get { return Data.AllowMultipleValues; }
        }

        public SPRelationshipDeleteBehavior RelationshipDeleteBehavior
        {
            get { return (SPRelationshipDeleteBehavior)Data.RelationshipDeleteBehavior; }
            set { Data.RelationshipDeleteBehavior = (int)value; }
        }

        public string DefaultValue
        {
            get { return Data.DefaultValue; }
            set { Data.DefaultValue = value; }
        }

        public override object GetFieldValue(string value)
        {
            return AllowMultipleValues ? (object)new SPFieldLookupValueCollection(value) : new SPFieldLookupValue(value);
        }
    }

    public class SPFieldUser : SPFieldLookup
    {
        internal SPFieldUser(FieldData data, SPList list)
            : base(data, list)
        {
        }
    }

    /// <summary>The fields of a list or content type; found by display name, internal name or id.</summary>
    public class SPFieldCollection : IEnumerable<SPField>
    {
        private readonly List<FieldData> fields;
        private readonly SPList list;

        internal SPFieldCollection(List<FieldData> fields, SPList list)
        {
            this.fields = fields;
            this.list = list;
        }

        public SPField this[string displayName]
        {
            get
            {
                FieldData data = fields.FirstOrDefault(f => f.Title == displayName);
                if (data == null)
                {
                    throw new ArgumentException(string.Format("Value does not fall within the expected range. Field '{0}' not found.", displayName));
                }

                return SPField.Create(data, list);
            }
        }

        public SPField this[Guid id]
        {
            get { return SPField.Create(fields.First(f => f.Id == id), list); }
        }

        public bool ContainsField(string name)
        {
            return Find(name) != null;
        }

        public bool Contains(Guid id)
        {
            return fields.Any(f => f.Id == id);
        }

        public SPField GetFieldByInternalName(string strName)
        {
            FieldData data = fields.FirstOrDefault(f => f.InternalName == strName);
            if (data == null)
            {
                throw new ArgumentException(string.Format("Field '{0}' not found.", strName));
            }

            return SPField.Create(data, list);
        }

        /// <summary>Adds a field of the type; returns its internal name.</summary>
        public string Add(string strDisplayName, SPFieldType type, bool bRequired)
        {
            FieldData field = new FieldData { InternalName = strDisplayName.Replace(" ", string.Empty), Title = strDisplayName, Type = type };
            lock (FarmData.Current.SyncRoot)
            {
                fields.Add(field);
            }

            return field.InternalName;
        }

        /// <summary>Adds the field its CAML defines; returns its internal name.</summary>
        public string AddFieldAsXml(string strXml)
        {
            FieldData field = FieldData.FromXml(System.Xml.Linq.XElement.Parse(strXml));
            lock (FarmData.Current.SyncRoot)
            {
                fields.Add(field);
            }

            return field.InternalName;
        }

        public SPField GetField(string strName)
        {
            FieldData data = Find(strName);
            if (data == null)
            {
                throw new ArgumentException(string.Format("Field '{0}' not found.", strName));
            }

            return SPField.Create(data, list);
        }

        public IEnumerator<SPField> GetEnumerator()
        {
            return fields.Select(f => SPField.Create(f, list)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal FieldData Find(string name)
        {
            return fields.FirstOrDefault(f => string.Equals(f.InternalName, name, StringComparison.OrdinalIgnoreCase))
                ?? fields.FirstOrDefault(f => string.Equals(f.Title, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>A lookup value, "id;#value".</summary>
    public class SPFieldLookupValue
    {
        public SPFieldLookupValue()
        {
        }

        public SPFieldLookupValue(string fieldValue)
        {
            int split = fieldValue == null ? -1 : fieldValue.IndexOf(";#", StringComparison.Ordinal);
            int id;
            if (split < 0 || !int.TryParse(fieldValue.Substring(0, split), out id))
            {
                throw new ArgumentException("Invalid lookup value: " + fieldValue);
            }

            LookupId = id;
            LookupValue = fieldValue.Substring(split + 2);
        }

        public SPFieldLookupValue(int lookupId, string lookupValue)
        {
            LookupId = lookupId;
            LookupValue = lookupValue;
        }

        public int LookupId { get; set; }

        public string LookupValue { get; private set; }

        public override string ToString()
        {
            return LookupId + ";#" + LookupValue;
        }
    }

    public class SPFieldUserValue : SPFieldLookupValue
    {
        private readonly SPWeb web;

        public SPFieldUserValue(SPWeb web, int lookupId, string lookupValue)
            : base(lookupId, lookupValue)
        {
            this.web = web;
        }

        public SPFieldUserValue(SPWeb web, string fieldValue)
            : base(fieldValue)
        {
            this.web = web;
        }

        /// <summary>The site user of the value, or null.</summary>
        public SPUser User
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    UserData user = web.Site.Data.Users.FirstOrDefault(u => u.Id == LookupId);
                    return user == null ? null : new SPUser(user, web);
                }
            }
        }
    }

    /// <summary>The values of a multiple-choice (or multiple lookup) field: ";#a;#b;#".</summary>
    public class SPFieldMultiChoiceValue
    {
        private readonly List<string> values = new List<string>();

        public SPFieldMultiChoiceValue()
        {
        }

        public int Count
        {
            get { return values.Count; }
        }

        public string this[int index]
        {
            get { return values[index]; }
        }

        public void Add(string value)
        {
            values.Add(value);
        }

        public override string ToString()
        {
            return values.Count == 0 ? string.Empty : ";#" + string.Join(";#", values) + ";#";
        }
    }

    /// <summary>Lookup values, "id;#value;#id;#value".</summary>
    public class SPFieldLookupValueCollection : List<SPFieldLookupValue>
    {
        public SPFieldLookupValueCollection()
        {
        }

        /// <summary>The values of "id;#value;#id;#value" (a leading and a trailing ";#" are allowed).</summary>
        public SPFieldLookupValueCollection(string fieldValue)
        {
            string text = fieldValue ?? string.Empty;
            text = text.StartsWith(";#", StringComparison.Ordinal) ? text.Substring(2) : text;
            text = text.EndsWith(";#", StringComparison.Ordinal) ? text.Substring(0, text.Length - 2) : text;
            string[] parts = text.Split(new[] { ";#" }, StringSplitOptions.None);
            for (int i = 0; i + 1 < parts.Length; i += 2)
            {
                Add(new SPFieldLookupValue(int.Parse(parts[i]), parts[i + 1]));
            }
        }

        public override string ToString()
        {
            return string.Join(";#", this.Select(v => v.ToString()));
        }
    }
}
