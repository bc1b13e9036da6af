// Stand-in for SharePoint's client object model (CSOM): list items, their collection and CAML queries. Not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>A list item, resolved to the server stand-in's SPListItem; field values set on it are written by Update.</summary>
    public class ListItem : SecurableObject
    {
        private readonly Dictionary<string, object> changes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ListItem(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public int Id
        {
            get { return Read<SPListItem>().ID; }
        }

        public string DisplayName
        {
            get { return Read<SPListItem>().DisplayName; }
        }

        /// <summary>File for an item of a library, Folder for a folder.</summary>
        public FileSystemObjectType FileSystemObjectType
        {
            get
            {
                SPListItem item = Read<SPListItem>();
                object type = item["FSObjType"];
                if (type != null && Convert.ToString(type).EndsWith("1", StringComparison.Ordinal))
                {
                    return FileSystemObjectType.Folder;
                }

                return item.ParentList.BaseType == SPBaseType.DocumentLibrary ? FileSystemObjectType.File : FileSystemObjectType.Invalid;
            }
        }

        /// <summary>A field's value (client value objects for lookups, users and URLs).</summary>
        public object this[string fieldName]
        {
            get
            {
                object value;
                return changes.TryGetValue(fieldName, out value) ? value : ToClient(Read<SPListItem>()[fieldName]);
            }

            set
            {
                changes[fieldName] = value;
            }
        }

        /// <summary>The values of all fields of the item, by internal name.</summary>
        public Dictionary<string, object> FieldValues
        {
            get
            {
                SPListItem item = Read<SPListItem>();
                var values = new Dictionary<string, object>();
                foreach (SPField field in item.Fields)
                {
                    object value = item[field.InternalName];
                    values[field.InternalName] = ToClient(field is SPFieldLookup && value is string && ((string)value).Contains(";#") ? field.GetFieldValue((string)value) : value);
                }

                foreach (var change in changes)
                {
                    values[change.Key] = change.Value;
                }

                return values;
            }
        }

        /// <summary>The values of all fields as text.</summary>
        public FieldStringValues FieldValuesAsText
        {
            get { return GetChild("FieldValuesAsText", () => new FieldStringValues(Context, () => Read<SPListItem>())); }
        }

        public List ParentList
        {
            get { return GetChild("ParentList", () => new List(Context, () => Read<SPListItem>().ParentList)); }
        }

        public File File
        {
            get { return GetChild("File", () => new File(Context, () => Read<SPListItem>().File)); }
        }

        public Folder Folder
        {
            get { return GetChild("Folder", () => new Folder(Context, () => { SPListItem item = Read<SPListItem>(); return item.Web.GetFolder(item.Url); })); }
        }

        public ContentType ContentType
        {
            get { return GetChild("ContentType", () => new ContentType(Context, () => Read<SPListItem>().ParentList.ContentTypes.Cast<SPContentType>().FirstOrDefault())); }
        }

        public AttachmentCollection AttachmentFiles
        {
            get { return GetChild("AttachmentFiles", () => new AttachmentCollection(Context, () => Read<SPListItem>().Attachments)); }
        }

        /// <summary>Writes the values set on the item (a new version, Modified/Editor set by the server).</summary>
        public void Update()
        {
            EnqueueWrite(i => i.Update());
        }

        /// <summary>Writes the values set on the item without a new version.</summary>
        public void SystemUpdate()
        {
            EnqueueWrite(i => i.SystemUpdate());
        }

        /// <summary>Writes the values set on the item into its current version (Modified/Editor as set).</summary>
        public void UpdateOverwriteVersion()
        {
            EnqueueWrite(i => i.UpdateOverwriteVersion());
        }

        /// <summary>Validates and writes form values (as the list forms do); the result holds each field's error.</summary>
        public IList<ListItemFormUpdateValue> ValidateUpdateListItem(IList<ListItemFormUpdateValue> formValues, bool bNewDocumentUpdate, string checkInComment, bool datesInUTC, bool numberInvariantCulture)
        {
            var result = new List<ListItemFormUpdateValue>();
            List<ListItemFormUpdateValue> values = formValues.ToList();
            AddAction(() =>
            {
                SPListItem item = Server<SPListItem>();
                foreach (ListItemFormUpdateValue value in values)
                {
                    var outcome = new ListItemFormUpdateValue { FieldName = value.FieldName, FieldValue = value.FieldValue };
                    try
                    {
                        item[value.FieldName] = FormValue(item, value.FieldName, value.FieldValue);
                    }
                    catch (Exception e)
                    {
                        outcome.HasException = true;
                        outcome.ErrorMessage = e.Message;
                    }

                    result.Add(outcome);
                }

                if (!result.Any(r => r.HasException))
                {
                    item.UpdateOverwriteVersion();
                }
            });
            return result;
        }

        public void DeleteObject()
        {
            AddAction(() => Server<SPListItem>().Delete());
        }

        public ClientResult<Guid> Recycle()
        {
            var result = new ClientResult<Guid>();
            AddAction(() =>
            {
                SPListItem item = Server<SPListItem>();
                result.Value = item.UniqueId;
                item.Delete();
            });
            return result;
        }

        /// <summary>The client form of a server field value.</summary>
        internal static object ToClient(object value)
        {
            var userValue = value as SPFieldUserValue;
            if (userValue != null)
            {
                return new FieldUserValue { LookupId = userValue.LookupId, LookupValue = userValue.LookupValue, Email = userValue.User == null ? null : userValue.User.Email };
            }

            var lookupValue = value as SPFieldLookupValue;
            if (lookupValue != null)
            {
                return new FieldLookupValue { LookupId = lookupValue.LookupId, LookupValue = lookupValue.LookupValue };
            }

            var users = value as SPFieldUserValueCollection;
            if (users != null)
            {
                return users.Select(u => (FieldUserValue)ToClient(u)).ToArray();
            }

            var lookups = value as SPFieldLookupValueCollection;
            if (lookups != null)
            {
                return lookups.Select(l => (FieldLookupValue)ToClient(l)).ToArray();
            }

            var url = value as SPFieldUrlValue;
            if (url != null)
            {
                return new FieldUrlValue { Url = url.Url, Description = url.Description };
            }

            var choices = value as SPFieldMultiChoiceValue;
            if (choices != null)
            {
                return Enumerable.Range(0, choices.Count).Select(i => choices[i]).ToArray();
            }

            return value;
        }

        /// <summary>The server form of a client field value.</summary>
        internal static object ToServer(SPWeb web, object value)
        {
            var userValue = value as FieldUserValue;
            if (userValue != null)
            {
                return UserOf(web, userValue);
            }

            var lookupValue = value as FieldLookupValue;
            if (lookupValue != null)
            {
                return new SPFieldLookupValue(lookupValue.LookupId, lookupValue.LookupValue);
            }

            var userValues = value as FieldUserValue[];
            if (userValues != null)
            {
                var collection = new SPFieldUserValueCollection();
                collection.AddRange(userValues.Select(u => UserOf(web, u)));
                return collection;
            }

            var lookupValues = value as FieldLookupValue[];
            if (lookupValues != null)
            {
                var collection = new SPFieldLookupValueCollection();
                collection.AddRange(lookupValues.Select(l => new SPFieldLookupValue(l.LookupId, l.LookupValue)));
                return collection;
            }

            var url = value as FieldUrlValue;
            if (url != null)
            {
                return new SPFieldUrlValue { Url = url.Url, Description = url.Description };
            }

            var strings = value as string[];
            if (strings != null)
            {
                var choices = new SPFieldMultiChoiceValue();
                foreach (string choice in strings)
                {
                    choices.Add(choice);
                }

                return choices;
            }

            return value;
        }

        /// <summary>Binds a new item to the server item an action made (ListItemCollection, folders, files).</summary>
        internal void Bind(Func<object> resolver)
        {
            SetResolver(resolver);
        }

        /// <summary>The server user value (a FromUser value's login is ensured).</summary>
        private static SPFieldUserValue UserOf(SPWeb web, FieldUserValue value)
        {
            if (value.LookupId == -1 && !string.IsNullOrEmpty(value.LookupValue))
            {
                SPUser user = web.EnsureUser(value.LookupValue);
                return new SPFieldUserValue(web, user.ID, user.Name);
            }

            return new SPFieldUserValue(web, value.LookupId, value.LookupValue);
        }

        private static object FormValue(SPListItem item, string fieldName, string value)
        {
            SPField field = item.Fields.GetFieldByInternalName(fieldName);
            if ((field.Type == SPFieldType.User || field.Type == SPFieldType.Lookup) && value != null && value.TrimStart().StartsWith("[", StringComparison.Ordinal))
            {
                var keys = System.Text.RegularExpressions.Regex.Matches(value, "\"Key\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"").Cast<System.Text.RegularExpressions.Match>()
                    .Select(m => m.Groups[1].Value.Replace("\\\\", "\\")).ToList();
                var users = new SPFieldUserValueCollection();
                users.AddRange(keys.Select(k => item.Web.EnsureUser(k)).Select(u => new SPFieldUserValue(item.Web, u.ID, u.Name)));
                return field.Type == SPFieldType.User && users.Count == 1 ? (object)users[0] : users;
            }

            return string.IsNullOrEmpty(value) ? null : field.GetFieldValue(value) ?? value;
        }

        /// <summary>Run once after the first write of a new item (it then has its id).</summary>
        internal Action AfterFirstWrite { get; set; }

        private void EnqueueWrite(Action<SPListItem> write)
        {
            var values = new Dictionary<string, object>(changes, StringComparer.OrdinalIgnoreCase);
            changes.Clear();
            AddAction(() =>
            {
                SPListItem item = Server<SPListItem>();
                foreach (var value in values)
                {
                    item[value.Key] = ToServer(item.Web, value.Value);
                }

                write(item);
                if (AfterFirstWrite != null)
                {
                    AfterFirstWrite();
                    AfterFirstWrite = null;
                }
            });
        }
    }

    /// <summary>The items of a list a CAML query selects, one page (RowLimit) at a time.</summary>
    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
        private readonly CamlQuery query;

        internal ListItemCollection(ClientRuntimeContext context, Func<object> resolver, CamlQuery query)
            : base(context, resolver)
        {
            this.query = query ?? CamlQuery.CreateAllItemsQuery();
        }

        /// <summary>The position after this page; null when it was the last.</summary>
        public ListItemCollectionPosition ListItemCollectionPosition { get; private set; }

        protected internal override IEnumerable GetServerItems()
        {
            var list = (SPList)ResolveServerObject();
            if (list == null)
            {
                return new object[0];
            }

            XElement view = string.IsNullOrWhiteSpace(query.ViewXml) ? new XElement("View") : XElement.Parse(query.ViewXml);
            XElement where = view.Descendants().FirstOrDefault(e => e.Name.LocalName == "Query");
            var serverQuery = new SPQuery { Query = where == null ? string.Empty : string.Concat(where.Nodes().Select(n => n.ToString())) };
            List<SPListItem> items = list.GetItems(serverQuery).Cast<SPListItem>().ToList();
            string folder = query.FolderServerRelativeUrl;
            if (!string.IsNullOrEmpty(folder))
            {
                items = items.Where(i => string.Equals(FolderOf(i), folder.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
                    || ((string)view.Attribute("Scope") ?? string.Empty).StartsWith("Recursive", StringComparison.OrdinalIgnoreCase) && FolderOf(i).StartsWith(folder.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)).ToList();
            }

            int start = 0;
            if (query.ListItemCollectionPosition != null && !string.IsNullOrEmpty(query.ListItemCollectionPosition.PagingInfo))
            {
                string last = query.ListItemCollectionPosition.PagingInfo.Split('&').Select(p => p.Split('=')).Where(p => p.Length == 2 && p[0] == "p_ID").Select(p => p[1]).FirstOrDefault();
                int lastId;
                if (last != null && int.TryParse(last, out lastId))
                {
                    start = items.FindIndex(i => i.ID == lastId) + 1;
                }
            }

            XElement rowLimitElement = view.Descendants().FirstOrDefault(e => e.Name.LocalName == "RowLimit");
            int rowLimit;
            if (rowLimitElement == null || !int.TryParse(rowLimitElement.Value.Trim(), out rowLimit) || rowLimit <= 0)
            {
                rowLimit = int.MaxValue - start;
            }

            List<SPListItem> page = items.Skip(start).Take(rowLimit).ToList();
            ListItemCollectionPosition = start + page.Count < items.Count && page.Count > 0
                ? new ListItemCollectionPosition { PagingInfo = "Paged=TRUE&p_ID=" + page[page.Count - 1].ID }
                : null;
            return page;
        }

        protected internal override ListItem CreateItem(object serverItem)
        {
            var item = (SPListItem)serverItem;
            int id = item.ID;
            Guid listId = item.ParentList.ID;
            return new ListItem(Context, () => item.Web.Lists[listId].GetItemById(id));
        }

        private static string FolderOf(SPListItem item)
        {
            string url = item.Url ?? string.Empty;
            string path = item.Web.ServerRelativeUrl.TrimEnd('/') + "/" + url;
            return path.Contains("/") ? path.Substring(0, path.LastIndexOf('/')) : path;
        }
    }

    /// <summary>A CAML query of list items.</summary>
    public class CamlQuery : ClientValueObject
    {
        public string ViewXml { get; set; }

        public string FolderServerRelativeUrl { get; set; }

        public ListItemCollectionPosition ListItemCollectionPosition { get; set; }

        public bool DatesInUtc { get; set; }

        /// <summary>A query of all items and folders of the list, recursively.</summary>
        public static CamlQuery CreateAllItemsQuery()
        {
            return new CamlQuery { ViewXml = "<View Scope=\"RecursiveAll\">\r\n    <Query>\r\n    </Query>\r\n</View>" };
        }

        public static CamlQuery CreateAllItemsQuery(int rowLimit, params string[] viewFields)
        {
            string fields = string.Concat(viewFields.Select(f => "<FieldRef Name=\"" + f + "\" />"));
            return new CamlQuery { ViewXml = "<View Scope=\"RecursiveAll\"><Query></Query><ViewFields>" + fields + "</ViewFields><RowLimit Paged=\"TRUE\">" + rowLimit + "</RowLimit></View>" };
        }
    }

    /// <summary>The position of the next page of a paged query.</summary>
    public class ListItemCollectionPosition : ClientValueObject
    {
        public string PagingInfo { get; set; }
    }

    /// <summary>A form value of ValidateUpdateListItem, with its field's error afterwards.</summary>
    public class ListItemFormUpdateValue : ClientValueObject
    {
        public string FieldName { get; set; }

        public string FieldValue { get; set; }

        public bool HasException { get; set; }

        public string ErrorMessage { get; set; }
    }

    /// <summary>The values of an item's fields as text.</summary>
    public class FieldStringValues : ClientObject
    {
        internal FieldStringValues(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public Dictionary<string, string> FieldValues
        {
            get
            {
                SPListItem item = Read<SPListItem>();
                var values = new Dictionary<string, string>();
                foreach (SPField field in item.Fields)
                {
                    values[field.InternalName] = this[field.InternalName];
                }

                return values;
            }
        }

        public string this[string fieldName]
        {
            get
            {
                SPListItem item = Read<SPListItem>();
                SPField field = item.Fields.TryGetFieldByStaticName(fieldName) ?? item.Fields.GetFieldByInternalName(fieldName);
                object value = item[fieldName];
                return value == null ? string.Empty : field.GetFieldValueAsText(value) ?? Convert.ToString(value);
            }
        }
    }
}
