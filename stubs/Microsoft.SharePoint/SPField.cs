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
        Currency = 10,
        URL = 11,
        Guid = 14,
        MultiChoice = 15,
        Calculated = 17,
        User = 20
    }

    public enum SPRelationshipDeleteBehavior
    {
        None,
        Cascade,
        Restrict
    }

    /// <summary>The markup a rich text field allows.</summary>
    public enum SPRichTextMode
    {
        Compatible = 0,
        FullHtml = 1
    }

    public class SPField
    {
        internal readonly FieldData Data;
        private FieldData changes;

        /// <summary>The field being made by Create, for the constructor of its custom field type's class.</summary>
        [ThreadStatic]
        private static FieldData loading;

        internal SPField(FieldData data, SPList list)
        {
            Data = data;
            ParentList = list;
        }

        /// <summary>The field of the collection with the internal name (a custom field type's constructor).</summary>
        public SPField(SPFieldCollection fields, string fieldName)
        {
            Data = fields.Find(fieldName) ?? throw new ArgumentException(string.Format("Field '{0}' not found.", fieldName));
            ParentList = fields.List;
        }

        /// <summary>A field of the type (a custom field type's constructor): the field being loaded, else a new one.</summary>
        public SPField(SPFieldCollection fields, string typeName, string displayName)
        {
            Data = loading ?? FieldData.FromXml(new System.Xml.Linq.XElement("Field", new System.Xml.Linq.XAttribute("Name", displayName.Replace(" ", string.Empty)), new System.Xml.Linq.XAttribute("DisplayName", displayName), new System.Xml.Linq.XAttribute("Type", typeName)));
            loading = null;
            ParentList = fields == null ? null : fields.List;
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

        /// <summary>
        /// The field's definition as CAML (its id, names, type, the other attributes and elements of the schema it was
        /// added with, a lookup's list and shown field, its choices and default); setting it redefines the field.
        /// </summary>
        public string SchemaXml
        {
            get
            {
                System.Xml.Linq.XElement schema = new System.Xml.Linq.XElement(
                    "Field",
                    new System.Xml.Linq.XAttribute("ID", Data.Id.ToString("B")),
                    new System.Xml.Linq.XAttribute("Name", Data.InternalName),
                    new System.Xml.Linq.XAttribute("DisplayName", Data.Title),
                    new System.Xml.Linq.XAttribute("Type", Data.TypeName ?? Data.Type + (Data.AllowMultipleValues ? "Multi" : string.Empty)));
                foreach (KeyValuePair<string, string> attribute in (Data.Attributes ?? new Dictionary<string, string>()).Where(a => schema.Attribute(a.Key) == null && a.Key != "xmlns" && System.Xml.XmlConvert.EncodeLocalName(a.Key) == a.Key))
                {
                    schema.Add(new System.Xml.Linq.XAttribute(attribute.Key, attribute.Value));
                }

                schema.SetAttributeValue("StaticName", Data.InternalName);
                schema.SetAttributeValue("List", Data.LookupList);
                schema.SetAttributeValue("ShowField", Data.LookupField);
                if (Data.Choices.Count > 0)
                {
                    schema.Add(new System.Xml.Linq.XElement("CHOICES", Data.Choices.Select(c => new System.Xml.Linq.XElement("CHOICE", c))));
                }

                if (Data.DefaultValue != null)
                {
                    schema.Add(new System.Xml.Linq.XElement("Default", Data.DefaultValue));
                }

                if (!string.IsNullOrEmpty(Data.Elements))
                {
                    schema.Add(System.Xml.Linq.XElement.Parse("<Field>" + Data.Elements + "</Field>").Nodes());
                }

                return schema.ToString();
            }

            set
            {
                FieldData parsed = FieldData.FromXml(System.Xml.Linq.XElement.Parse(value));
                Data.InternalName = parsed.InternalName;
                Data.Title = parsed.Title;
                Data.Type = parsed.Type;
                Data.TypeName = parsed.TypeName;
                Data.AllowMultipleValues = parsed.AllowMultipleValues;
                Data.ReadOnly = parsed.ReadOnly;
                Data.Attributes = parsed.Attributes;
                Data.Elements = parsed.Elements;
            }
        }

        public Guid Id
        {
            get { return Data.Id; }
        }

        /// <summary>The field's display name; Update saves it.</summary>
        public string Title
        {
            get { return Settings.Title; }
            set { Changes.Title = value; }
        }

        /// <summary>Whether the field must have a value (its schema's Required).</summary>
        public bool Required
        {
            get { return Settings.IsTrue("Required"); }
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

        /// <summary>Whether the display form shows the field (null: as its type decides); Update saves it.</summary>
        public bool? ShowInDisplayForm
        {
            get { return Settings.ShowInDisplayForm; }
            set { Changes.ShowInDisplayForm = value; }
        }

        public bool? ShowInNewForm
        {
            get { return Settings.ShowInNewForm; }
            set { Changes.ShowInNewForm = value; }
        }

        public bool? ShowInEditForm
        {
            get { return Settings.ShowInEditForm; }
            set { Changes.ShowInEditForm = value; }
        }

        public bool? ShowInViewForms
        {
            get { return Settings.ShowInViewForms; }
            set { Changes.ShowInViewForms = value; }
        }

        /// <summary>Whether views link the field's value to the item; Update saves it.</summary>
        public bool LinkToItem
        {
            get { return Settings.LinkToItem; }
            set { Changes.LinkToItem = value; }
        }

        /// <summary>The field's settings with the changes not saved yet.</summary>
        internal FieldData Settings
        {
            get { return changes ?? Data; }
        }

        /// <summary>The settings that setters change and Update saves.</summary>
        internal FieldData Changes
        {
            get { return changes ?? (changes = Data.Copy()); }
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

        /// <summary>Saves the field's settings, unless a list receiver cancels FieldUpdating.</summary>
        public void Update()
        {
            if (ParentList != null && !SPEventReceiverBase.Fire(ParentList, SPEventReceiverType.FieldUpdating, new SPListEventProperties(ParentList, this)))
            {
                return;
            }

            lock (FarmData.Current.SyncRoot)
            {
                if (changes != null)
                {
                    Data.ShowInDisplayForm = changes.ShowInDisplayForm;
                    Data.ShowInNewForm = changes.ShowInNewForm;
                    Data.ShowInEditForm = changes.ShowInEditForm;
                    Data.ShowInViewForms = changes.ShowInViewForms;
                    Data.LinkToItem = changes.LinkToItem;
                    Data.LookupField = changes.LookupField;
                    Data.AllowMultipleValues = changes.AllowMultipleValues;
                    Data.Title = changes.Title;
                    Data.Attributes = changes.Attributes;
                    changes = null;
                }

                Store();
            }
        }

        public void Update(bool pushChangesToLists)
        {
            Update();
        }

        /// <summary>Deletes the field from its list, unless a list receiver cancels FieldDeleting.</summary>
        public void Delete()
        {
            if (ParentList != null && !SPEventReceiverBase.Fire(ParentList, SPEventReceiverType.FieldDeleting, new SPListEventProperties(ParentList, this)))
            {
                return;
            }

            lock (FarmData.Current.SyncRoot)
            {
                ParentList.Data.Fields.Remove(Data);
            }
        }

        internal virtual void Store()
        {
        }

        /// <summary>The control that renders the field on SharePoint's list forms; null: the forms' plain text or choice control.</summary>
        public virtual WebControls.BaseFieldControl FieldRenderingControl
        {
            get { return null; }
        }

        /// <summary>The text the field stores for the value.</summary>
        public virtual string GetValidatedString(object value)
        {
            return value == null ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Called when the field has been added (custom field types).</summary>
        public virtual void OnAdded(SPAddFieldOptions op)
        {
        }

        /// <summary>Called after the field's settings page updated it (custom field types); Update does not call it.</summary>
        public virtual void OnUpdated()
        {
        }

        /// <summary>The field's object: its custom field type's class (TEMPLATE/XML/fldtypes_*.xml), else its type's.</summary>
        internal static SPField Create(FieldData data, SPList list)
        {
            SPFieldTypeDefinition custom = data.TypeName == null ? null : SPFieldTypeDefinition.Find(data.TypeName);
            if (custom != null)
            {
                loading = data;
                try
                {
                    return custom.CreateField(list == null ? null : list.Fields, data);
                }
                finally
                {
                    loading = null;
                }
            }

            switch (data.Type)
            {
                case SPFieldType.Choice:
                    return new SPFieldChoice(data, list);
                case SPFieldType.MultiChoice:
                    return new SPFieldMultiChoice(data, list);
                case SPFieldType.DateTime:
                    return new SPFieldDateTime(data, list);
                case SPFieldType.Number:
                case SPFieldType.Currency:
                    return new SPFieldNumber(data, list);
                case SPFieldType.Note:
                    return new SPFieldMultiLineText(data, list);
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

    /// <summary>A field of choices, several at once (the choice field is the one-value kind).</summary>
    public class SPFieldMultiChoice : SPField
    {
        private readonly StringCollection choices = new StringCollection();

        internal SPFieldMultiChoice(FieldData data, SPList list)
            : base(data, list)
        {
            choices.AddRange(Data.Choices.ToArray());
        }

        public SPFieldMultiChoice(SPFieldCollection fields, string fieldName)
            : base(fields, fieldName)
        {
            choices.AddRange(Data.Choices.ToArray());
        }

        public SPFieldMultiChoice(SPFieldCollection fields, string typeName, string displayName)
            : base(fields, typeName, displayName)
        {
            choices.AddRange(Data.Choices.ToArray());
        }

        public StringCollection Choices
        {
            get { return choices; }
        }

        /// <summary>Whether values other than the choices are allowed (FillInChoice); Update saves it.</summary>
        public bool FillInChoice
        {
            get { return Settings.IsTrue("FillInChoice"); }
            set { Changes.SetAttribute("FillInChoice", value ? "TRUE" : "FALSE"); }
        }

        internal override void Store()
        {
            Data.Choices = choices.Cast<string>().ToList();
        }
    }

    public class SPFieldChoice : SPFieldMultiChoice
    {
        private string defaultValue;

        internal SPFieldChoice(FieldData data, SPList list)
            : base(data, list)
        {
            defaultValue = Data.DefaultValue;
        }

        public SPFieldChoice(SPFieldCollection fields, string fieldName)
            : base(fields, fieldName)
        {
            defaultValue = Data.DefaultValue;
        }

        public SPFieldChoice(SPFieldCollection fields, string typeName, string displayName)
            : base(fields, typeName, displayName)
        {
            defaultValue = Data.DefaultValue;
        }

        public virtual string DefaultValue
        {
            get { return defaultValue; }
            set { defaultValue = value; }
        }

        internal override void Store()
        {
            base.Store();
            Data.DefaultValue = defaultValue;
        }
    }

    public enum SPDateTimeFieldFormatType
    {
        DateOnly = 0,
        DateTime = 1
    }

    /// <summary>A date and time field: its schema's Format and CalType.</summary>
    public class SPFieldDateTime : SPField
    {
        internal SPFieldDateTime(FieldData data, SPList list)
            : base(data, list)
        {
        }

        public SPDateTimeFieldFormatType DisplayFormat
        {
            get { return string.Equals(Settings.Attribute("Format"), "DateOnly", StringComparison.OrdinalIgnoreCase) ? SPDateTimeFieldFormatType.DateOnly : SPDateTimeFieldFormatType.DateTime; }
        }

        public SPCalendarType CalendarType
        {
            get
            {
                int calendar;
                return int.TryParse(Settings.Attribute("CalType"), out calendar) && calendar != 0 ? (SPCalendarType)calendar : SPCalendarType.Gregorian;
            }
        }
    }

    /// <summary>A number field: its schema's Min and Max.</summary>
    public class SPFieldNumber : SPField
    {
        internal SPFieldNumber(FieldData data, SPList list)
            : base(data, list)
        {
        }

        /// <summary>The least value allowed; double.MinValue where none is set.</summary>
        public double MinimumValue
        {
            get { return Number("Min", double.MinValue); }
        }

        /// <summary>The greatest value allowed; double.MaxValue where none is set.</summary>
        public double MaximumValue
        {
            get { return Number("Max", double.MaxValue); }
        }

        private double Number(string attribute, double none)
        {
            double value;
            return double.TryParse(Settings.Attribute(attribute), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) ? value : none;
        }
    }

    /// <summary>A multiple lines of text field: its schema's RichText, RichTextMode and AllowHyperlink.</summary>
    public class SPFieldMultiLineText : SPField
    {
        internal SPFieldMultiLineText(FieldData data, SPList list)
            : base(data, list)
        {
        }

        public bool AllowHyperlink
        {
            get { return Settings.IsTrue("AllowHyperlink"); }
        }

        public bool RichText
        {
            get { return Settings.IsTrue("RichText"); }
        }

        public SPRichTextMode RichTextMode
        {
            get { return string.Equals(Settings.Attribute("RichTextMode"), "FullHtml", StringComparison.OrdinalIgnoreCase) ? SPRichTextMode.FullHtml : SPRichTextMode.Compatible; }
        }
    }

    /// <summary>A single line of text (custom field types derive from it).</summary>
    public class SPFieldText : SPField
    {
        public SPFieldText(SPFieldCollection fields, string fieldName)
            : base(fields, fieldName)
        {
        }

        public SPFieldText(SPFieldCollection fields, string typeName, string displayName)
            : base(fields, typeName, displayName)
        {
        }
    }

    /// <summary>How a field is added (a custom field type's OnAdded is told).</summary>
    [Flags]
    public enum SPAddFieldOptions
    {
        Default = 0,
        AddToDefaultContentType = 1,
        AddToNoContentType = 2,
        AddToAllContentTypes = 4,
        AddFieldInternalNameHint = 8,
        AddFieldToDefaultView = 16,
        AddFieldCheckDisplayName = 32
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

        /// <summary>The field of the collection with the internal name (a custom field type's constructor).</summary>
        public SPFieldLookup(SPFieldCollection fields, string fieldName)
            : base(fields, fieldName)
        {
        }

        /// <summary>A field of the type (a custom field type's constructor).</summary>
        public SPFieldLookup(SPFieldCollection fields, string typeName, string displayName)
            : base(fields, typeName, displayName)
        {
        }

        /// <summary>The id of the list looked up, "{guid}".</summary>
        public string LookupList
        {
            get { return Data.LookupList; }
            set { Data.LookupList = value; }
        }

        /// <summary>The internal name of the looked-up list's field that the lookup shows; Update saves it.</summary>
        public string LookupField
        {
            get { return Settings.LookupField ?? "Title"; }
            set { Changes.LookupField = value; }
        }

        /// <summary>Whether the field holds several items (an SPFieldLookupValueCollection); Update saves it.</summary>
        public bool AllowMultipleValues
        {
            get { return Settings.AllowMultipleValues; }
            set { Changes.AllowMultipleValues = value; }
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

        /// <summary>The user (or users) of the text "id;#name".</summary>
        public override object GetFieldValue(string value)
        {
            SPWeb web = ParentList != null ? ParentList.ParentWeb : SPContext.Current != null ? SPContext.Current.Web : null;
            return AllowMultipleValues ? (object)new SPFieldUserValueCollection(web, value) : new SPFieldUserValue(web, value);
        }

        /// <summary>Whether groups may be chosen besides people (the schema's UserSelectionMode).</summary>
        public SPFieldUserSelectionMode SelectionMode
        {
            get { return string.Equals(Settings.Attribute("UserSelectionMode"), "PeopleAndGroups", StringComparison.OrdinalIgnoreCase) || Settings.Attribute("UserSelectionMode") == "1" ? SPFieldUserSelectionMode.PeopleAndGroups : SPFieldUserSelectionMode.PeopleOnly; }
        }

        /// <summary>The id of the site group people are chosen from; 0 for all users (the schema's UserSelectionScope).</summary>
        public int SelectionGroup
        {
            get
            {
                int group;
                return int.TryParse(Settings.Attribute("UserSelectionScope"), out group) ? group : 0;
            }
        }
    }

    public enum SPFieldUserSelectionMode
    {
        PeopleOnly = 0,
        PeopleAndGroups = 1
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

        internal SPList List
        {
            get { return list; }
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
            if (bRequired)
            {
                field.SetAttribute("Required", "TRUE");
            }

            return AddField(field);
        }

        /// <summary>Adds the field its CAML defines; returns its internal name.</summary>
        public string AddFieldAsXml(string strXml)
        {
            FieldData field = FieldData.FromXml(System.Xml.Linq.XElement.Parse(strXml));
            return AddField(field);
        }

        /// <summary>Adds a lookup of the list's items (showing their Title) to the list; returns its internal name.</summary>
        public string AddLookup(string displayName, Guid lookupListId, Guid lookupWebId, bool bRequired)
        {
            FieldData field = new FieldData { InternalName = displayName.Replace(" ", string.Empty), Title = displayName, Type = SPFieldType.Lookup, LookupList = lookupListId.ToString("B"), LookupField = "Title" };
            return AddField(field);
        }

        /// <summary>The field with the static name, or null.</summary>
        public SPField TryGetFieldByStaticName(string staticName)
        {
            FieldData data = fields.FirstOrDefault(f => f.InternalName == staticName);
            return data == null ? null : SPField.Create(data, list);
        }

        /// <summary>Adds the field, unless a receiver of the list cancels FieldAdding; returns its internal name.</summary>
        private string AddField(FieldData field)
        {
            if (list == null || SPEventReceiverBase.Fire(list, SPEventReceiverType.FieldAdding, new SPListEventProperties(list, SPField.Create(field, list))))
            {
                lock (FarmData.Current.SyncRoot)
                {
                    fields.Add(field);
                }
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

        /// <summary>The values of ";#a;#b;#".</summary>
        public SPFieldMultiChoiceValue(string fieldValue)
        {
            values.AddRange((fieldValue ?? string.Empty).Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries));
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

    /// <summary>The users of a multiple user field, "id;#name;#id;#name".</summary>
    public class SPFieldUserValueCollection : List<SPFieldUserValue>
    {
        public SPFieldUserValueCollection()
        {
        }

        public SPFieldUserValueCollection(SPWeb web, string fieldValue)
        {
            AddRange(new SPFieldLookupValueCollection(fieldValue).Select(v => new SPFieldUserValue(web, v.LookupId, v.LookupValue)));
        }

        public override string ToString()
        {
            return string.Join(";#", this.Select(v => v.ToString()));
        }
    }

    /// <summary>A hyperlink or picture value, "url, description" (a comma of the URL doubled).</summary>
    public class SPFieldUrlValue
    {
        public SPFieldUrlValue()
        {
        }

        public SPFieldUrlValue(string fieldValue)
        {
            string text = fieldValue ?? string.Empty;
            int split = 0;
            while ((split = text.IndexOf(", ", split, StringComparison.Ordinal)) > 0 && text[split - 1] == ',')
            {
                split += 2;
            }

            Url = (split < 0 ? text : text.Substring(0, split)).Replace(",,", ",");
            Description = split < 0 ? null : text.Substring(split + 2);
        }

        public string Url { get; set; }

        public string Description { get; set; }

        public override string ToString()
        {
            return (Url ?? string.Empty).Replace(",", ",,") + ", " + (Description ?? string.Empty);
        }
    }
}
