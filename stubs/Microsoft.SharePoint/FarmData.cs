// Stand-in for SharePoint's configuration and content databases: the farm's state as plain data classes that
// every SharePoint object of the stand-in reads and writes, saved to the farm file that every process using the
// stand-in loads (named by the environment variable SHAREPOINT_FARM_FILE). Not the real product.
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Hosting;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    [Serializable]
    internal class FarmData
    {
        [ThreadStatic]
        private static int exclusive;

        private static readonly object ExclusiveRoot = new object();

        private static FarmData current = Load(null);

        /// <summary>The farm as this process last loaded or saved it.</summary>
        public static FarmData Current
        {
            get { return current; }
        }

        [NonSerialized]
        public object SyncRoot = new object();

        /// <summary>The root of the hive (TEMPLATE, CONFIG, ...) of the process that hosts the web application.</summary>
        public string HivePath;

        [NonSerialized]
        private string file;

        [NonSerialized]
        private byte[] saved;
        public Guid Id = Guid.NewGuid();
        public Guid ContentServiceId = Guid.NewGuid();
        public string Url = "http://localhost/";
        public List<FeatureData> FarmFeatures = new List<FeatureData>();
        public WebApplicationData WebApplication = new WebApplicationData();
        public WebApplicationData AdminWebApplication = new WebApplicationData { Name = "SharePoint Central Administration v4" };
        public List<JobData> Jobs = new List<JobData>();
        public List<AlertTemplateData> AlertTemplates;
        public List<SolutionData> Solutions = new List<SolutionData>();
        public int LastChangeNumber;
        public List<object> PersistedObjects = new List<object>();
        public List<Guid> UninstalledFeatures = new List<Guid>();
        public List<SPWebConfigModification> ContentServiceWebConfigModifications = new List<SPWebConfigModification>();
        public System.Collections.Hashtable Properties = new System.Collections.Hashtable();
        public UserProfileServiceData UserProfiles = new UserProfileServiceData();
        public Dictionary<string, string> SecureStore = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The managed metadata service's term stores (null: not created yet).</summary>
        [OptionalField]
        public List<TermStoreData> TermStores;

        /// <summary>The farm file: SHAREPOINT_FARM_FILE, else sharepoint.farm in the temporary folder.</summary>
        public static string FilePath
        {
            get { return Environment.GetEnvironmentVariable("SHAREPOINT_FARM_FILE") ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sharepoint.farm"); }
        }

        /// <summary>
        /// The root of the host's SharePoint files (web.config, TEMPLATE, CONFIG, LOGS): the web root, or, in other
        /// programs, the web root the farm was hosted on.
        /// </summary>
        public static string SetupPath
        {
            get { return HostingEnvironment.IsHosted ? HostingEnvironment.ApplicationPhysicalPath : Current.HivePath ?? AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>Writes the farm to the farm file (through a temporary file), when it changed since it was loaded or saved.</summary>
        public void Save()
        {
            lock (SyncRoot)
            {
                if (HostingEnvironment.IsHosted)
                {
                    HivePath = HostingEnvironment.ApplicationPhysicalPath;
                }

                byte[] bytes;
                using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
                {
                    new BinaryFormatter { SurrogateSelector = new PersistedObjectSurrogate() }.Serialize(stream, this);
                    bytes = stream.ToArray();
                }

                if (saved == null || !bytes.SequenceEqual(saved))
                {
                    System.IO.File.WriteAllBytes(file + ".tmp", bytes);
                    System.IO.File.Delete(file);
                    System.IO.File.Move(file + ".tmp", file);
                    saved = bytes;
                }
            }
        }

        /// <summary>
        /// Runs the code (a request: reading the farm again, changing it, saving it) while no other process or thread
        /// runs one on the same farm file, as the server's database serializes the writes of its requests.
        /// </summary>
        public static T Exclusive<T>(Func<T> code)
        {
            if (exclusive > 0)
            {
                return code();
            }

            // The threads of a process take turns on a lock of their own: closing the lock file in one thread would
            // release another's lock on it. The processes lock the file's first byte, a lock the system keeps.
            lock (ExclusiveRoot)
            {
                using (System.IO.FileStream held = new System.IO.FileStream(FilePath + ".lock", System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite))
                {
                    while (true)
                    {
                        try
                        {
                            held.Lock(0, 1);
                            break;
                        }
                        catch (System.IO.IOException)
                        {
                            System.Threading.Thread.Sleep(5);
                        }
                    }

                    exclusive++;
                    try
                    {
                        return code();
                    }
                    finally
                    {
                        exclusive--;
                    }
                }
            }
        }

        /// <summary>
        /// Loads the farm file again when another process (the host, a client program) saved it since this process
        /// loaded or saved it, as SharePoint's databases show every process the others' changes (Current is then a new
        /// object). Called where this process has saved its own changes: before a host request or verb, before a client
        /// query.
        /// </summary>
        public static void Refresh()
        {
            lock (typeof(FarmData))
            {
                string path = FilePath;
                byte[] bytes = System.IO.File.Exists(path) ? System.IO.File.ReadAllBytes(path) : null;
                if (path != current.file || (bytes != null && (current.saved == null || !bytes.SequenceEqual(current.saved))))
                {
                    current = Load(bytes);
                }
            }
        }

        private static FarmData Load(byte[] bytes)
        {
            string path = FilePath;
            FarmData farm = new FarmData();
            if (bytes == null && System.IO.File.Exists(path))
            {
                bytes = System.IO.File.ReadAllBytes(path);
            }

            if (bytes != null)
            {
                using (System.IO.MemoryStream stream = new System.IO.MemoryStream(bytes))
                {
                    farm = (FarmData)new BinaryFormatter { SurrogateSelector = new PersistedObjectSurrogate() }.Deserialize(stream);
                }
            }

            farm.file = path;
            farm.saved = bytes;
            if (current == null)
            {
                AppDomain.CurrentDomain.DomainUnload += (sender, e) => current.Save();
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => current.Save();
            }

            return farm;
        }

        [OnDeserialized]
        private void Deserialized(StreamingContext context)
        {
            SyncRoot = new object();
        }

        /// <summary>
        /// Keeps the parts' persisted objects whose classes are not serializable, as SharePoint keeps them whatever
        /// their class: by their fields.
        /// </summary>
        private sealed class PersistedObjectSurrogate : ISurrogateSelector, ISerializationSurrogate
        {
            private ISurrogateSelector next;

            public void ChainSelector(ISurrogateSelector selector)
            {
                next = selector;
            }

            public ISurrogateSelector GetNextSelector()
            {
                return next;
            }

            public ISerializationSurrogate GetSurrogate(Type type, StreamingContext context, out ISurrogateSelector selector)
            {
                selector = this;
                return typeof(SPPersistedObject).IsAssignableFrom(type) && !type.IsSerializable ? this : null;
            }

            public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
            {
                foreach (System.Reflection.FieldInfo field in Fields(obj.GetType()))
                {
                    info.AddValue(field.DeclaringType.FullName + "." + field.Name, field.GetValue(obj));
                }
            }

            public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
            {
                foreach (System.Reflection.FieldInfo field in Fields(obj.GetType()))
                {
                    field.SetValue(obj, info.GetValue(field.DeclaringType.FullName + "." + field.Name, field.FieldType));
                }

                return obj;
            }

            private static IEnumerable<System.Reflection.FieldInfo> Fields(Type type)
            {
                for (; type != null && type != typeof(object); type = type.BaseType)
                {
                    foreach (System.Reflection.FieldInfo field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        if (!field.IsNotSerialized)
                        {
                            yield return field;
                        }
                    }
                }
            }
        }

        /// <summary>SharePoint's own content types and list templates (TEMPLATE/XML/basesite.xml).</summary>
        public static XElement BaseSite
        {
            get { return XElement.Load(System.IO.Path.Combine(SetupPath, "TEMPLATE", "XML", "basesite.xml")); }
        }
    }

    [Serializable]
    internal class WebApplicationData
    {
        public Guid Id = Guid.NewGuid();
        public string Name = "SharePoint - localhost";
        public string OutboundMailSenderAddress = "sharepoint@localhost";

        /// <summary>The outgoing e-mail settings' server (stsadm -o email): empty for none; null, as in farm files from before, the host's mail folder.</summary>
        [OptionalField]
        public string OutboundMailServer;

        /// <summary>The outgoing e-mail settings' reply-to address; null: the sender's.</summary>
        [OptionalField]
        public string OutboundMailReplyToAddress;

        public List<FeatureData> Features = new List<FeatureData>();
        public List<SiteData> Sites = new List<SiteData>();
        public List<SPWebConfigModification> WebConfigModifications = new List<SPWebConfigModification>();
        public System.Collections.Hashtable Properties = new System.Collections.Hashtable();
        public List<SPWebConfigModification> AppliedWebConfigModifications = new List<SPWebConfigModification>();
    }

    [Serializable]
    internal class JobData
    {
        public Guid Id = Guid.NewGuid();
        public string Name;
        public string Type;
        public Guid ParentId;
        public SPJobLockType LockType;
        public SPSchedule Schedule;
        public DateTime LastRun;
        public System.Collections.Hashtable Properties = new System.Collections.Hashtable();
        public bool IsDisabled;
        public bool RunNow;
        public DateTime Running;
        public int Progress;
    }

    [Serializable]
    internal class SiteData
    {
        public Guid Id = Guid.NewGuid();
        public string ServerRelativeUrl;
        public List<FeatureData> Features = new List<FeatureData>();
        public List<WebData> Webs = new List<WebData>();
        public List<UserData> Users = new List<UserData>();
        public List<GroupData> Groups = new List<GroupData>();
        public int LastPrincipalId;
        public string OwnerLogin;

        /// <summary>The User Information List: an item for each user (its ID the user's), with the user's profile fields.</summary>
        [OptionalField]
        public ListData UserInfoList;

        public UserData EnsureUser(string login)
        {
            UserData user = Users.FirstOrDefault(u => string.Equals(u.LoginName, login, StringComparison.OrdinalIgnoreCase));
            if (user == null)
            {
                string[] parts = login.ToLowerInvariant().Split('\\', '|');
                user = new UserData { Id = ++LastPrincipalId, LoginName = login, Name = login.Split('\\', '|').Last(), Sid = SidOf(login), Email = parts[parts.Length - 1] + "@" + (parts.Length > 1 ? parts[parts.Length - 2] : "localhost") + ".local" };
                FromDirectory(user);
                Users.Add(user);
            }

            return user;
        }

        // A Windows login of the computer's domain (DOMAIN\\name, its NetBIOS name the first label of its DNS name, as by
        // default) is resolved through the directory, as the farm account: the user's SID, display name and e-mail there.
        // Other logins, a user the directory does not have, or no domain to reach keep the values made up for them.
        private static void FromDirectory(UserData user)
        {
            bool ofDomain;
            ResultPropertyCollection properties = DirectoryUser(user.LoginName, out ofDomain);
            if (properties == null)
            {
                return;
            }

            user.Sid = new SecurityIdentifier((byte[])properties["objectSid"][0], 0).Value;
            user.Name = properties.Contains("displayName") ? (string)properties["displayName"][0] : user.Name;
            user.Email = properties.Contains("mail") ? (string)properties["mail"][0] : user.Email;
        }

        /// <summary>
        /// The properties (objectSid, displayName, mail) of the directory's user (or, <paramref name="orGroup"/>, group) of a
        /// Windows login (or Windows claim) of the computer's domain, or null; <paramref name="ofDomain"/> tells whether
        /// the login is of that domain (false for other logins, or no domain to reach). The name is matched as it is
        /// (its filter characters escaped, RFC 4515).
        /// </summary>
        internal static ResultPropertyCollection DirectoryUser(string login, out bool ofDomain, bool orGroup = false)
        {
            ofDomain = false;
            string[] account = login.Substring(login.LastIndexOf('|') + 1).Split('\\');
            Domain domain;
            try
            {
                domain = account.Length == 2 ? Domain.GetComputerDomain() : null;
            }
            catch (ActiveDirectoryObjectNotFoundException)
            {
                return null;
            }
            catch (ActiveDirectoryServerDownException)
            {
                return null;
            }

            if (domain == null || !string.Equals(account[0], domain.Name.Split('.')[0], StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            ofDomain = true;
            string objectClass = orGroup ? "(|(objectClass=user)(objectClass=group))" : "(objectClass=user)";
            string name = Regex.Replace(account[1], "[\\\\*()\0]", c => "\\" + ((int)c.Value[0]).ToString("x2"));
            using (DirectoryEntry root = domain.GetDirectoryEntry())
            using (DirectorySearcher searcher = new DirectorySearcher(root, "(&" + objectClass + "(sAMAccountName=" + name + "))", new[] { "objectSid", "displayName", "mail" }))
            {
                SearchResult result = searcher.FindOne();
                return result == null ? null : result.Properties;
            }
        }

        // A stable Windows-style SID for a login name.
        private static string SidOf(string login)
        {
            byte[] hash;
            using (MD5 md5 = MD5.Create())
            {
                hash = md5.ComputeHash(Encoding.UTF8.GetBytes(login.ToLowerInvariant()));
            }

            return string.Format("S-1-5-21-{0}-{1}-{2}-{3}", BitConverter.ToUInt32(hash, 0), BitConverter.ToUInt32(hash, 4), BitConverter.ToUInt32(hash, 8), 1000 + BitConverter.ToUInt32(hash, 12) % 100000);
        }
    }

    [Serializable]
    internal class WebData
    {
        public Guid Id = Guid.NewGuid();
        public string ServerRelativeUrl;
        public string Title;
        public Dictionary<string, string> Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<FeatureData> Features = new List<FeatureData>();
        public uint Language = 1033;
        public List<ListData> Lists = new List<ListData>();
        public List<ContentTypeData> ContentTypes = new List<ContentTypeData>();
        public List<AlertData> Alerts = new List<AlertData>();
        public List<FileData> Files = new List<FileData>();
        public List<string> Folders = new List<string>();
        public string WebTemplate;
        public List<WorkflowAssociationData> WorkflowAssociations = new List<WorkflowAssociationData>();
        public List<WorkflowData> Workflows = new List<WorkflowData>();

        /// <summary>The web's SharePoint 2013 workflow definitions (the workflow services store).</summary>
        [OptionalField]
        public List<WorkflowDefinitionData> WorkflowDefinitions;

        /// <summary>The web's SharePoint 2013 workflow subscriptions (the workflow services store).</summary>
        [OptionalField]
        public List<WorkflowSubscriptionData> WorkflowSubscriptions;

        /// <summary>The web's SharePoint Designer workflow templates: the web-relative URLs of the workflow configuration files published.</summary>
        [OptionalField]
        public List<string> WorkflowConfigs;

        /// <summary>The web's permission levels (null: its parent web's; a root web gets SharePoint's own when first read).</summary>
        [OptionalField]
        public List<RoleDefinitionData> RoleDefinitions;

        /// <summary>The web's own role assignments (null: inherited from the parent web; a root web's are always its own).</summary>
        [OptionalField]
        public List<RoleAssignmentData> RoleAssignments;

        /// <summary>The web's own site columns besides its content types' fields (null: none yet).</summary>
        [OptionalField]
        public List<FieldData> Fields;

        /// <summary>A new web with SharePoint's own content types.</summary>
        public static WebData Create(string serverRelativeUrl, string title, uint language)
        {
            return new WebData
            {
                ServerRelativeUrl = serverRelativeUrl,
                Title = title,
                Language = language,
                ContentTypes = FarmData.BaseSite.Element("ContentTypes").Elements("ContentType")
                    .Select(c => new ContentTypeData { Id = (string)c.Attribute("ID"), Name = (string)c.Attribute("Name"), Fields = c.Elements("Field").Select(BuiltInField).ToList() })
                    .ToList()
            };
        }

        /// <summary>A field of SharePoint's own content types: one ID for its name in every web, as SharePoint's own fields have.</summary>
        private static FieldData BuiltInField(XElement field)
        {
            FieldData data = FieldData.FromXml(field);
            if (field.Attribute("ID") == null)
            {
                using (MD5 md5 = MD5.Create())
                {
                    data.Id = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(data.InternalName)));
                }
            }

            return data;
        }

        /// <summary>
        /// Writes what changed since a copy of the properties was loaded: changed and new entries, deletions of
        /// entries removed from the copy or set to null. Other entries, written since by others, stay as they are.
        /// </summary>
        public void WriteProperties(Dictionary<string, string> loaded, Dictionary<string, string> current)
        {
            lock (FarmData.Current.SyncRoot)
            {
                foreach (string key in loaded.Keys.Where(k => !current.ContainsKey(k)))
                {
                    Properties.Remove(key);
                }

                foreach (KeyValuePair<string, string> property in current)
                {
                    string old;
                    if (property.Value == null)
                    {
                        Properties.Remove(property.Key);
                    }
                    else if (!loaded.TryGetValue(property.Key, out old) || old != property.Value)
                    {
                        Properties[property.Key] = property.Value;
                    }
                }
            }
        }

        public Dictionary<string, string> CopyProperties()
        {
            lock (FarmData.Current.SyncRoot)
            {
                return new Dictionary<string, string>(Properties, StringComparer.OrdinalIgnoreCase);
            }
        }
    }

    [Serializable]
    internal class GroupData
    {
        public int Id;
        public string Name;
        public List<int> UserIds = new List<int>();
    }

    [Serializable]
    internal class FileData
    {
        public Guid UniqueId = Guid.NewGuid();
        public List<byte[]> Versions = new List<byte[]>();

        /// <summary>The ids of Versions (512 * major + minor); farm files without them kept 1.0, 2.0, ...</summary>
        [OptionalField]
        public List<int> VersionIds;

        /// <summary>The current version's id; 0 in farm files without it: the major version after the last kept.</summary>
        [OptionalField]
        public int Version;

        /// <summary>Whether the file is checked out (its content before the check-out kept as the last version).</summary>
        [OptionalField]
        public bool CheckedOut;
        public string Url;
        public byte[] Content;
        public DateTime Created = DateTime.Now;
        public DateTime Modified = DateTime.Now;
        public List<WebPartData> WebParts = new List<WebPartData>();
    }

    [Serializable]
    internal class WebPartData
    {
        public Guid Id = Guid.NewGuid();
        public string Type;
        public string ZoneId;
        public string Title;
        public Dictionary<string, string> Properties = new Dictionary<string, string>();

        /// <summary>The web part's ID on its page (SharePoint's g_ and its storage key).</summary>
        public string ControlId
        {
            get { return "g_" + Id.ToString().Replace('-', '_'); }
        }
    }

    [Serializable]
    internal class FeatureData
    {
        public Guid DefinitionId;

        [OptionalField]
        public DateTime TimeActivated;
    }

    [Serializable]
    internal class UserData
    {
        public int Id;
        public string LoginName;
        public string Name;
        public string Sid;
        public string Email;
    }

    [Serializable]
    internal class ListData
    {
        public Guid Id = Guid.NewGuid();
        public string Title;
        public string Description;
        public string Url;
        public int TemplateType;
        public SPBaseType BaseType;
        public bool Hidden;
        public DateTime Created = DateTime.UtcNow;
        public bool AllowDeletion = true;
        public bool EnableAttachments = true;
        public bool EnableModeration;
        public bool EnableVersioning;
        [OptionalField]
        public bool EnableMinorVersions;

        /// <summary>The list's views, its default one first (All Items, its page the list's AllItems.aspx).</summary>
        public List<ViewData> Views = new List<ViewData> { new ViewData { Title = "All Items" } };
        public List<WorkflowAssociationData> WorkflowAssociations = new List<WorkflowAssociationData>();
        public List<FieldData> Fields = new List<FieldData>();
        public List<ContentTypeData> ContentTypes = new List<ContentTypeData>();
        public List<ItemData> Items = new List<ItemData>();
        public int LastItemId;
        public DateTime LastItemModifiedDate = DateTime.UtcNow;
        public List<ChangeData> Changes = new List<ChangeData>();

        /// <summary>The list's event receiver registrations, in the order they were added.</summary>
        [OptionalField]
        public List<EventReceiverData> EventReceivers = new List<EventReceiverData>();

        /// <summary>The list's own role assignments (null: inherited from its web).</summary>
        [OptionalField]
        public List<RoleAssignmentData> RoleAssignments;
    }

    /// <summary>A view of a list: its title, page (server-relative; null: the list's AllItems.aspx), query, fields and row limit.</summary>
    [Serializable]
    internal class ViewData
    {
        public Guid Id = Guid.NewGuid();
        public string Title;
        public string Url;
        public string Query;
        public List<string> Fields = new List<string>();
        public uint RowLimit;
        public bool Paged;
    }

    /// <summary>An event receiver registered on a list: the event, and the receiver's assembly and class.</summary>
    [Serializable]
    internal class EventReceiverData
    {
        public SPEventReceiverType Type;
        public string Assembly;
        public string Class;
    }

    [Serializable]
    internal class FieldData
    {
        public Guid Id = Guid.NewGuid();
        public string InternalName;
        public string Title;
        public SPFieldType Type;
        public bool Hidden;
        public List<string> Choices = new List<string>();
        public string DefaultValue;
        public string LookupList;
        public bool AllowMultipleValues;
        public bool ReadOnly;
        public int RelationshipDeleteBehavior;

        /// <summary>The custom field type (a TypeName of TEMPLATE/XML/fldtypes_*.xml), or null; Type is then its parent type.</summary>
        [OptionalField]
        public string TypeName;

        /// <summary>The field of the looked-up list whose value a lookup shows (ShowField).</summary>
        [OptionalField]
        public string LookupField;

        [OptionalField]
        public bool? ShowInDisplayForm;

        [OptionalField]
        public bool? ShowInNewForm;

        [OptionalField]
        public bool? ShowInEditForm;

        [OptionalField]
        public bool? ShowInViewForms;

        [OptionalField]
        public bool LinkToItem;

        /// <summary>The attributes of the field's schema, by name (Required, Format, Min, RichText, ...).</summary>
        [OptionalField]
        public Dictionary<string, string> Attributes;

        /// <summary>The elements of the field's schema other than its choices and default (Formula, FieldRefs, Customization, ...), as XML.</summary>
        [OptionalField]
        public string Elements;

        /// <summary>A field of a content type (basesite.xml) or list schema (schema.xml).</summary>
        public static FieldData FromXml(XElement field)
        {
            XNamespace ns = field.Name.Namespace;
            string baseType = SPFieldTypeDefinition.BaseTypeName((string)field.Attribute("Type") ?? "Text");
            return new FieldData
            {
                Attributes = field.Attributes().GroupBy(a => a.Name.LocalName, StringComparer.OrdinalIgnoreCase).ToDictionary(a => a.Key, a => a.First().Value, StringComparer.OrdinalIgnoreCase),
                Id = field.Attribute("ID") != null ? new Guid((string)field.Attribute("ID")) : Guid.NewGuid(),
                InternalName = (string)field.Attribute("StaticName") ?? (string)field.Attribute("Name"),
                Title = (string)field.Attribute("DisplayName") ?? (string)field.Attribute("Name"),
                Type = string.Equals(baseType, "MultiChoice", StringComparison.OrdinalIgnoreCase) ? SPFieldType.MultiChoice : (SPFieldType)Enum.Parse(typeof(SPFieldType), baseType.Replace("Multi", string.Empty), true),
                TypeName = SPFieldTypeDefinition.Find((string)field.Attribute("Type")) != null ? (string)field.Attribute("Type") : null,
                AllowMultipleValues = SPFieldTypeDefinition.BaseTypeName((string)field.Attribute("Type") ?? string.Empty).EndsWith("Multi", StringComparison.Ordinal) || string.Equals((string)field.Attribute("Mult"), "TRUE", StringComparison.OrdinalIgnoreCase),
                ReadOnly = string.Equals((string)field.Attribute("ReadOnly"), "TRUE", StringComparison.OrdinalIgnoreCase),
                LookupList = (string)field.Attribute("List"),
                LookupField = (string)field.Attribute("ShowField"),
                Elements = string.Concat(field.Elements().Where(e => e.Name.LocalName != "CHOICES" && e.Name.LocalName != "Default").Select(e => Plain(e).ToString(SaveOptions.DisableFormatting))),
                Hidden = string.Equals((string)field.Attribute("Hidden"), "TRUE", StringComparison.OrdinalIgnoreCase),
                Choices = field.Elements(ns + "CHOICES").Elements(ns + "CHOICE").Select(c => c.Value).ToList(),
                DefaultValue = (string)field.Element(ns + "Default"),
                ShowInNewForm = field.Attribute("ShowInNewForm") == null ? (bool?)null : string.Equals((string)field.Attribute("ShowInNewForm"), "TRUE", StringComparison.OrdinalIgnoreCase),
                ShowInEditForm = field.Attribute("ShowInEditForm") == null ? (bool?)null : string.Equals((string)field.Attribute("ShowInEditForm"), "TRUE", StringComparison.OrdinalIgnoreCase)
            };
        }

        /// <summary>A copy of the element with its elements' and attributes' names in no namespace, as a field's schema is written.</summary>
        private static XElement Plain(XElement element)
        {
            return new XElement(element.Name.LocalName,
                element.Attributes().Where(a => !a.IsNamespaceDeclaration).Select(a => new XAttribute(a.Name.LocalName, a.Value)),
                element.Nodes().Select(n => n is XElement ? Plain((XElement)n) : n));
        }

        public FieldData Copy()
        {
            FieldData copy = (FieldData)MemberwiseClone();
            copy.Choices = new List<string>(Choices);
            return copy;
        }

        /// <summary>The schema's attribute, or null.</summary>
        public string Attribute(string name)
        {
            string value;
            return Attributes != null && Attributes.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>Whether the schema's attribute is TRUE.</summary>
        public bool IsTrue(string name)
        {
            return string.Equals(Attribute(name), "TRUE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Sets the attribute (in a dictionary of its own, so a copy's change stays the copy's).</summary>
        public void SetAttribute(string name, string value)
        {
            Attributes = Attributes == null ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) : new Dictionary<string, string>(Attributes, StringComparer.OrdinalIgnoreCase);
            Attributes[name] = value;
        }
    }

    [Serializable]
    internal class ContentTypeData
    {
        public string Id;
        public string Name;
        public List<FieldData> Fields = new List<FieldData>();

        [OptionalField]
        public bool ReadOnly;

        /// <summary>The workflows associated with the content type (null: none yet).</summary>
        [OptionalField]
        public List<WorkflowAssociationData> WorkflowAssociations;

        /// <summary>The XML documents of the content type (each an XmlDocument element with its NamespaceURI; null: none yet).</summary>
        [OptionalField]
        public List<string> XmlDocuments;
    }

    [Serializable]
    internal class ItemData
    {
        public int Id;
        public Guid UniqueId = Guid.NewGuid();
        public Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The item's own role assignments (null: inherited from its list).</summary>
        [OptionalField]
        public List<RoleAssignmentData> RoleAssignments;
    }

    /// <summary>A permission level: its permissions, and the type of SharePoint's own levels (None for others).</summary>
    [Serializable]
    internal class RoleDefinitionData
    {
        public int Id;
        public string Name;
        public string Description = string.Empty;
        public int Order;
        public SPBasePermissions BasePermissions;
        public SPRoleType Type;
        public bool Hidden;
    }

    /// <summary>A role assignment: a user or group (by id) and the ids of its permission levels.</summary>
    [Serializable]
    internal class RoleAssignmentData
    {
        public int PrincipalId;
        public List<int> RoleDefinitionIds = new List<int>();

        public RoleAssignmentData Copy()
        {
            return new RoleAssignmentData { PrincipalId = PrincipalId, RoleDefinitionIds = new List<int>(RoleDefinitionIds) };
        }
    }

    /// <summary>One change of a list item: the change log, and the alert engine's pending event.</summary>
    [Serializable]
    internal class ChangeData
    {
        public int ChangeNumber;
        public SPChangeType ChangeType;
        public int ItemId;
        public DateTime Time;
        public string ItemName;
        public string ItemUrl;
        public string ModifiedBy;
        public string EventXml;
    }

    [Serializable]
    internal class AlertData
    {
        public Guid Id = Guid.NewGuid();
        public string Title;
        public Guid ListId;
        public int ItemId;
        public int UserId;
        public SPAlertType AlertType;
        public SPEventType EventType;
        public SPAlertFrequency Frequency;
        public int LastChangeNumber;
    }

    [Serializable]
    internal class AlertTemplateData
    {
        public Guid Id = Guid.NewGuid();
        public string Name;
        public string Xml;
    }

    [Serializable]
    internal class SolutionData
    {
        public Guid Id;
        public string Name;
        public bool Deployed;
    }
}

namespace Microsoft.SharePoint
{
    /// <summary>The User Profile Service application's store: its profile properties (and sections) and the profiles.</summary>
    [Serializable]
    internal class UserProfileServiceData
    {
        public Guid Id = Guid.NewGuid();

        /// <summary>The accounts with Full Control of the service application (its administrators).</summary>
        public List<string> Administrators = new List<string>();

        public List<ProfilePropertyData> Properties = new[] { "AccountName", "PreferredName", "FirstName", "LastName", "UserName", "WorkEmail", "WorkPhone", "CellPhone", "Department", "Title" }
            .Select(n => new ProfilePropertyData { Name = n, DisplayName = n, Type = "string", InProfileType = true, InSubtype = true })
            .Concat(new[] { "SPS-Section-BasicInfo", "SPS-Section-ContactInfo" }.Select(n => new ProfilePropertyData { Name = n, DisplayName = n, IsSection = true }))
            .ToList();

        public List<UserProfileData> Profiles = new List<UserProfileData>();
    }

    [Serializable]
    internal class ProfilePropertyData
    {
        public string Name;
        public string DisplayName;
        public string Description;
        public string Type;
        public int Length;
        public bool IsSection;
        public bool InProfileType;
        public bool IsVisibleOnEditor;
        public bool IsVisibleOnViewer;
        public bool InSubtype;
        public bool IsUserEditable;
        public int PrivacyPolicy;
        public int DefaultPrivacy;

        public ProfilePropertyData Copy()
        {
            return (ProfilePropertyData)MemberwiseClone();
        }
    }

    [Serializable]
    internal class UserProfileData
    {
        public Guid Id = Guid.NewGuid();
        public Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A workflow association: a template added to a list or a web, with its task and history lists.</summary>
    [Serializable]
    internal class WorkflowAssociationData
    {
        public Guid Id = Guid.NewGuid();
        public Guid BaseId;
        public string Name;
        public string Description;
        public Guid TaskListId;
        public Guid HistoryListId;
        public bool Enabled = true;
        public bool AllowManual = true;
        public bool AutoStartCreate;
        public bool AutoStartChange;
        public int AutoCleanupDays = 60;
        public DateTime Created = DateTime.Now;
        public DateTime Modified = DateTime.Now;
        public int Author;
    }

    /// <summary>A workflow instance on an item (or on its web, a site workflow).</summary>
    [Serializable]
    internal class WorkflowData
    {
        public Guid InstanceId = Guid.NewGuid();
        public Guid AssociationId;
        public Guid ListId;
        public int ItemId;
        public int State;
        public DateTime Created = DateTime.Now;
        public DateTime Modified = DateTime.Now;
        public int Author;
    }
}

namespace Microsoft.SharePoint
{
    /// <summary>A SharePoint 2013 workflow definition of a web: its XAML, settings and properties.</summary>
    [Serializable]
    internal class WorkflowDefinitionData
    {
        public Guid Id = Guid.NewGuid();
        public string DisplayName;
        public string Description;
        public string Xaml;
        public string RestrictToType;
        public string RestrictToScope;
        public bool Published;
        public Dictionary<string, string> Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public DateTime Created = DateTime.Now;
        public DateTime Modified = DateTime.Now;

        public WorkflowDefinitionData Copy()
        {
            WorkflowDefinitionData copy = (WorkflowDefinitionData)MemberwiseClone();
            copy.Properties = new Dictionary<string, string>(Properties, StringComparer.OrdinalIgnoreCase);
            return copy;
        }
    }

    /// <summary>A SharePoint 2013 workflow subscription: a definition started on events of a list or of the web.</summary>
    [Serializable]
    internal class WorkflowSubscriptionData
    {
        public Guid Id;
        public string Name;
        public Guid DefinitionId;
        public Guid EventSourceId;
        public List<string> EventTypes = new List<string>();
        public bool Enabled = true;
        public string StatusFieldName;
        public Dictionary<string, string> PropertyDefinitions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public DateTime Created = DateTime.Now;
        public DateTime Modified = DateTime.Now;

        public WorkflowSubscriptionData Copy()
        {
            WorkflowSubscriptionData copy = (WorkflowSubscriptionData)MemberwiseClone();
            copy.EventTypes = new List<string>(EventTypes);
            copy.PropertyDefinitions = new Dictionary<string, string>(PropertyDefinitions, StringComparer.OrdinalIgnoreCase);
            return copy;
        }
    }

    /// <summary>A term store of the managed metadata service: its languages and groups.</summary>
    [Serializable]
    internal class TermStoreData
    {
        public Guid Id = Guid.NewGuid();
        public string Name;
        public int DefaultLanguage = 1033;
        public List<int> Languages = new List<int> { 1033 };
        public List<TermGroupData> Groups = new List<TermGroupData>();
    }

    /// <summary>A group of term sets.</summary>
    [Serializable]
    internal class TermGroupData
    {
        public Guid Id = Guid.NewGuid();
        public string Name;
        public string Description = string.Empty;
        public bool IsSystemGroup;
        public List<TermSetData> TermSets = new List<TermSetData>();
    }

    /// <summary>What term sets and terms share: child terms, custom properties and sort order, owner, tagging.</summary>
    [Serializable]
    internal class TermSetItemData
    {
        public Guid Id = Guid.NewGuid();
        public string Owner = string.Empty;
        public bool IsAvailableForTagging = true;
        public string CustomSortOrder;
        public Dictionary<string, string> CustomProperties = new Dictionary<string, string>();
        public List<TermData> Terms = new List<TermData>();
    }

    /// <summary>A term set: its names per language, description, contact, stakeholders and terms.</summary>
    [Serializable]
    internal class TermSetData : TermSetItemData
    {
        public Dictionary<int, string> Names = new Dictionary<int, string>();
        public string Description = string.Empty;
        public string Contact = string.Empty;
        public bool IsOpenForTermCreation;
        public List<string> Stakeholders = new List<string>();
    }

    /// <summary>A term: its labels and descriptions per language, deprecation and child terms.</summary>
    [Serializable]
    internal class TermData : TermSetItemData
    {
        public List<LabelData> Labels = new List<LabelData>();
        public Dictionary<int, string> Descriptions = new Dictionary<int, string>();
        public bool IsDeprecated;
    }

    /// <summary>A label of a term in a language (one label of each language is the default one).</summary>
    [Serializable]
    internal class LabelData
    {
        public int Language;
        public string Value;
        public bool IsDefaultForLanguage;
    }
}
