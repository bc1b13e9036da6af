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
        Calculated = 17,
        User = 20
    }

    public class SPField
    {
        internal readonly FieldData Data;

        internal SPField(FieldData data)
        {
            Data = data;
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

        internal virtual void Store()
        {
        }

        internal static SPField Create(FieldData data)
        {
            switch (data.Type)
            {
                case SPFieldType.Choice:
                    return new SPFieldChoice(data);
                case SPFieldType.Calculated:
                    return new SPFieldCalculated(data);
                default:
                    return new SPField(data);
            }
        }
    }

    public class SPFieldChoice : SPField
    {
        private readonly StringCollection choices = new StringCollection();

        private string defaultValue;

        internal SPFieldChoice(FieldData data)
            : base(data)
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
        internal SPFieldCalculated(FieldData data)
            : base(data)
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

    /// <summary>The fields of a list or content type; found by display name, internal name or id.</summary>
    public class SPFieldCollection : IEnumerable<SPField>
    {
        private readonly List<FieldData> fields;

        internal SPFieldCollection(List<FieldData> fields)
        {
            this.fields = fields;
        }

        public int Count
        {
            get { return fields.Count; }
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

                return SPField.Create(data);
            }
        }

        public SPField this[Guid id]
        {
            get { return SPField.Create(fields.First(f => f.Id == id)); }
        }

        public bool ContainsField(string name)
        {
            return Find(name) != null;
        }

        public SPField GetField(string strName)
        {
            FieldData data = Find(strName);
            if (data == null)
            {
                throw new ArgumentException(string.Format("Field '{0}' not found.", strName));
            }

            return SPField.Create(data);
        }

        public IEnumerator<SPField> GetEnumerator()
        {
            return fields.Select(SPField.Create).ToList().GetEnumerator();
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

        public int LookupId { get; private set; }

        public string LookupValue { get; private set; }

        public override string ToString()
        {
            return LookupId + ";#" + LookupValue;
        }
    }

    /// <summary>Lookup values, "id;#value;#id;#value".</summary>
    public class SPFieldLookupValueCollection : List<SPFieldLookupValue>
    {
        public SPFieldLookupValueCollection(string fieldValue)
        {
            string[] parts = (fieldValue ?? string.Empty).Split(new[] { ";#" }, StringSplitOptions.None);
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
