// Stand-in for SharePoint's list item: Update and Delete save it and write the list's change log (with the event
// data the alert engine hands to alert handlers). Not the real product.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>An item (SharePoint's base of list items).</summary>
    public abstract class SPItem : SPSecurableObject
    {
        public abstract object this[string fieldName] { get; set; }
    }

    public class SPListItem : SPItem
    {
        private readonly SPList list;
        private readonly Dictionary<string, object> values;
        private ItemData data;

        internal SPListItem(SPList list, ItemData data)
        {
            this.list = list;
            this.data = data;
            lock (FarmData.Current.SyncRoot)
            {
                values = new Dictionary<string, object>(data != null ? data.Values : new Dictionary<string, object>(), StringComparer.OrdinalIgnoreCase);
            }
        }

        public int ID
        {
            get { return data != null ? data.Id : 0; }
        }

        public SPList ParentList
        {
            get { return list; }
        }

        /// <summary>The list's content type of the item's content type id.</summary>
        public SPContentType ContentType
        {
            get { return list.ContentTypes[new SPContentTypeId(Convert.ToString(this["ContentTypeId"]))]; }
        }

        internal override SPSecurableObject SecurableParent
        {
            get { return list; }
        }

        internal override SPWeb SecurableWeb
        {
            get { return list.ParentWeb; }
        }

        /// <summary>The item's own assignments (a new item inherits its list's until it is saved).</summary>
        internal override List<RoleAssignmentData> OwnRoleAssignments
        {
            get { return data != null ? data.RoleAssignments : null; }
            set { data.RoleAssignments = value; }
        }

        public Guid UniqueId
        {
            get { return data != null ? data.UniqueId : Guid.Empty; }
        }

        /// <summary>The workflow instances started on the item.</summary>
        public Workflow.SPWorkflowCollection Workflows
        {
            get { return new Workflow.SPWorkflowCollection(list.ParentWeb, w => w.ListId == list.ID && w.ItemId == ID); }
        }

        /// <summary>The item's approval status where its list is moderated; null otherwise.</summary>
        public SPModerationInformation ModerationInformation
        {
            get { return list.Data.EnableModeration ? new SPModerationInformation(values) : null; }
        }

        public SPWeb Web
        {
            get { return list.ParentWeb; }
        }

        public SPFieldCollection Fields
        {
            get { return list.Fields; }
        }

        /// <summary>The document's file in a library; null for list items.</summary>
        public SPFile File
        {
            get { return list.BaseType == SPBaseType.DocumentLibrary ? list.ParentWeb.GetFile(Url) : null; }
        }

        public string DisplayName
        {
            get { return list.BaseType == SPBaseType.DocumentLibrary ? System.IO.Path.GetFileNameWithoutExtension(Name) : Title; }
        }

        public string Title
        {
            get { return Convert.ToString(this["Title"]); }
        }

        public string Name
        {
            get { return list.BaseType == SPBaseType.DocumentLibrary ? Convert.ToString(this["FileLeafRef"]) : Title; }
        }

        /// <summary>The item's URL relative to the web: a document's file, a folder's own, or the item's own.</summary>
        public string Url
        {
            get
            {
                string folder = Convert.ToString(this["FileDirRef"]);
                return (list.BaseType == SPBaseType.DocumentLibrary || Convert.ToInt32(this["FSObjType"]) == 1) && folder.Length > 0
                    ? list.ParentWeb.WebRelativeUrl(folder + "/" + this["FileLeafRef"])
                    : list.Data.Url + "/" + ID + "_.000";
            }
        }

        /// <summary>A field's value, by internal or display name.</summary>
        public override object this[string fieldName]
        {
            get
            {
                string name = list.InternalName(fieldName);
                FieldData field = list.Fields.Find(name);
                object value = SPList.Value(values, name);
                return field != null && field.AllowMultipleValues && field.Type == SPFieldType.Lookup && value is string ? new SPFieldLookupValueCollection((string)value)
                    : field != null && field.AllowMultipleValues && field.Type == SPFieldType.User && value is string ? new SPFieldUserValueCollection(Web, (string)value)
                    : value;
            }

            set
            {
                string name = list.InternalName(fieldName);
                values[name] = list.StoredValue(name, value);
            }
        }

        /// <summary>A field's value, by the field's id.</summary>
        public object this[Guid fieldId]
        {
            get { return this[list.Fields[fieldId].InternalName]; }
            set { this[list.Fields[fieldId].InternalName] = value; }
        }

        /// <summary>The files attached to the item.</summary>
        public SPAttachmentCollection Attachments
        {
            get { return new SPAttachmentCollection(this); }
        }

        /// <summary>Saves the item without a change of Modified and Modified By.</summary>
        public void SystemUpdate()
        {
            Save(true);
        }

        /// <summary>Saves the item without a new version (items keep no versions here): as Update.</summary>
        public void UpdateOverwriteVersion()
        {
            Update();
        }

        /// <summary>Saves the item as the current user (Modified and Modified By, unless the caller set them) and logs the change.</summary>
        public void Update()
        {
            if (Save(false) && list.Fields.Find("WorkflowInstanceID") != null)
            {
                Workflow.SPWorkflowManager.TaskChanged(this);
            }
        }

        /// <summary>
        /// Saves the item between its "-ing" and "-ed" events (ItemAdding and ItemAdded for a new item): false where
        /// a receiver canceled the save without an error.
        /// </summary>
        private bool Save(bool system)
        {
            ItemData stored = data;
            SPItemEventDataCollection after = new SPItemEventDataCollection(values);
            if (!SPEventReceiverBase.Fire(list, stored == null ? SPEventReceiverType.ItemAdding : SPEventReceiverType.ItemUpdating, new SPItemEventProperties(list, ID, () => stored == null ? null : new SPListItem(list, stored), after)))
            {
                return false;
            }

            foreach (KeyValuePair<string, object> value in after.Values.Where(v => !values.ContainsKey(v.Key) || !Equals(values[v.Key], v.Value)).ToList())
            {
                this[value.Key] = value.Value;
            }

            SPUser user = Web.CurrentUser;
            string author = user != null ? new SPFieldLookupValue(user.ID, user.Name).ToString() : null;
            lock (FarmData.Current.SyncRoot)
            {
                DateTime now = DateTime.Now;
                bool added = data == null;
                Dictionary<string, object> old = added ? new Dictionary<string, object>() : data.Values;
                if (added)
                {
                    data = new ItemData { Id = ++list.Data.LastItemId };
                    values["ID"] = data.Id;
                    values["Created"] = now;
                    if (SPList.Value(values, "Author") == null)
                    {
                        values["Author"] = author;
                    }
                    if (list.Data.EnableModeration && !values.ContainsKey(SPModerationInformation.StatusField))
                    {
                        values[SPModerationInformation.StatusField] = (int)SPModerationStatusType.Pending;
                    }
                    if (!values.ContainsKey("ContentTypeId") && list.Data.ContentTypes.Count > 0)
                    {
                        values["ContentTypeId"] = list.Data.ContentTypes[0].Id;
                    }

                    list.Data.Items.Add(data);
                }
                else if (list.Data.EnableModeration && !system && Equals(SPList.Value(old, SPModerationInformation.StatusField), SPList.Value(values, SPModerationInformation.StatusField)))
                {
                    // An edit that does not approve or reject waits for approval again.
                    values[SPModerationInformation.StatusField] = (int)SPModerationStatusType.Pending;
                }

                foreach (KeyValuePair<string, object> stamp in new Dictionary<string, object> { { "Modified", now }, { "Editor", author } })
                {
                    if (added || (!system && Equals(SPList.Value(old, stamp.Key), SPList.Value(values, stamp.Key))))
                    {
                        values[stamp.Key] = stamp.Value;
                    }
                }

                values["FileRef"] = Web.ServerRelativeUrl.TrimEnd('/') + "/" + Url;
                data.Values = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
                UserData siteUser = list.Data == Web.Site.Data.UserInfoList ? Web.Site.Data.Users.FirstOrDefault(u => u.Id == data.Id) : null;
                if (siteUser != null)
                {
                    siteUser.Name = Convert.ToString(SPList.Value(values, "Title"));
                    siteUser.Email = Convert.ToString(SPList.Value(values, "EMail"));
                }

                list.Data.LastItemModifiedDate = now.ToUniversalTime();
                Log(added ? SPChangeType.Add : SPChangeType.Update, old, data.Values, user, now);
            }

            ItemData saved = data;
            SPEventReceiverBase.Fire(list, stored == null ? SPEventReceiverType.ItemAdded : SPEventReceiverType.ItemUpdated, new SPItemEventProperties(list, saved.Id, () => new SPListItem(list, saved), new SPItemEventDataCollection(values)));
            return true;
        }

        /// <summary>Deletes the item between its ItemDeleting and ItemDeleted events.</summary>
        public void Delete()
        {
            ItemData deleted = data;
            if (!SPEventReceiverBase.Fire(list, SPEventReceiverType.ItemDeleting, new SPItemEventProperties(list, ID, () => new SPListItem(list, deleted), new SPItemEventDataCollection(new Dictionary<string, object>()))))
            {
                return;
            }

            SPUser user = Web.CurrentUser;
            lock (FarmData.Current.SyncRoot)
            {
                list.Data.Items.Remove(data);
                Log(SPChangeType.Delete, data.Values, new Dictionary<string, object>(), user, DateTime.Now);
            }

            SPEventReceiverBase.Fire(list, SPEventReceiverType.ItemDeleted, new SPItemEventProperties(list, deleted.Id, () => null, new SPItemEventDataCollection(new Dictionary<string, object>())));
        }

        private void Log(SPChangeType change, Dictionary<string, object> old, Dictionary<string, object> now, SPUser user, DateTime time)
        {
            XElement fields = new XElement(
                "Fields",
                list.Data.Fields.Where(f => !f.Hidden).Select(f => new XElement(
                    "Field",
                    new XAttribute("Name", f.InternalName),
                    new XAttribute("Type", f.Type),
                    Attribute("Old", old, f.InternalName),
                    Attribute("New", now, f.InternalName))));
            list.Data.Changes.Add(new ChangeData
            {
                ChangeNumber = ++FarmData.Current.LastChangeNumber,
                ChangeType = change,
                ItemId = data.Id,
                Time = time.ToUniversalTime(),
                ItemName = Name,
                ItemUrl = Url,
                ModifiedBy = user != null ? user.Name : string.Empty,
                EventXml = fields.ToString(SaveOptions.DisableFormatting)
            });
        }

        private static XAttribute Attribute(string name, Dictionary<string, object> values, string field)
        {
            object value;
            return values.TryGetValue(field, out value) && value != null
                ? new XAttribute(name, value is DateTime ? ((DateTime)value).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture))
                : null;
        }
    }

    /// <summary>The files attached to a list item: files of its web in the list's Attachments/ID folder, saved at once.</summary>
    public class SPAttachmentCollection : IEnumerable<string>
    {
        private readonly SPListItem item;

        internal SPAttachmentCollection(SPListItem item)
        {
            this.item = item;
        }

        /// <summary>The absolute URL of the item's attachments folder, with a closing slash.</summary>
        public string UrlPrefix
        {
            get { return item.Web.Url.TrimEnd('/') + "/" + Folder.Url + "/"; }
        }

        public int Count
        {
            get { return Folder.Files.Count(); }
        }

        /// <summary>The file name of the attachment at the index.</summary>
        public string this[int index]
        {
            get { return Folder.Files.ElementAt(index).Name; }
        }

        private SPFolder Folder
        {
            get { return new SPFolder(item.Web, item.ParentList.Data.Url + "/Attachments/" + item.ID); }
        }

        /// <summary>Attaches the file; an attachment of that name is an error.</summary>
        public void Add(string leafName, byte[] data)
        {
            Folder.Files.Add(leafName, data, false);
        }

        public void Delete(string leafName)
        {
            DeleteNow(leafName);
        }

        /// <summary>Deletes the attachment at once.</summary>
        public void DeleteNow(string leafName)
        {
            SPFile file = Folder.Files[leafName];
            if (!file.Exists)
            {
                throw new ArgumentException(string.Format("The attachment {0} does not exist.", leafName));
            }

            file.Delete();
        }

        public IEnumerator<string> GetEnumerator()
        {
            return Folder.Files.Select(f => f.Name).ToList().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public enum SPModerationStatusType
    {
        Approved = 0,
        Denied = 1,
        Pending = 2,
        Draft = 3,
        Scheduled = 4
    }

    /// <summary>An item's approval status (its _ModerationStatus), saved with the item.</summary>
    public class SPModerationInformation
    {
        internal const string StatusField = "_ModerationStatus";
        private readonly Dictionary<string, object> values;

        internal SPModerationInformation(Dictionary<string, object> values)
        {
            this.values = values;
        }

        public SPModerationStatusType Status
        {
            get { object status; return values.TryGetValue(StatusField, out status) && status != null ? (SPModerationStatusType)Convert.ToInt32(status, System.Globalization.CultureInfo.InvariantCulture) : SPModerationStatusType.Pending; }
            set { values[StatusField] = (int)value; }
        }

        public string Comment { get; set; }
    }
}
