// Stand-in for SharePoint's web (SPWeb) over the in-memory FarmData. Not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPWeb : SPSecurableObject, IDisposable
    {
        internal readonly WebData Data;
        private readonly SPSite site;
        private SPPropertyBag properties;
        private Hashtable allProperties;
        private Dictionary<string, string> allPropertiesLoaded;

        internal SPWeb(SPSite site, WebData data)
        {
            this.site = site;
            Data = data;
        }

        public Guid ID
        {
            get { return Data.Id; }
        }

        public string Title
        {
            get { return Data.Title; }
        }

        public string ServerRelativeUrl
        {
            get { return Data.ServerRelativeUrl; }
        }

        public string Url
        {
            get { return site.Url + Data.ServerRelativeUrl.Substring(site.ServerRelativeUrl.TrimEnd('/').Length).TrimEnd('/'); }
        }

        public SPSite Site
        {
            get { return site; }
        }

        public bool AllowUnsafeUpdates { get; set; }

        public string Name
        {
            get { return Data.ServerRelativeUrl.TrimEnd('/').Split('/').Last(); }
        }

        public bool IsRootWeb
        {
            get { return Data == site.Data.Webs[0]; }
        }

        /// <summary>The workflow templates of the features active on the site and the web.</summary>
        public Workflow.SPWorkflowTemplateCollection WorkflowTemplates
        {
            get { return new Workflow.SPWorkflowTemplateCollection(this); }
        }

        /// <summary>The web's associations: its site workflows.</summary>
        public Workflow.SPWorkflowAssociationCollection WorkflowAssociations
        {
            get { return new Workflow.SPWorkflowAssociationCollection(Data.WorkflowAssociations, this, null); }
        }

        /// <summary>The web's site workflow instances.</summary>
        public Workflow.SPWorkflowCollection Workflows
        {
            get { return new Workflow.SPWorkflowCollection(this); }
        }

        /// <summary>
        /// Runs a batch of list item commands (ows:Batch of Methods with SetList and SetVar Cmd Save or Delete, ID New or
        /// an item's id, and field values "urn:schemas-microsoft-com:office:office#NAME"); returns the results.
        /// </summary>
        public string ProcessBatchData(string strBatchData)
        {
            XElement batch = XElement.Parse(strBatchData.Replace("ows:Batch", "Batch"));
            StringBuilder results = new StringBuilder("<Results>");
            foreach (XElement method in batch.Elements("Method"))
            {
                SPList list = Lists[new Guid((string)method.Element("SetList"))];
                Dictionary<string, string> vars = method.Elements("SetVar").ToDictionary(v => (string)v.Attribute("Name"), v => v.Value);
                string id = vars["ID"];
                if (vars["Cmd"] == "Delete")
                {
                    list.GetItemById(int.Parse(id)).Delete();
                }
                else
                {
                    SPListItem item = id == "New" ? list.AddItem() : list.GetItemById(int.Parse(id));
                    foreach (KeyValuePair<string, string> field in vars.Where(v => v.Key.StartsWith("urn:schemas-microsoft-com:office:office#")))
                    {
                        string name = field.Key.Substring(field.Key.IndexOf('#') + 1);
                        item[name] = list.Fields.GetFieldByInternalName(name).GetFieldValue(field.Value);
                    }

                    item.Update();
                    id = item.ID.ToString();
                }

                results.AppendFormat("<Result ID=\"{0}\" Code=\"0\"><ID>{1}</ID></Result>", (string)method.Attribute("ID"), id);
            }

            return results.Append("</Results>").ToString();
        }

        /// <summary>The webs directly below this web.</summary>
        public SPWebCollection Webs
        {
            get { return new SPWebCollection(this); }
        }

        /// <summary>The culture of the web's language.</summary>
        public System.Globalization.CultureInfo Locale
        {
            get { return new System.Globalization.CultureInfo((int)Data.Language); }
        }

        /// <summary>
        /// Applies the site template ("NAME#CONFIGURATION" of the webtemp files) to a web that has none yet: a configuration
        /// with a ProvisionClass is provisioned by it, others give the web its home page (default.aspx).
        /// </summary>
        public void ApplyWebTemplate(string strWebTemplate)
        {
            if (Data.WebTemplate != null)
            {
                throw new SPException(string.Format("The web site {0} already has a template applied to it.", Url));
            }

            XElement configuration = SPWebCollection.FindTemplate(strWebTemplate);
            if (configuration == null)
            {
                throw new SPException(string.Format("The site template {0} was not found.", strWebTemplate));
            }

            string provisionClass = (string)configuration.Attribute("ProvisionClass");
            if (provisionClass != null)
            {
                SPWebProvisioningProvider provider = (SPWebProvisioningProvider)Activator.CreateInstance(Type.GetType(provisionClass + ", " + (string)configuration.Attribute("ProvisionAssembly"), true));
                provider.Provision(new SPWebProvisioningProperties(this, (string)configuration.Attribute("ProvisionData")));
                return;
            }

            lock (FarmData.Current.SyncRoot)
            {
                Data.WebTemplate = strWebTemplate;
                Data.Files.Add(new FileData { Url = "default.aspx" });
            }
        }

        public uint Language
        {
            get { return Data.Language; }
        }

        public SPRegionalSettings RegionalSettings
        {
            get { return new SPRegionalSettings(Data.Language); }
        }

        public SPListCollection Lists
        {
            get { return new SPListCollection(this); }
        }

        public SPContentTypeCollection ContentTypes
        {
            get { return new SPContentTypeCollection(Data.ContentTypes, null, this); }
        }

        /// <summary>The web's own site columns (those added to the web, as Webs.asmx UpdateColumns adds them).</summary>
        public SPFieldCollection Fields
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    return new SPFieldCollection(Data.Fields ?? (Data.Fields = new List<FieldData>()), null);
                }
            }
        }

        /// <summary>The content types of this web and of the root web.</summary>
        public SPContentTypeCollection AvailableContentTypes
        {
            get { return new SPContentTypeCollection(Data.ContentTypes.Concat(IsRootWeb ? Enumerable.Empty<ContentTypeData>() : site.Data.Webs[0].ContentTypes).ToList(), null, this); }
        }

        /// <summary>SharePoint's list templates and those of the features active on this web and its site.</summary>
        public SPListTemplateCollection ListTemplates
        {
            get
            {
                IEnumerable<SPListTemplate> own = FarmData.BaseSite.Element("ListTemplates").Elements("ListTemplate").Select(t => new SPListTemplate(t, null));
                IEnumerable<SPListTemplate> features = site.Features.Concat(Features)
                    .Where(f => f.Definition != null)
                    .SelectMany(f => f.Definition.Elements("ListTemplate").Select(t => new SPListTemplate(t, System.IO.Path.Combine(f.Definition.RootDirectory, (string)t.Attribute("Name")))));
                return new SPListTemplateCollection(own.Concat(features).ToList());
            }
        }

        public SPGroupCollection SiteGroups
        {
            get { return new SPGroupCollection(this); }
        }

        public SPUserCollection SiteUsers
        {
            get { return new SPUserCollection(this, () => site.Data.Users); }
        }

        /// <summary>The users known to the web: here, as its users are the site collection's, the site's users.</summary>
        public SPUserCollection AllUsers
        {
            get { return SiteUsers; }
        }

        public SPFolder RootFolder
        {
            get { return new SPFolder(this, string.Empty); }
        }

        /// <summary>The web's folders (its root folder's subfolders); the indexer finds any folder by URL.</summary>
        public SPFolderCollection Folders
        {
            get { return RootFolder.SubFolders; }
        }

        /// <summary>SharePoint 2013's user interface.</summary>
        public int UIVersion
        {
            get { return 15; }
        }

        /// <summary>The folder at the URL, relative to the web or server-relative (it need not exist).</summary>
        public SPFolder GetFolder(string strUrl)
        {
            return new SPFolder(this, WebRelativeUrl(strUrl));
        }

        /// <summary>A URL relative to the web: a server-relative or absolute URL under the web, or one relative already.</summary>
        internal string WebRelativeUrl(string url)
        {
            string path = url.StartsWith("/") || url.Contains("://") ? SPWebApplication.ServerRelativePath(url) : url;
            string web = ServerRelativeUrl.TrimEnd('/') + "/";
            return (path.StartsWith(web, StringComparison.OrdinalIgnoreCase) ? path.Substring(web.Length) : path).Trim('/');
        }

        /// <summary>Adds the login to the site's users, if it is not there yet.</summary>
        public SPUser EnsureUser(string logonName)
        {
            lock (FarmData.Current.SyncRoot)
            {
                return new SPUser(site.Data.EnsureUser(logonName), this);
            }
        }

        /// <summary>The file with the unique id.</summary>
        public SPFile GetFile(Guid uniqueId)
        {
            lock (FarmData.Current.SyncRoot)
            {
                FileData file = Data.Files.FirstOrDefault(f => f.UniqueId == uniqueId);
                if (file == null)
                {
                    throw new System.IO.FileNotFoundException(string.Format("The file {0} does not exist.", uniqueId));
                }

                return new SPFile(this, file.Url);
            }
        }

        /// <summary>The file at the URL relative to the web (it need not exist).</summary>
        public SPFile GetFile(string strUrl)
        {
            return new SPFile(this, WebRelativeUrl(strUrl));
        }

        public SPFeatureCollection Features
        {
            get { return new SPFeatureCollection(Data.Features, SPFeatureScope.Web, this); }
        }

        /// <summary>The web's property bag (keys in lower case); Properties.Update saves it.</summary>
        public SPPropertyBag Properties
        {
            get { return properties ?? (properties = new SPPropertyBag(Data)); }
        }

        /// <summary>All the web's properties; Update saves them.</summary>
        public Hashtable AllProperties
        {
            get
            {
                if (allProperties == null)
                {
                    allPropertiesLoaded = Data.CopyProperties();
                    allProperties = new Hashtable(allPropertiesLoaded);
                }

                return allProperties;
            }
        }

        /// <summary>
        /// The user of the request; the farm account where code runs elevated or outside a request; null for anonymous requests.
        /// </summary>
        public SPUser CurrentUser
        {
            get
            {
                HttpContext context = HttpContext.Current;
                string login = "SHAREPOINT\\system";
                if (!site.Elevated && context != null)
                {
                    if (context.User == null || !context.User.Identity.IsAuthenticated)
                    {
                        return null;
                    }

                    login = context.User.Identity.Name;
                }

                return EnsureUser(login);
            }
        }

        /// <summary>Whether the current user is the site collection's administrator (code running elevated is).</summary>
        public bool UserIsSiteAdmin
        {
            get
            {
                SPUser user = CurrentUser;
                return site.Elevated || (user != null && string.Equals(user.LoginName, site.Data.OwnerLogin, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>Whether the current user has the permissions here: a signed-in user may add items, only the site collection's administrator may do more.</summary>
        public bool DoesUserHavePermissions(SPBasePermissions permissionMask)
        {
            return permissionMask == SPBasePermissions.AddListItems ? CurrentUser != null : UserIsSiteAdmin;
        }

        /// <summary>
        /// The site's users as SharePoint's User Information List, kept with the site collection: Title, Name (login),
        /// EMail, SipAddress and the profile fields (Department, JobTitle, MobilePhone, Notes, Picture) a user's item
        /// holds; an item for each user, made from the user when first listed. Saving an item saves its Title and EMail
        /// as the user's name and e-mail.
        /// </summary>
        public SPList SiteUserInfoList
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    ListData data = site.Data.UserInfoList;
                    if (data == null)
                    {
                        data = new ListData { Title = "User Information List", Url = "_catalogs/users", Hidden = true };
                        data.Fields.AddRange(BaseFields());
                        data.Fields.AddRange(new[] { "Title", "Name", "EMail", "SipAddress", "Department", "JobTitle", "MobilePhone" }.Select(name => new FieldData { InternalName = name, Title = name, Type = SPFieldType.Text }));
                        FieldData notes = new FieldData { InternalName = "Notes", Title = "Notes", Type = SPFieldType.Note };
                        notes.SetAttribute("RichText", "TRUE");
                        data.Fields.Add(notes);
                        data.Fields.Add(new FieldData { InternalName = "Picture", Title = "Picture", Type = SPFieldType.URL });
                        site.Data.UserInfoList = data;
                    }

                    foreach (UserData user in site.Data.Users.Where(u => data.Items.All(i => i.Id != u.Id)))
                    {
                        data.Items.Add(new ItemData { Id = user.Id, Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "ID", user.Id }, { "Title", user.Name }, { "Name", user.LoginName }, { "EMail", user.Email } } });
                        data.LastItemId = Math.Max(data.LastItemId, user.Id);
                    }

                    return SPList.Of(this, data);
                }
            }
        }

        /// <summary>The list at the server-relative URL (its root folder or a page in it).</summary>
        public SPList GetList(string strUrl)
        {
            string path = SPWebApplication.ServerRelativePath(strUrl).TrimEnd('/');
            SPList list = Lists.FirstOrDefault(l => SPWebApplication.IsUnder(path, l.ServerRelativeUrl));
            if (list == null)
            {
                throw new System.IO.FileNotFoundException(string.Format("The list {0} could not be found.", strUrl));
            }

            return list;
        }

        public void AddProperty(object key, object value)
        {
            AllProperties.Add(key, value);
        }

        public void DeleteProperty(object key)
        {
            AllProperties.Remove(key);
        }

        public object GetProperty(object key)
        {
            return AllProperties[key];
        }

        public void SetProperty(object key, object value)
        {
            AllProperties[key] = value;
        }

        /// <summary>Saves what changed in AllProperties since they were loaded.</summary>
        public void Update()
        {
            if (allProperties != null)
            {
                Dictionary<string, string> current = allProperties.Cast<DictionaryEntry>().ToDictionary(e => e.Key.ToString(), e => e.Value == null ? null : e.Value.ToString(), StringComparer.OrdinalIgnoreCase);
                Data.WriteProperties(allPropertiesLoaded, current);
                allPropertiesLoaded = current;
            }
        }

        public void Dispose()
        {
        }

        /// <summary>The web above this one (null for the site collection's root web).</summary>
        public SPWeb ParentWeb
        {
            get
            {
                if (IsRootWeb)
                {
                    return null;
                }

                WebData parent = site.Data.Webs
                    .Where(w => w != Data && Data.ServerRelativeUrl.StartsWith(w.ServerRelativeUrl.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(w => w.ServerRelativeUrl.Length)
                    .FirstOrDefault();
                return parent == null ? null : new SPWeb(site, parent);
            }
        }

        /// <summary>The web's permission levels: its own, else its parent web's (the root web starts with SharePoint's own).</summary>
        public SPRoleDefinitionCollection RoleDefinitions
        {
            get { return new SPRoleDefinitionCollection(this); }
        }

        internal override SPSecurableObject SecurableParent
        {
            get { return ParentWeb; }
        }

        internal override SPWeb SecurableWeb
        {
            get { return this; }
        }

        /// <summary>The web's own assignments; a root web always has its own (none at first, as a new site collection's).</summary>
        internal override List<RoleAssignmentData> OwnRoleAssignments
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    if (Data.RoleAssignments == null && IsRootWeb)
                    {
                        Data.RoleAssignments = new List<RoleAssignmentData>();
                    }

                    return Data.RoleAssignments;
                }
            }

            set
            {
                Data.RoleAssignments = value;
            }
        }

        /// <summary>The web's lists and items, and the subwebs that inherit from it, inherit again.</summary>
        internal override void ClearSubscopes()
        {
            lock (FarmData.Current.SyncRoot)
            {
                foreach (ListData list in Data.Lists)
                {
                    list.RoleAssignments = null;
                    list.Items.ForEach(i => i.RoleAssignments = null);
                }

                foreach (SPWeb web in Webs.Where(w => w.Data.RoleAssignments == null))
                {
                    web.ClearSubscopes();
                }
            }
        }

        /// <summary>The fields every list has.</summary>
        internal static IEnumerable<FieldData> BaseFields()
        {
            yield return new FieldData { InternalName = "ID", Title = "ID", Type = SPFieldType.Counter };
            yield return new FieldData { InternalName = "ContentTypeId", Title = "Content Type ID", Type = SPFieldType.Text, Hidden = true };
            yield return new FieldData { InternalName = "Created", Title = "Created", Type = SPFieldType.DateTime };
            yield return new FieldData { InternalName = "Modified", Title = "Modified", Type = SPFieldType.DateTime };
            yield return new FieldData { InternalName = "Author", Title = "Created By", Type = SPFieldType.User };
            yield return new FieldData { InternalName = "Editor", Title = "Modified By", Type = SPFieldType.User };
            yield return new FieldData { InternalName = "FileRef", Title = "URL Path", Type = SPFieldType.Text, Hidden = true };
        }

        /// <summary>The fields of a feature list template's schema.xml.</summary>
        internal static IEnumerable<FieldData> SchemaFields(SPListTemplate template)
        {
            string schema = template.FieldsFolder == null ? null : System.IO.Path.Combine(template.FieldsFolder, "schema.xml");
            return schema == null || !System.IO.File.Exists(schema)
                ? Enumerable.Empty<FieldData>()
                : XElement.Load(schema).Descendants().Where(e => e.Name.LocalName == "Field" && e.Parent.Name.LocalName == "Fields").Select(FieldData.FromXml).ToList();
        }
    }

    /// <summary>The calendar a date is shown in.</summary>
    public enum SPCalendarType
    {
        None = 0,
        Gregorian = 1
    }

    public class SPRegionalSettings
    {
        internal SPRegionalSettings(uint localeId)
        {
            LocaleId = localeId;
        }

        public uint LocaleId { get; private set; }

        /// <summary>The web's time zone: the server's where it is one of them, else UTC.</summary>
        public SPTimeZone TimeZone
        {
            get { return TimeZones.FirstOrDefault(z => z.Info.Id == TimeZoneInfo.Local.Id) ?? TimeZones.First(z => z.ID == 93); }
        }

        /// <summary>The time zones a web may have.</summary>
        public IEnumerable<SPTimeZone> TimeZones
        {
            get { return SPTimeZone.All; }
        }
    }

    /// <summary>A time zone by SharePoint's id (a few of SharePoint's zones).</summary>
    public class SPTimeZone
    {
        internal static readonly SPTimeZone[] All =
        {
            new SPTimeZone(2, "(UTC) Dublin, Edinburgh, Lisbon, London", "Europe/London"),
            new SPTimeZone(3, "(UTC+01:00) Brussels, Copenhagen, Madrid, Paris", "Europe/Paris"),
            new SPTimeZone(4, "(UTC+01:00) Amsterdam, Berlin, Bern, Rome, Stockholm, Vienna", "Europe/Berlin"),
            new SPTimeZone(10, "(UTC-05:00) Eastern Time (US and Canada)", "America/New_York"),
            new SPTimeZone(13, "(UTC-08:00) Pacific Time (US and Canada)", "America/Los_Angeles"),
            new SPTimeZone(51, "(UTC+03:00) Moscow, St. Petersburg", "Europe/Moscow"),
            new SPTimeZone(93, "(UTC) Coordinated Universal Time", "UTC")
        };

        private SPTimeZone(ushort id, string description, string zone)
        {
            ID = id;
            Description = description;
            Info = TimeZoneInfo.FindSystemTimeZoneById(zone);
        }

        internal TimeZoneInfo Info { get; private set; }

        public ushort ID { get; private set; }

        public string Description { get; private set; }

        public SPTimeZoneInformation Information
        {
            get { return new SPTimeZoneInformation((int)-Info.BaseUtcOffset.TotalMinutes); }
        }

        public DateTime UTCToLocalTime(DateTime date)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date, DateTimeKind.Utc), Info);
        }

        public DateTime LocalTimeToUTC(DateTime date)
        {
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(date, DateTimeKind.Unspecified), Info);
        }
    }

    public class SPTimeZoneInformation
    {
        internal SPTimeZoneInformation(int bias)
        {
            Bias = bias;
        }

        /// <summary>Minutes to add to the zone's time for UTC.</summary>
        public int Bias { get; private set; }
    }
}
