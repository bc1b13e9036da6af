// Stand-in for SharePoint's lists, list templates and items over the in-memory FarmData; item updates write the
// list's change log, which the alert engine and GetChanges read. Not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPBaseType
    {
        GenericList = 0,
        DocumentLibrary = 1,
        DiscussionBoard = 3
    }

    /// <summary>A list template: SharePoint's own (TEMPLATE/XML/basesite.xml) or an active feature's ListTemplate element.</summary>
    public class SPListTemplate
    {
        internal SPListTemplate(XElement xml, string fieldsFolder)
        {
            Xml = xml;
            FieldsFolder = fieldsFolder;
        }

        internal XElement Xml { get; private set; }

        internal string FieldsFolder { get; private set; }

        public string Name
        {
            get { return (string)Xml.Attribute("DisplayName") ?? (string)Xml.Attribute("Name"); }
        }

        public int Type
        {
            get { return (int)Xml.Attribute("Type"); }
        }

        public SPBaseType BaseType
        {
            get { return (SPBaseType)((int?)Xml.Attribute("BaseType") ?? 0); }
        }
    }

    public class SPListTemplateCollection : IEnumerable<SPListTemplate>
    {
        private readonly List<SPListTemplate> templates;

        internal SPListTemplateCollection(List<SPListTemplate> templates)
        {
            this.templates = templates;
        }

        public SPListTemplate this[string name]
        {
            get
            {
                SPListTemplate template = templates.FirstOrDefault(t => t.Name == name);
                if (template == null)
                {
                    throw new ArgumentException(string.Format("List template '{0}' is not available.", name));
                }

                return template;
            }
        }

        public IEnumerator<SPListTemplate> GetEnumerator()
        {
            return templates.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPListCollection : IEnumerable<SPList>
    {
        private readonly SPWeb web;

        internal SPListCollection(SPWeb web)
        {
            this.web = web;
        }

        public int Count
        {
            get { return web.Data.Lists.Count; }
        }

        public SPList this[int index]
        {
            get { return SPList.Of(web, web.Data.Lists[index]); }
        }

        public SPList this[string strListName]
        {
            get
            {
                SPList list = TryGetList(strListName);
                if (list == null)
                {
                    throw new ArgumentException(string.Format("List '{0}' does not exist at site with URL '{1}'.", strListName, web.Url));
                }

                return list;
            }
        }

        public SPList this[Guid uniqueID]
        {
            get { return GetList(uniqueID, true); }
        }

        public SPList TryGetList(string listTitle)
        {
            ListData data = web.Data.Lists.FirstOrDefault(l => string.Equals(l.Title, listTitle, StringComparison.OrdinalIgnoreCase));
            return data == null ? null : SPList.Of(web, data);
        }

        public SPList GetList(Guid uniqueID, bool fetchMetadata)
        {
            ListData data = web.Data.Lists.FirstOrDefault(l => l.Id == uniqueID);
            if (data == null)
            {
                throw new SPException(string.Format("List does not exist. The list {0} is not in the site {1}.", uniqueID, web.Url));
            }

            return SPList.Of(web, data);
        }

        /// <summary>Creates a list from the template: its content type's fields, or the fields of its schema.xml.</summary>
        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            return Add(title, description, web.ListTemplates.First(t => t.Type == (int)templateType));
        }

        public Guid Add(string title, string description, SPListTemplate template)
        {
            lock (FarmData.Current.SyncRoot)
            {
                if (TryGetList(title) != null)
                {
                    throw new SPException(string.Format("A list, survey, discussion board, or document library with the specified title already exists in this Web site.  Please choose another title."));
                }

                ListData list = new ListData
                {
                    Title = title,
                    Description = description,
                    TemplateType = template.Type,
                    BaseType = template.BaseType,
                    Hidden = string.Equals((string)template.Xml.Attribute("Hidden"), "TRUE", StringComparison.OrdinalIgnoreCase),
                    Url = (template.BaseType == SPBaseType.DocumentLibrary ? string.Empty : "Lists/") + title.Replace(" ", string.Empty)
                };
                list.Fields.AddRange(SPWeb.BaseFields());
                SPContentType contentType = web.AvailableContentTypes[new SPContentTypeId((string)template.Xml.Attribute("ContentType") ?? "0x01")];
                list.ContentTypes.Add(new ContentTypeData { Id = contentType.Data.Id + "00" + list.Id.ToString("N").ToUpperInvariant(), Name = contentType.Name, Fields = contentType.Data.Fields.Select(f => f.Copy()).ToList() });
                foreach (FieldData field in contentType.Data.Fields)
                {
                    if (!list.Fields.Any(f => f.InternalName == field.InternalName))
                    {
                        list.Fields.Add(field.Copy());
                    }
                }

                // A schema's field of a name the list has (a base type's, FromBaseType) redefines it, its display name too.
                foreach (FieldData field in SPWeb.SchemaFields(template))
                {
                    int index = list.Fields.FindIndex(f => f.InternalName == field.InternalName);
                    if (index < 0)
                    {
                        list.Fields.Add(field.Copy());
                    }
                    else
                    {
                        list.Fields[index] = field.Copy();
                    }
                }

                web.Data.Lists.Add(list);
                return list.Id;
            }
        }

        public IEnumerator<SPList> GetEnumerator()
        {
            return web.Data.Lists.Select(l => SPList.Of(web, l)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPList : SPSecurableObject
    {
        internal readonly ListData Data;
        private readonly SPWeb web;

        internal SPList(SPWeb web, ListData data)
        {
            this.web = web;
            Data = data;
            AllowDeletion = data.AllowDeletion;
            EnableAttachments = data.EnableAttachments;
            EnableModeration = data.EnableModeration;
            EnableVersioning = data.EnableVersioning;
            EnableMinorVersions = data.EnableMinorVersions;
        }

        /// <summary>The list object of the data: a document library for libraries.</summary>
        internal static SPList Of(SPWeb web, ListData data)
        {
            return data.BaseType == SPBaseType.DocumentLibrary ? new SPDocumentLibrary(web, data) : new SPList(web, data);
        }

        public bool Hidden
        {
            get { return Data.Hidden; }
            set { Data.Hidden = value; }
        }

        public SPListTemplateType BaseTemplate
        {
            get { return (SPListTemplateType)Data.TemplateType; }
        }

        public bool ContentTypesEnabled { get; set; }

        /// <summary>The list's root folder: the library's own folder, or Lists/NAME.</summary>
        public SPFolder RootFolder
        {
            get { return new SPFolder(web, Data.Url); }
        }

        public SPFormCollection Forms
        {
            get { return new SPFormCollection(this); }
        }

        /// <summary>Signed-in users may do everything; anonymous users nothing (no permission levels here).</summary>
        public bool DoesUserHavePermissions(SPBasePermissions permissionMask, bool checkLists)
        {
            return web.CurrentUser != null;
        }

        public Guid ID
        {
            get { return Data.Id; }
        }

        public string Title
        {
            get { return Data.Title; }
        }

        public SPWeb ParentWeb
        {
            get { return web; }
        }

        internal override SPSecurableObject SecurableParent
        {
            get { return web; }
        }

        internal override SPWeb SecurableWeb
        {
            get { return web; }
        }

        internal override List<RoleAssignmentData> OwnRoleAssignments
        {
            get { return Data.RoleAssignments; }
            set { Data.RoleAssignments = value; }
        }

        /// <summary>The list's items inherit from it again.</summary>
        internal override void ClearSubscopes()
        {
            lock (FarmData.Current.SyncRoot)
            {
                Data.Items.ForEach(i => i.RoleAssignments = null);
            }
        }

        /// <summary>The server-relative URL of the list's web.</summary>
        public string ParentWebUrl
        {
            get { return web.ServerRelativeUrl; }
        }

        /// <summary>The icon of the list: a library's or a list's.</summary>
        public string ImageUrl
        {
            get { return Data.BaseType == SPBaseType.DocumentLibrary ? "/_layouts/15/images/itdl.png" : "/_layouts/15/images/itgen.png"; }
        }

        public SPBaseType BaseType
        {
            get { return Data.BaseType; }
        }

        public DateTime Created
        {
            get { return Data.Created; }
        }

        public bool AllowDeletion { get; set; }

        public bool EnableAttachments { get; set; }

        /// <summary>Whether the library keeps the earlier versions of its files; Update saves it.</summary>
        public bool EnableVersioning { get; set; }

        /// <summary>Whether the library's files are saved as minor versions (drafts) until published; Update saves it.</summary>
        public bool EnableMinorVersions { get; set; }

        /// <summary>Whether new and changed items wait for approval (their ModerationInformation).</summary>
        public bool EnableModeration { get; set; }

        public int ItemCount
        {
            get { return Data.Items.Count; }
        }

        public DateTime LastItemModifiedDate
        {
            get { return Data.LastItemModifiedDate; }
        }

        public Workflow.SPWorkflowAssociationCollection WorkflowAssociations
        {
            get { return new Workflow.SPWorkflowAssociationCollection(Data.WorkflowAssociations, ParentWeb, this); }
        }

        /// <summary>The event receivers registered on the list.</summary>
        public SPEventReceiverDefinitionCollection EventReceivers
        {
            get { return new SPEventReceiverDefinitionCollection(Data); }
        }

        public SPView DefaultView
        {
            get { return new SPView(this, Data.Views[0]); }
        }

        public SPViewCollection Views
        {
            get { return new SPViewCollection(this); }
        }

        public string DefaultViewUrl
        {
            get { return ServerRelativeUrl + "/AllItems.aspx"; }
        }

        public string DefaultDisplayFormUrl
        {
            get { return ServerRelativeUrl + (BaseType == SPBaseType.DocumentLibrary ? "/Forms" : string.Empty) + "/DispForm.aspx"; }
        }

        public SPFieldCollection Fields
        {
            get { return new SPFieldCollection(Data.Fields, this); }
        }

        public SPContentTypeCollection ContentTypes
        {
            get { return new SPContentTypeCollection(Data.ContentTypes, web.AvailableContentTypes, web); }
        }

        public SPListItemCollection Items
        {
            get { return GetItems(new SPQuery()); }
        }

        internal string ServerRelativeUrl
        {
            get { return web.ServerRelativeUrl.TrimEnd('/') + "/" + Data.Url; }
        }

        public SPListItem GetItemById(int id)
        {
            ItemData item;
            lock (FarmData.Current.SyncRoot)
            {
                item = Data.Items.FirstOrDefault(i => i.Id == id);
            }

            if (item == null || !Visible()(item))
            {
                throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            }

            return new SPListItem(this, item);
        }

        public SPListItem GetItemByUniqueId(Guid uniqueId)
        {
            ItemData item;
            lock (FarmData.Current.SyncRoot)
            {
                item = Data.Items.FirstOrDefault(i => i.UniqueId == uniqueId);
            }

            if (item == null || !Visible()(item))
            {
                throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            }

            return new SPListItem(this, item);
        }

        public SPListItem AddItem()
        {
            return new SPListItem(this, null);
        }

        /// <summary>The items that the query's CAML selects, in its order, up to its row limit.</summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            List<ItemData> items;
            Func<ItemData, bool> visible = Visible();
            lock (FarmData.Current.SyncRoot)
            {
                items = Data.Items.Where(visible).ToList();
            }

            XElement caml = XElement.Parse("<Query>" + (query.Query ?? string.Empty) + "</Query>");
            XElement where = caml.Element("Where");
            IEnumerable<ItemData> selected = where == null || !where.HasElements ? items : items.Where(i => Matches(where.Elements().First(), i));
            foreach (XElement order in caml.Elements("OrderBy").Elements("FieldRef").Reverse())
            {
                string name = InternalName((string)order.Attribute("Name"));
                Func<ItemData, object> key = i => Value(i.Values, name);
                selected = string.Equals((string)order.Attribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase)
                    ? selected.OrderByDescending(key, Comparer.Instance)
                    : selected.OrderBy(key, Comparer.Instance);
            }

            if (query.RowLimit > 0)
            {
                selected = selected.Take((int)query.RowLimit);
            }

            return new SPListItemCollection(selected.Select(i => new SPListItem(this, Project(i, query))).ToList(), this);
        }

        /// <summary>
        /// Which items the current user sees: in a list with content approval, an item not approved shows only to its
        /// author and to those who may approve items (the system account, as code without a request runs, too).
        /// </summary>
        private Func<ItemData, bool> Visible()
        {
            if (!Data.EnableModeration || web.DoesUserHavePermissions(SPBasePermissions.ApproveItems))
            {
                return i => true;
            }

            SPUser user = web.CurrentUser;
            if (user != null && user.ID == web.Site.SystemAccount.ID)
            {
                return i => true;
            }

            return i => new SPModerationInformation(i.Values).Status == SPModerationStatusType.Approved
                || (user != null && Convert.ToString(Value(i.Values, "Author")).StartsWith(user.ID + ";#", StringComparison.Ordinal));
        }

        /// <summary>The items the view's query selects.</summary>
        public SPListItemCollection GetItems(SPView view)
        {
            return GetItems(new SPQuery { Query = view.Query, RowLimit = view.RowLimit });
        }

        /// <summary>
        /// The item with the query's projected fields: for each Join (LEFT or INNER) on a lookup field, the looked-up
        /// item's field (ShowField) as "id;#value", null where it has none.
        /// </summary>
        private ItemData Project(ItemData item, SPQuery query)
        {
            if (string.IsNullOrEmpty(query.Joins))
            {
                return item;
            }

            ItemData projected = new ItemData { Id = item.Id, UniqueId = item.UniqueId, Values = new Dictionary<string, object>(item.Values, StringComparer.OrdinalIgnoreCase) };
            XElement fields = XElement.Parse("<Fields>" + (query.ProjectedFields ?? string.Empty) + "</Fields>");
            foreach (XElement join in XElement.Parse("<Joins>" + query.Joins + "</Joins>").Elements("Join"))
            {
                FieldData lookup = Fields.Find((string)join.Element("Eq").Element("FieldRef").Attribute("Name"));
                ListData joined = web.Data.Lists.FirstOrDefault(l => string.Equals(l.Id.ToString("B"), lookup.LookupList, StringComparison.OrdinalIgnoreCase));
                string value = Convert.ToString(Value(item.Values, lookup.InternalName));
                int id;
                ItemData target = joined != null && int.TryParse(value.Split(';')[0], out id) ? joined.Items.FirstOrDefault(i => i.Id == id) : null;
                foreach (XElement field in fields.Elements("Field").Where(f => (string)f.Attribute("List") == (string)join.Attribute("ListAlias")))
                {
                    string show = (string)field.Attribute("ShowField");
                    projected.Values[(string)field.Attribute("Name")] = target == null ? null : target.Id + ";#" + Convert.ToString(show == "ID" ? target.Id : Value(target.Values, show), CultureInfo.InvariantCulture);
                }
            }

            return projected;
        }

        public SPChangeCollection GetChanges(SPChangeQuery query)
        {
            lock (FarmData.Current.SyncRoot)
            {
                return new SPChangeCollection(Data.Changes
                    .Where(c => c.Time >= query.ChangeTokenStart.Time && query.Includes(c.ChangeType))
                    .Select(c => (SPChange)new SPChangeItem(c))
                    .ToList());
            }
        }

        public void Update()
        {
            lock (FarmData.Current.SyncRoot)
            {
                Data.AllowDeletion = AllowDeletion;
                Data.EnableAttachments = EnableAttachments;
                Data.EnableModeration = EnableModeration;
                Data.EnableVersioning = EnableVersioning;
                Data.EnableMinorVersions = EnableMinorVersions;
            }
        }

        public void Delete()
        {
            if (!Data.AllowDeletion)
            {
                throw new SPException("This list cannot be deleted.");
            }

            // Its folders and files go with it.
            lock (FarmData.Current.SyncRoot)
            {
                web.Data.Lists.Remove(Data);
                web.Data.Files.RemoveAll(f => f.Url.StartsWith(Data.Url + "/", StringComparison.OrdinalIgnoreCase));
                web.Data.Folders.RemoveAll(f => string.Equals(f, Data.Url, StringComparison.OrdinalIgnoreCase) || f.StartsWith(Data.Url + "/", StringComparison.OrdinalIgnoreCase));
            }
        }

        internal string InternalName(string name)
        {
            FieldData field = Fields.Find(name);
            return field != null ? field.InternalName : name;
        }

        /// <summary>The value a field keeps for one given to it: numbers of Number fields as double, lookups and users by id as "id;#title".</summary>
        internal object StoredValue(string internalName, object value)
        {
            FieldData field = Fields.Find(internalName);
            if (value is SPFieldLookupValue || value is SPFieldLookupValueCollection || value is SPFieldMultiChoiceValue || value is SPFieldUserValueCollection || value is SPFieldUrlValue)
            {
                return value.ToString();
            }

            if (value is SPUser)
            {
                return new SPFieldLookupValue(((SPUser)value).ID, ((SPUser)value).Name).ToString();
            }

            if (field != null && field.Type == SPFieldType.Number && value != null && !(value is string))
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }

            // A text or choice field keeps an enumeration value as its name, as SharePoint stores the value's text.
            if (value is Enum)
            {
                return value.ToString();
            }

            if (field != null && value is int && (field.Type == SPFieldType.Lookup || field.Type == SPFieldType.User))
            {
                int id = (int)value;
                ListData lookup = field.Type == SPFieldType.Lookup ? web.Data.Lists.FirstOrDefault(l => string.Equals(l.Id.ToString("B"), field.LookupList, StringComparison.OrdinalIgnoreCase)) : null;
                ItemData item = lookup == null ? null : lookup.Items.FirstOrDefault(i => i.Id == id);
                UserData user = field.Type == SPFieldType.User ? web.Site.Data.Users.FirstOrDefault(u => u.Id == id) : null;
                return new SPFieldLookupValue(id, item != null ? Convert.ToString(Value(item.Values, field.LookupField ?? "Title")) : user != null ? user.Name : string.Empty).ToString();
            }

            return value;
        }

        internal static object Value(Dictionary<string, object> values, string internalName)
        {
            object value;
            return values.TryGetValue(internalName, out value) ? value : null;
        }

        // CAML: Eq, Neq, Contains, BeginsWith, Lt, Gt, Leq, Geq, IsNull, IsNotNull, And, Or.
        private bool Matches(XElement condition, ItemData item)
        {
            switch (condition.Name.LocalName)
            {
                case "And":
                    return condition.Elements().All(c => Matches(c, item));
                case "Or":
                    return condition.Elements().Any(c => Matches(c, item));
            }

            XElement fieldRef = condition.Element("FieldRef");
            FieldData field = Fields.Find((string)fieldRef.Attribute("Name"));
            object value = Value(item.Values, field != null ? field.InternalName : (string)fieldRef.Attribute("Name"));
            string text = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            if (text != null && field != null && (field.Type == SPFieldType.Lookup || field.Type == SPFieldType.User) && text.Contains(";#"))
            {
                string[] lookup = text.Split(new[] { ";#" }, StringSplitOptions.None);
                value = text = string.Equals((string)fieldRef.Attribute("LookupId"), "TRUE", StringComparison.OrdinalIgnoreCase) ? lookup[0] : lookup[1];
            }

            string expected = (string)condition.Element("Value");
            string type = condition.Element("Value") == null ? null : (string)condition.Element("Value").Attribute("Type");
            bool asText = type != null && new[] { "Text", "Choice", "Note" }.Contains(type, StringComparer.OrdinalIgnoreCase);
            if (asText)
            {
                value = text ?? string.Empty;
                expected = expected ?? string.Empty;
            }

            Guid stored, wanted;
            if (field != null && field.Type == SPFieldType.Guid && Guid.TryParse(text, out stored) && Guid.TryParse(expected, out wanted))
            {
                // A Guid field's values compare as Guids, with or without braces.
                value = text = stored.ToString("B");
                expected = wanted.ToString("B");
            }

            switch (condition.Name.LocalName)
            {
                case "IsNull":
                    return string.IsNullOrEmpty(text);
                case "IsNotNull":
                    return !string.IsNullOrEmpty(text);
                case "Eq":
                    return Compare(value, expected, asText) == 0;
                case "Neq":
                    return Compare(value, expected, asText) != 0;
                case "Contains":
                    return text != null && text.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
                case "BeginsWith":
                    return text != null && text.StartsWith(expected, StringComparison.OrdinalIgnoreCase);
                case "Lt":
                    return text != null && Compare(value, expected, asText) < 0;
                case "Gt":
                    return text != null && Compare(value, expected, asText) > 0;
                case "Leq":
                    return text != null && Compare(value, expected, asText) <= 0;
                case "Geq":
                    return text != null && Compare(value, expected, asText) >= 0;
                default:
                    throw new SPException("Unsupported CAML element: " + condition.Name.LocalName);
            }
        }

        /// <summary>Text values (Type Text, Choice, Note) compare as text; others as the comparer does.</summary>
        private static int Compare(object value, string expected, bool asText)
        {
            return asText ? string.Compare((string)value, expected, StringComparison.OrdinalIgnoreCase) : Comparer.Instance.Compare(value, expected);
        }

        /// <summary>Compares field values as numbers or dates where both sides read as such, else as text ignoring case.</summary>
        private class Comparer : IComparer<object>
        {
            public static readonly Comparer Instance = new Comparer();

            public int Compare(object x, object y)
            {
                string a = x == null ? string.Empty : x is DateTime ? ((DateTime)x).ToString("o") : Convert.ToString(x, CultureInfo.InvariantCulture);
                string b = y == null ? string.Empty : y is DateTime ? ((DateTime)y).ToString("o") : Convert.ToString(y, CultureInfo.InvariantCulture);
                double m, n;
                DateTime d, e;
                if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out m) && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out n))
                {
                    return m.CompareTo(n);
                }

                if (DateTime.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d) && DateTime.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out e))
                {
                    return d.CompareTo(e);
                }

                if (x is bool || y is bool)
                {
                    a = a == "True" ? "1" : a == "False" ? "0" : a;
                    b = b == "True" ? "1" : b == "False" ? "0" : b;
                }

                return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>A document library: its files are the items.</summary>
    public class SPDocumentLibrary : SPList
    {
        internal SPDocumentLibrary(SPWeb web, ListData data)
            : base(web, data)
        {
        }

        /// <summary>The web part, master page, template and solution galleries are catalogs.</summary>
        public bool IsCatalog
        {
            get { return new[] { SPListTemplateType.WebPartCatalog, SPListTemplateType.MasterPageCatalog, SPListTemplateType.ListTemplateCatalog, SPListTemplateType.WebTemplateCatalog, SPListTemplateType.SolutionCatalog }.Contains(BaseTemplate); }
        }

        /// <summary>The site's Site Assets library (URL SiteAssets).</summary>
        public bool IsSiteAssetsLibrary
        {
            get { return string.Equals(Data.Url, "SiteAssets", StringComparison.OrdinalIgnoreCase); }
        }
    }

    public enum SPListTemplateType
    {
        GenericList = 100,
        DocumentLibrary = 101,
        PictureLibrary = 109,
        WebTemplateCatalog = 111,
        WebPartCatalog = 113,
        ListTemplateCatalog = 114,
        MasterPageCatalog = 116,
        WebPageLibrary = 119,
        SolutionCatalog = 121
    }

    public enum PAGETYPE
    {
        PAGE_EDITFORM = 6
    }

    /// <summary>The list's forms; a library's are in its Forms folder.</summary>
    public class SPFormCollection
    {
        private readonly SPList list;

        internal SPFormCollection(SPList list)
        {
            this.list = list;
        }

        public SPForm this[PAGETYPE type]
        {
            get { return new SPForm(list.Data.Url + (list.BaseType == SPBaseType.DocumentLibrary ? "/Forms/" : "/") + "EditForm.aspx"); }
        }
    }

    public class SPForm
    {
        internal SPForm(string url)
        {
            Url = url;
        }

        /// <summary>The form's URL relative to the web.</summary>
        public string Url { get; private set; }
    }

    /// <summary>A view of the list; Update saves its title, query, fields and row limit.</summary>
    public class SPView
    {
        private readonly SPList list;
        private readonly ViewData data;

        internal SPView(SPList list, ViewData data)
        {
            this.list = list;
            this.data = data;
            ID = data.Id;
            Title = data.Title;
            Url = data.Url ?? list.DefaultViewUrl;
            Query = data.Query;
            RowLimit = data.RowLimit;
            Paged = data.Paged;
            ViewFields = new SPViewFieldCollection(new List<string>(data.Fields));
        }

        public Guid ID { get; private set; }

        public SPList ParentList
        {
            get { return list; }
        }

        public string Title { get; set; }

        public bool DefaultView
        {
            get { return data == list.Data.Views[0]; }
        }

        /// <summary>The view's page, server-relative.</summary>
        public string Url { get; private set; }

        public string Query { get; set; }

        public uint RowLimit { get; set; }

        public bool Paged { get; set; }

        public SPViewFieldCollection ViewFields { get; private set; }

        public void Update()
        {
            lock (FarmData.Current.SyncRoot)
            {
                data.Title = Title;
                data.Query = Query;
                data.RowLimit = RowLimit;
                data.Paged = Paged;
                data.Fields = ViewFields.Names;
            }
        }
    }

    /// <summary>The views of a list: its default view, then the others in the order they were added.</summary>
    public class SPViewCollection : IEnumerable<SPView>
    {
        private readonly SPList list;

        internal SPViewCollection(SPList list)
        {
            this.list = list;
        }

        public int Count
        {
            get { return this.Count(); }
        }

        public SPView this[string title]
        {
            get { return this.FirstOrDefault(v => string.Equals(v.Title, title, StringComparison.OrdinalIgnoreCase)) ?? Missing(title); }
        }

        public SPView this[Guid id]
        {
            get { return this.FirstOrDefault(v => v.ID == id) ?? Missing(id.ToString("B")); }
        }

        /// <summary>Adds a view, its page named after its title in the list's folder (a library's Forms folder).</summary>
        public SPView Add(string strViewName, System.Collections.Specialized.StringCollection strCollViewFields, string strQuery, uint iRowLimit, bool bPaged)
        {
            string folder = list.RootFolder.ServerRelativeUrl.TrimEnd('/') + (list.BaseType == SPBaseType.DocumentLibrary ? "/Forms/" : "/");
            var view = new ViewData { Title = strViewName, Url = folder + strViewName.Replace(" ", string.Empty) + ".aspx", Query = strQuery, RowLimit = iRowLimit, Paged = bPaged };
            view.Fields.AddRange(strCollViewFields.Cast<string>());
            lock (FarmData.Current.SyncRoot)
            {
                list.Data.Views.Add(view);
            }

            return new SPView(list, view);
        }

        public void Delete(Guid viewId)
        {
            lock (FarmData.Current.SyncRoot)
            {
                if (viewId == list.Data.Views[0].Id)
                {
                    throw new SPException("The default view of a list cannot be deleted.");
                }

                if (list.Data.Views.RemoveAll(v => v.Id == viewId) == 0)
                {
                    throw new SPException("The view does not exist.");
                }
            }
        }

        public IEnumerator<SPView> GetEnumerator()
        {
            return list.Data.Views.Select(v => new SPView(list, v)).ToList().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static SPView Missing(string view)
        {
            throw new ArgumentException(string.Format("The view {0} does not exist in the list.", view));
        }
    }

    public class SPViewFieldCollection
    {
        internal SPViewFieldCollection(List<string> names)
        {
            Names = names;
        }

        internal List<string> Names { get; private set; }

        public void Add(SPField field)
        {
            Names.Add(field.InternalName);
        }

        public void Add(string strField)
        {
            Names.Add(strField);
        }

        public void DeleteAll()
        {
            Names.Clear();
        }

        /// <summary>The internal names of the view's fields.</summary>
        public System.Collections.Specialized.StringCollection ToStringCollection()
        {
            var names = new System.Collections.Specialized.StringCollection();
            names.AddRange(Names.ToArray());
            return names;
        }
    }

    public class SPQuery
    {
        public string Query { get; set; }

        public string ViewFields { get; set; }

        /// <summary>The lists joined to the queried list (CAML Join elements).</summary>
        public string Joins { get; set; }

        /// <summary>Fields of the joined lists (CAML Field elements with List and ShowField).</summary>
        public string ProjectedFields { get; set; }

        public uint RowLimit { get; set; }

        /// <summary>The attributes of the query's view (Scope="Recursive": the items of every folder, as here always).</summary>
        public string ViewAttributes { get; set; }
    }

    public class SPListItemCollection : IEnumerable<SPListItem>
    {
        private readonly List<SPListItem> items;
        private readonly SPList list;

        internal SPListItemCollection(List<SPListItem> items, SPList list = null)
        {
            this.items = items;
            this.list = list;
        }

        /// <summary>A new item of the list.</summary>
        public SPListItem Add()
        {
            return list.AddItem();
        }

        /// <summary>The item with the unique id.</summary>
        public SPListItem this[Guid uniqueId]
        {
            get { return items.First(i => i.UniqueId == uniqueId); }
        }

        /// <summary>The items as a table: a column for each field, typed as its values are.</summary>
        public System.Data.DataTable GetDataTable()
        {
            System.Data.DataTable table = new System.Data.DataTable();
            foreach (SPField field in list.Fields)
            {
                table.Columns.Add(field.InternalName, field.FieldValueType == typeof(SPFieldLookupValue) ? typeof(string) : field.FieldValueType);
            }

            foreach (SPListItem item in items)
            {
                table.Rows.Add(table.Columns.Cast<System.Data.DataColumn>().Select(c => item[c.ColumnName] == null ? DBNull.Value : Convert.ChangeType(item[c.ColumnName], c.DataType, CultureInfo.InvariantCulture)).ToArray());
            }

            return table;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public SPListItem this[int index]
        {
            get { return items[index]; }
        }

        /// <summary>Deletes the item at the index from the list and from the collection.</summary>
        public void Delete(int iIndex)
        {
            items[iIndex].Delete();
            items.RemoveAt(iIndex);
        }

        /// <summary>The list's item with the id.</summary>
        public SPListItem GetItemById(int id)
        {
            return list.GetItemById(id);
        }

        public IEnumerator<SPListItem> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
