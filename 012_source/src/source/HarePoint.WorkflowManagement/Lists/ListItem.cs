/*
 * Models one SharePoint list or library that can be read from a live CSOM ClientContext, written
 * to a ZIP package, read back from that package and recreated on a target site. The constructor
 * copies the list's scalar settings at once. The heavier collections (columns, content types,
 * views, forms, schema flags, role definitions and assignments) are filled on first access through
 * LoadLazyCollections, which needs a live Context; for a package instance OnDeserialized marks
 * them loaded instead. Serialize writes the list XML, then items as a separate JSON stream plus
 * their files, workflows, view pages, forms and document templates, while one shared counter
 * drives progress. Deserialize with LoadFromZip reverses that, binding package entries to the
 * restored objects. Upload goes from EnsureListInstance (create, or handle an existing list per
 * AlreadyExistsAction) through content type fields, templates, permissions and items to validation
 * formulas.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using HarePoint.SharePoint.Common;
using HarePoint.SharePoint.Csom;
using HarePoint.WorkflowManagement.Base;
using HarePoint.WorkflowManagement.Columns;
using HarePoint.WorkflowManagement.ContentTypes;
using HarePoint.WorkflowManagement.CsomHelpers.Caml;
using HarePoint.WorkflowManagement.Lists.LegacyServicesV1;
using HarePoint.WorkflowManagement.Lists.Models;
using HarePoint.WorkflowManagement.Users;
using HarePoint.WorkflowManagement.WebServiceWrappers;
using HarePoint.WorkflowManagement.Workflows;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Ionic.Zip;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Workflow;
using Newtonsoft.Json;
using NLog;
using File = System.IO.File;
using RoleAssignment = HarePoint.WorkflowManagement.Base.RoleAssignment;
using RoleAssignmentCollection = HarePoint.WorkflowManagement.Base.RoleAssignmentCollection;
using RoleDefinition = HarePoint.WorkflowManagement.Base.RoleDefinition;
using RoleDefinitionCollection = HarePoint.WorkflowManagement.Base.RoleDefinitionCollection;
using RoleType = HarePoint.WorkflowManagement.Base.RoleType;

namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>Represents list or library.</summary>
    [DataContract(Namespace = "")]
    [DebuggerDisplay("Title = {Title}")]
    public partial class ListItem : MigrationItem
    {
        internal static readonly string ContextCannotBeNull =
            "Context could not be null. The property must be deserialized or " +
            "loaded using a valid ClientContext object.";

        /// <summary>
        /// Suffix appended to Title to name the package folder for document templates;
        /// SaveDocumentTemplates writes there and LoadFromZip reads from there, so both must build
        /// the same "&lt;Title&gt;.Files" name.
        /// </summary>
        private static readonly string FilesSuffix = ".Files";
        /// <summary>
        /// Suffix of the package entry holding the items JSON stream: SaveItems writes
        /// "&lt;Title&gt;.xml.items.json" and LoadFromZip probes filename + "." + this value, so
        /// for "Tasks.xml" it looks for "Tasks.xml.items.json".
        /// </summary>
        private static readonly string ItemsFileXml = "items.json";
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Serialized under the name "Id" because the Id property is an override without a
        /// DataMember attribute, so the GUID travels through this field and is restored into it on
        /// deserialization.
        /// </summary>
        [DataMember(Name = "Id")] private readonly Guid _id;

        /// <summary>
        /// Cache of lists and fields handed to every ColumnItem; the constructor swaps in the
        /// caller's cache when one is given, so it may be shared, and LazyLoadColumns locks on it
        /// around each column it builds.
        /// </summary>
        private readonly ListAndFieldCached _listGuids = new ListAndFieldCached();
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Null means the list SchemaXml has not been read yet; LazyLoadSchemaXml sets it, and the
        /// getter maps a still-null value to false.
        /// </summary>
        private bool? _allowMultiResponses;

        /// <summary>
        /// Cached result of the AssociatedWorkflowIds getter; null until the first server query, or
        /// filled directly by deserialization and defaulted to an empty array by OnDeserialized.
        /// </summary>
        private IEnumerable<Guid> _associatedWorkflowIds;
        private ColumnItemCollection _columns;
        private IEnumerable<FileItem> _contentTypeDocumentTemplates;
        private ContentTypeItemCollection _contentTypes;
        /// <summary>
        /// Filled only through the ItemsToSerialize setter during DataContract deserialization; the
        /// Items getter yields these before it falls back to streaming the package's JSON entry.
        /// </summary>
        private IEnumerable<Item> _deserializedItems;

        private FormCollection _forms;

        /// <summary>
        /// Makes LoadLazyCollections run only once. The WebRoleDefinitions, RoleAssignments and
        /// ShowUser getters clear it while their field is still null to force another run, and
        /// OnDeserialized sets it so a package instance never tries to reach a server.
        /// </summary>
        private bool _lazyCollectionLoaded;

        /// <summary>
        /// Null until LazyLoadSchemaXml reads the ShowUser attribute from the list schema.
        /// </summary>
        private bool? _showUser;

        private ViewCollection _views;

        private RoleDefinitionCollection _webRoleDefinitions;
        private RoleAssignmentCollection _roleAssignments;

        /// <summary>
        /// Copies list settings from a CSOM List into the data-contract properties; listsCollection
        /// may be null, in which case a fresh field cache is kept.
        /// </summary>
        public ListItem(ClientContextEx context, List list, ListAndFieldCached listsCollection) : base(context)
        {
            // Only these three properties are checked; if any is missing the list and its root
            // folder are loaded again in one round trip. Reading another unloaded property below
            // throws PropertyOrFieldNotInitializedException from CSOM, apart from OnQuickLaunch,
            // which is caught.
            if (!list.IsPropertyAvailable("Title")
                || !list.IsPropertyAvailable("BaseType")
                || !list.RootFolder.IsPropertyAvailable("ServerRelativeUrl"))
            {
                logger.Warn("Loading the list from the server again.");
                context.Execute(() =>
                {
                    ListManager.LoadList(context, list);
                    context.Load(list.RootFolder);
                });
            }

            // Absolute URL of the list root folder, used as a readable source name in logs such as
            // the one Upload writes.
            ItemSourceDisplayName = Helpers.GetAbsoluteUrl(context, list.RootFolder.ServerRelativeUrl);
            _id = list.Id;
            Title = list.Title;
            TimeLastModified = list.LastItemModifiedDate;
            ItemCount = list.ItemCount;
            Description = list.Description;
            Type = ListItemType.List;
            // Type starts as List and changes only for document libraries, so every other base
            // type stays List; SaveItems uses this to decide whether attachments or library files
            // go into the package.
            if (list.BaseType == Microsoft.SharePoint.Client.BaseType.DocumentLibrary)
                Type = ListItemType.DocumentLibrary;

            AllowContentTypes = list.AllowContentTypes;
            EnableAttachments = list.EnableAttachments;
            EnableFolderCreation = list.EnableFolderCreation;
            EnableMinorVersions = list.EnableMinorVersions;
            EnableModeration = list.EnableModeration;
            EnableVersioning = list.EnableVersioning;
            ForceCheckout = list.ForceCheckout;
            ContentTypesEnabled = list.ContentTypesEnabled;
            IsCatalog = list.IsCatalog;
            TemplateFeatureId = list.TemplateFeatureId;
            Hidden = list.Hidden;
            BaseType = (int)list.BaseType;
            BaseTemplate = list.BaseTemplate;
            Direction = list.Direction;
            DraftVersionVisibility = (int)list.DraftVersionVisibility;
            NoCrawl = list.NoCrawl;
            ValidationFormula = list.ValidationFormula;
            ValidationMessage = list.ValidationMessage;
            ServerRelativeUrl = list.RootFolder.ServerRelativeUrl;
            WelcomePage = list.RootFolder.WelcomePage;
            DocumentTemplateUrl = list.DocumentTemplateUrl;
            MultipleDataList = list.MultipleDataList;
            DefaultDisplayFormUrl = list.DefaultDisplayFormUrl;
            DefaultEditFormUrl = list.DefaultEditFormUrl;
            DefaultNewFormUrl = list.DefaultNewFormUrl;
            HasUniqueRoleAssignments = list.HasUniqueRoleAssignments;
            var sourceFullAddressBuilder = new StringBuilder();
            sourceFullAddressBuilder.Append(context.Url.TrimEnd('/'));
            sourceFullAddressBuilder.Append('/');
            sourceFullAddressBuilder.Append(Helpers.ConvertToSiteRelativeUrl(context, ServerRelativeUrl)
                .TrimStart('/'));
            SourceAbsoluteUrl = sourceFullAddressBuilder.ToString();
            // Only a relative template URL becomes a FileItem; an empty, absolute or unparsable
            // DocumentTemplateUrl leaves DocumentTemplate null. A relative URL without a leading
            // slash is prefixed with the folder that GetFolderName returns for the list URL.
            if (!string.IsNullOrEmpty(DocumentTemplateUrl)
                && Uri.TryCreate(DocumentTemplateUrl, UriKind.RelativeOrAbsolute, out var u))
                if (!u.IsAbsoluteUri)
                {
                    var url = DocumentTemplateUrl;
                    if (!url.StartsWith("/"))
                        url = ServerRelativeUrl.GetFolderName().TrimEnd('/') + "/" + url;
                    DocumentTemplate = new FileItem(this, context, url.GetFileName(), url);
                }

            try
            {
                // OnQuickLaunch may not have been loaded by the caller; the exception is swallowed
                // so the property stays null, and CreateList and Upload then leave the target's
                // quick launch setting as it is.
                OnQuickLaunch = list.OnQuickLaunch;
            }
            catch (PropertyOrFieldNotInitializedException)
            {
            }

            // Keeps the field initializer's private cache when the caller passes no shared cache.
            _listGuids = listsCollection != null ? listsCollection : _listGuids;
        }

        /// <summary>
        /// Raised through OnListItemDownloadProgress with a percentage clamped to 0..100.
        /// </summary>
        public event EventHandler<UpdateProgressEventArgs> ListItemDownloadProgress;

        /// <summary>Gets a Boolean value that specifies whether content types are allowed.</summary>
        [DataMember]
        public bool AllowContentTypes { get; private set; }

        /// <summary>Gets a Boolean value that specifies whether multiple responses to a survey are allowed.</summary>
        [DataMember]
        public bool AllowMultiResponses
        {
            get
            {
                // Triggers the one-time lazy load, which reads the value from the list SchemaXml
                // when a live context exists; a never-set value reads as false.
                LoadLazyCollections();

                if (_allowMultiResponses.HasValue == false)
                    return false;

                return _allowMultiResponses.Value;
            }
            private set => _allowMultiResponses = value;
        }

        /// <summary>Gets the ID of associated workflow.</summary>
        [DataMember]
        public IEnumerable<Guid> AssociatedWorkflowIds
        {
            // Computed once from the live context: workflow associations on the list, those on
            // each list content type, and on server major version 15 or later the IDs the 2013
            // workflow manager reports for this list; duplicates are removed. With no cached value
            // and no context it throws InvalidOperationException, which OnDeserialized avoids for
            // package instances by supplying an empty array.
            get
            {
                if (_associatedWorkflowIds == null)
                {
                    if (Context != null)
                    {
                        List list = Context.Web.Lists.GetById(Id);

                        // Two separate round trips, first the list's associations and then its
                        // content types, whose associations are enumerated below.
                        Context.Execute(() => Context.Load(list.WorkflowAssociations));
                        Context.Execute(() => Context.Load(list.ContentTypes));

                        var associatedWorkflowIds = new List<Guid>();
                        foreach (var association in list.WorkflowAssociations)
                            associatedWorkflowIds.Add(association.BaseId);

                        foreach (var ct in list.ContentTypes)
                            foreach (var association in ct.WorkflowAssociations)
                                associatedWorkflowIds.Add(association.BaseId);

                        // A ServerException from the 2013 lookup is logged and ignored, so the
                        // result then holds only the IDs gathered above.
                        if (Context.ServerVersion.Major >= 15)
                            try
                            {
                                associatedWorkflowIds.AddRange(Workflows.WorkflowManager13.GetListWokflowIds(Context, Id));
                            }
                            catch (ServerException)
                            {
                                logger.Warn("Cannot retrieve 2013 workflow IDs (workflow manager is not configured?).");
                            }

                        // Distinct keeps one copy of a GUID found both on the list and on a
                        // content type; the array is cached so later reads make no server calls.
                        _associatedWorkflowIds = associatedWorkflowIds.Distinct().ToArray();
                        return _associatedWorkflowIds; 
                    }

                    throw new InvalidOperationException();
                }

                return _associatedWorkflowIds;
            }
            private set => _associatedWorkflowIds = value;
        }

        [DataMember(IsRequired = true)]
        public int BaseTemplate { get; private set; }

        [DataMember]
        public int BaseType { get; private set; }

        [DataMember]
        public bool HasUniqueRoleAssignments { get; private set; }

        [DataMember]
        public RoleDefinitionCollection WebRoleDefinitions
        {
            // Clearing the flag reruns every lazy step, rebuilding content types, views, forms and
            // schema flags as well; only the column step skips itself once columns are loaded.
            get
            {
                if (_webRoleDefinitions == null)
                {
                    _lazyCollectionLoaded = false;
                    LoadLazyCollections();
                }

                return _webRoleDefinitions;
            }
            private set { _webRoleDefinitions = value; }
        }

        [DataMember]
        public RoleAssignmentCollection RoleAssignments
        {
            // Same forced reload as WebRoleDefinitions when the assignments have not been loaded.
            get
            {
                if (_roleAssignments == null)
                {
                    _lazyCollectionLoaded = false;
                    LoadLazyCollections();
                }

                return _roleAssignments;
            }
            private set { _roleAssignments = value; }
        }

        [DataMember]
        public ColumnItemCollection Columns
        {
            // Loads only the columns, not the whole lazy set; for a package instance whose XML
            // held no columns this stays null because LazyLoadColumns returns without work when
            // ZipFile is set.
            get
            {
                if (_columns == null)
                    LazyLoadColumns();

                return _columns;
            }
            private set => _columns = value;
        }

        /// <summary>Gets collection files that represent content type document templates.</summary>
        [DataMember]
        public IEnumerable<FileItem> ContentTypeDocumentTemplates
        {
            // LoadLazyCollections fills this inside LazyLoadViews, so after one lazy run it is a
            // list of templates that live inside the list folder, possibly empty.
            get
            {
                if (_contentTypeDocumentTemplates != null)
                    return _contentTypeDocumentTemplates;

                LoadLazyCollections();
                return _contentTypeDocumentTemplates;
            }
            private set => _contentTypeDocumentTemplates = value;
        }

        /// <summary>Gets collection of content types.</summary>
        [DataMember]
        public ContentTypeItemCollection ContentTypes
        {
            // Filled by LazyLoadContentTypes during the lazy run, or from the package XML after
            // deserialization.
            get
            {
                if (_contentTypes != null)
                    return _contentTypes;

                LoadLazyCollections();
                return _contentTypes;
            }
            private set => _contentTypes = value;
        }

        [DataMember]
        public bool ContentTypesEnabled { get; private set; }

        /// <summary>Gets description of this list.</summary>
        [DataMember]
        public string Description { get; private set; }

        [DataMember]
        public string Direction { get; private set; }

        [DataMember]
        public string DefaultDisplayFormUrl { get; private set; }

        [DataMember]
        public string DefaultEditFormUrl { get; private set; }

        [DataMember]
        public string DefaultNewFormUrl { get; private set; }

        [DataMember]
        public FileItem DocumentTemplate { get; private set; }

        [DataMember]
        public string DocumentTemplateUrl { get; private set; }

        [DataMember]
        public int DraftVersionVisibility { get; private set; }

        /// <summary>Gets a Boolean value that specifies whether attachments are enabled on this list.</summary>
        [DataMember]
        public bool EnableAttachments { get; private set; }

        /// <summary>Gets a Boolean value that determines whether users can create folders in this list.</summary>
        [DataMember]
        public bool EnableFolderCreation { get; private set; }

        /// <summary>Gets a Boolean value whether minor versions are enabled on this list.</summary>
        [DataMember]
        public bool EnableMinorVersions { get; private set; }

        /// <summary>
        /// Gets a Boolean value that specifies whether the content of the list requires moderation before users other
        /// than the users who submitted the content can view the content.
        /// </summary>
        [DataMember]
        public bool EnableModeration { get; private set; }

        /// <summary>Gets a Boolean value whether versioning is enabled.</summary>
        [DataMember]
        public bool EnableVersioning { get; private set; }

        [DataMember]
        public bool ForceCheckout { get; private set; }

        [DataMember]
        public bool Hidden { get; private set; }

        /// <summary>
        /// Served from the readonly field so the value set by the constructor or by deserialization
        /// cannot change.
        /// </summary>
        public override Guid Id => _id;

        [DataMember]
        public bool IsCatalog { get; private set; }

        /// <summary>
        /// Compares the stored template number with the CSOM survey template; Upload and
        /// UploadListItems use it to push survey settings through the legacy lists web service.
        /// </summary>
        public bool IsSurvey => BaseTemplate == (int)ListTemplateType.Survey;

        [DataMember]
        public int ItemCount { get; set; }

        /// <summary>Gets a collection of items.</summary>
        public IEnumerable<Item> Items
        {
            // An iterator, so nothing runs until enumeration and each enumeration repeats the
            // work; exceptions appear at enumeration time. Sources are tried in order: a live
            // context (a CAML query over the whole list), items deserialized from the list XML
            // when a package is set, then the package's JSON entry streamed item by item.
            get
            {
                if (Context != null)
                {

                    // An empty folder list is handed to the query factory, whose query scope is
                    // RecursiveAll.
                    foreach (var item in GetItemsFromFolderList(new string[0]))
                        yield return item;

                    yield break;
                }

                if (ZipFile != null && _deserializedItems != null)
                {
                    foreach (var item in _deserializedItems)
                        yield return item;

                    yield break;
                }

                if (ZipFile != null && !string.IsNullOrEmpty(ZipItemsXmlPath))
                {
                    // TypeNameHandling.Auto honours the "$type" names SaveItems writes, the binder
                    // limits which types those names may resolve to, and private default
                    // constructors are allowed so items can be built.
                    var serializer = new JsonSerializer();
                    serializer.TypeNameHandling = TypeNameHandling.Auto;
                    serializer.SerializationBinder = new ItemsSerializationBinder();
                    serializer.TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
                    serializer.ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor;

                    // The entry is first copied to a temporary file and read back from there; the
                    // finally block deletes that file when enumeration ends or the enumerator is
                    // disposed early, ignoring delete failures.
                    var textZipEntry = ZipFile[ZipItemsXmlPath];
                    string tempFilePath = null;
                    try
                    {
                        tempFilePath = Path.GetTempFileName();
                        using (var reader = textZipEntry.OpenReader())
                        using (var file = System.IO.File.OpenWrite(tempFilePath))
                        {
                            reader.CopyTo(file);
                        }

                        // SupportMultipleContent lets the reader walk a file of top-level JSON
                        // objects written back to back without an enclosing array, which is how
                        // SaveItems writes them; each Read lands on the next object and
                        // Deserialize consumes it.
                        using (var file = File.OpenRead(tempFilePath))
                        using (var textReader = new StreamReader(file))
                        using (var jsonReader = new JsonTextReader(textReader) { SupportMultipleContent = true })
                            while (jsonReader.Read())
                            {
                                var item = serializer.Deserialize<Item>(jsonReader);
                                // Each item is linked to this list before its files are bound to
                                // package entries.
                                item.SetParentList(this);
                                foreach (var attachment in item.Attachments)
                                {
                                    var filePath = ZipItemsFolderPath.TrimEnd('/') + "/" + item.Id + "/" + attachment.FileName;
                                    var fileEntry = ZipFile[filePath];
                                    if (fileEntry == null)
                                        throw new FileNotFoundException($"Could not find file in the package: {filePath}");

                                    attachment.OnLoadFromZip(this, fileEntry);
                                }

                                foreach (var version in item.FileVersionHistory)
                                {
                                    // FileRef is cut by the length of the list URL, so it must
                                    // start with ServerRelativeUrl; list "/sites/a/Docs", FileRef
                                    // "/sites/a/Docs/f/r.docx", version "1.0" and folder
                                    // "pkg/Docs" give "pkg/Docs/f/r.docx.#1.0".
                                    var filePath = item.FileRef.Substring(ServerRelativeUrl.Length).TrimStart('/');
                                    filePath = ZipItemsFolderPath.TrimEnd('/') + "/" + filePath + ".#" + version.VersionNumber;
                                    var fileEntry = ZipFile[filePath];
                                    if (fileEntry == null)
                                        throw new FileNotFoundException($"Could not find file in the package: {filePath}");

                                    version.File.OnLoadFromZip(this, fileEntry);
                                }

                                if (item.File != null)
                                {
                                    // The current file uses the same list-relative path without a
                                    // version suffix, matching where SaveItems stored it.
                                    var filePath = item.FileRef.Substring(ServerRelativeUrl.Length).TrimStart('/');
                                    filePath = ZipItemsFolderPath.TrimEnd('/') + "/" + filePath;
                                    var fileEntry = ZipFile[filePath];
                                    if (fileEntry == null)
                                        throw new FileNotFoundException("Could not find file in the package: " + filePath);

                                    item.File.OnLoadFromZip(this, fileEntry);
                                }

                                yield return item;
                            }
                    }
                    finally
                    {
                        try
                        {
                            File.Delete(tempFilePath);
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                    }

                    yield break;
                }

                // Reached on the first MoveNext when the instance has neither a context nor a
                // package.
                throw new InvalidOperationException("Either Context or ZipFile should not be null.");
            }
        }

        /// <summary>Gets a url to the list (source site).</summary>
        public string ItemSourceDisplayName { get; private set; }
        
        /// <summary>
        /// Distinct titles of the lists referenced by visible, writable lookup columns; reading
        /// Columns may load them from the server, and Distinct compares titles case-sensitively.
        /// </summary>
        public string[] LookupListNames
        {
            get
            {
                return Columns
                    .Where(c => !string.IsNullOrEmpty(c.LookupList) && !c.Hidden && !c.ReadOnlyField)
                    .Select(c => c.LookupList)
                    .Distinct()
                    .ToArray();
            }
        }

        [DataMember] public bool MultipleDataList { get; private set; }

        [DataMember]
        public bool NoCrawl { get; private set; }

        [DataMember]
        public bool? OnQuickLaunch { get; private set; }

        [DataMember]
        public string ServerRelativeUrl { get; private set; }

        [DataMember]
        public bool ShowUser
        {
            get
            {
                // A null value forces another full lazy run; with a live context LazyLoadSchemaXml
                // always assigns it.
                if (!_showUser.HasValue)
                {
                    _lazyCollectionLoaded = false;
                    LoadLazyCollections();
                }

                return _showUser.Value;
            }
            private set => _showUser = value;
        }

        [DataMember]
        public string SourceAbsoluteUrl { get; private set; }

        [DataMember]
        public Guid TemplateFeatureId { get; private set; }

        [DataMember]
        public DateTime TimeLastModified { get; private set; }

        [DataMember(IsRequired = true)]
        public string Title { get; private set; }

        /// <summary>Gets a value of <see cref="ListItemType" /> of this list.</summary>
        [DataMember]
        public ListItemType Type { get; private set; }

        /// <summary>Gets a formula against which the contents of this list are validated.</summary>
        [DataMember]
        public string ValidationFormula { get; private set; }

        /// <summary>Gets a message to display when the Validation is performed.</summary>
        [DataMember]
        public string ValidationMessage { get; private set; }

        /// <summary>Gets a collection of views.</summary>
        [DataMember]
        public ViewCollection Views
        {
            get
            {
                // Filled by LazyLoadViews, which skips personal views, or from the package XML.
                if (_views != null)
                    return _views;

                LoadLazyCollections();
                return _views;
            }
            private set => _views = value;
        }

        /// <summary>Gets collection of files that represent list pages.</summary>
        [DataMember]
        [ZipFolder("Forms")]
        public FormCollection Forms
        {
            get
            {
                // Filled by LazyLoadForms, or from the package XML after deserialization.
                if (_forms != null)
                    return _forms;

                LoadLazyCollections();
                return _forms;
            }
            private set => _forms = value;
        }

        /// <summary>
        /// Private data member named "Items": the getter always returns null, so the list XML
        /// carries no items (they go into the JSON entry), while the setter keeps any items found
        /// in an XML document for the Items getter.
        /// </summary>
        [DataMember(Name = "Items")]
        private IEnumerable<Item> ItemsToSerialize
        {
            get => null;
            set => _deserializedItems = value;
        }

        /// <summary>
        /// Set by LoadFromZip to "&lt;folder&gt;/&lt;Title&gt;"; the root under which item
        /// attachments, files and versions are looked up.
        /// </summary>
        private string ZipItemsFolderPath { get; set; }

        /// <summary>
        /// Set by LoadFromZip only when the items JSON entry exists, which is what lets the Items
        /// getter stream it.
        /// </summary>
        private string ZipItemsXmlPath { get; set; }

        [DataMember]
        protected string WelcomePage { get; set; }

        /// <summary>
        /// Reads the list XML from the named entry with the same serializer Serialize uses, then
        /// binds package files; the item folder becomes foldername without a trailing slash plus
        /// "/" plus the list Title.
        /// </summary>
        public static ListItem Deserialize(ZipFile zip, string filename, string foldername)
        {
            ListItem result = null;
            var serializer = GetDataContractSerializer();
            using (var reader = zip[filename].OpenReader())
            {
                result = (ListItem)serializer.ReadObject(reader);
            }
            result.LoadFromZip(zip, filename, foldername.TrimEnd('/') + "/" + result.Title);
            return result;
        }

        /// <summary>Gets associated workflows collection.</summary>
        public IEnumerable<WorkflowItemBase> GetAssociatedWorkflows()
        {
            // An empty or null ID set returns an empty collection without touching the server or
            // package. Otherwise all workflows are read from the live context (2010 and 2013
            // style) or from the package, and kept only when their Id is associated; if both
            // context and package are set the package list replaces the server list.
            if (AssociatedWorkflowIds == null || AssociatedWorkflowIds.Any() == false)
                return new WorkflowItemCollection();

            IEnumerable<WorkflowItemBase> workflows = null;
            if (Context != null)
            {
                var w = new List<WorkflowItemBase>();
                w.AddRange(Workflows.WorkflowManager.GetWorkflows(Context));
                w.AddRange(Workflows.WorkflowManager13.GetWorkflows(Context));
                workflows = w;
            }

            if (ZipFile != null)
            {
                var w = new List<WorkflowItemBase>();
                w.AddRange(ZipPackage.Package.ReadWorfklows(ZipFile));
                w.AddRange(ZipPackage.Package.ReadWorfklows13(ZipFile));
                workflows = w;
            }

            if (workflows != null)
            {
                var result = new List<WorkflowItemBase>();
                foreach (var wf in workflows)
                    if (AssociatedWorkflowIds.Contains(wf.Id))
                        result.Add(wf);

                return result;
            }

            // Reached only when there is neither a context nor a package to read workflows from.
            throw new InvalidOperationException();
        }

        /// <summary>Serializes this instance as a list of pages into the given ZIP archive.</summary>
        /// <param name="zip">An archive to serialize.</param>
        /// <param name="folder">Specifies path to folder in an archive to serialize this instance to.</param>
        /// <param name="options">Indicates serialization options.</param>
        public override void Serialize(IStorage zip, string folder, SaveOptions options)
        {
            var serializer = GetDataContractSerializer();
            OnSerializeProgress(0, string.Format(Resource.StrSavingList, Title));
            var listName = string.Empty;
            if (!string.IsNullOrEmpty(SourceAbsoluteUrl))
            {
                var sepCharacters = new[] { '/', '\\' };
                var lastIndexOfSepCharacter =
                    SourceAbsoluteUrl.TrimEnd(sepCharacters).LastIndexOfAny(sepCharacters);
                if (lastIndexOfSepCharacter >= 0)
                    listName = SourceAbsoluteUrl.Substring(lastIndexOfSepCharacter + 1);
            }

            OnSerializeProgress(0, $"Serializing list Title={Title}, Id={Id}, ItemCount={ItemCount}, SourceName={listName}");

            OnSerializeProgress(0, string.Format(Resource.StrSavingList, Title));
            // Writing the object reads every DataMember getter, so this is where lazy collections
            // and workflow IDs are fetched from the server if still missing. CloseOutput is false
            // so closing the writer flushes without closing the stream, which is rewound and
            // stored as "<folder>/<Title>.xml".
            using (var stream = new MemoryStream())
            {
                var wSettings = new XmlWriterSettings
                {
                    CloseOutput = false,
                    Indent = true,
                    NewLineHandling = NewLineHandling.Entitize
                };
                var writer = XmlWriter.Create(stream, wSettings);
                serializer.WriteObject(writer, this);
                writer.Close();
                stream.Flush();
                stream.Position = 0;
                zip.AddFile(Path.Combine(folder, Title + ".xml"), stream);
            }


            // Walks each list content type and then its Parent chain, saving resource files and
            // forms into the shared content types folder; an ancestor reached from several content
            // types is saved once for each.
            var contentTypes = new Stack<ContentTypeItem>(ContentTypes);
            while (contentTypes.Count > 0)
            {
                var ct = contentTypes.Pop();
                ct.SaveResourceFiles(zip, ZipPackage.Package.ContentTypesFolderName);
                ct.SaveForms(zip, ZipPackage.Package.ContentTypesFolderName);

                // parent content type files
                if (ct.Parent != null)
                    contentTypes.Push(ct.Parent);
            }

            var semaphore = new Semaphore(Globals.MaxThreads, Globals.MaxThreads);
            // Progress total is items plus associated workflows plus content type templates; 40
            // items, 2 workflows and 3 templates give 45, and every step reports counter * 100 /
            // 45.
            var totalItems = ItemCount;
            if (AssociatedWorkflowIds != null)
                totalItems += AssociatedWorkflowIds.Count();
            if (ContentTypeDocumentTemplates != null)
                totalItems += ContentTypeDocumentTemplates.Count();

            var counter = 0;
            OnSerializeProgress(0, Title + ": " + string.Format(Resource.StrItemsSaved, 0, totalItems));
            // Steps run in this order and share counter by reference so each continues the
            // progress count of the one before.
            SaveItems(options, zip, folder, semaphore, totalItems, ref counter);
            SaveWorkflows(zip, totalItems, ref counter);
            SaveViews(zip, folder, totalItems, ref counter);
            SaveForms(zip, folder, totalItems, ref counter);
            SaveDocumentTemplates(zip, folder, totalItems, ref counter);
            OnSerializeProgress(100, null);
        }

        /// <inheritdoc />
        public override string ToString() => Title;

        /// <summary>
        /// Clamps an out-of-range value to 100, so both -5 and 150 report 100.
        /// </summary>
        protected void OnListItemDownloadProgress(int percentDone)
        {
            if (percentDone < 0 || percentDone > 100)
                percentDone = 100;

            ListItemDownloadProgress?.Invoke(this, new UpdateProgressEventArgs(percentDone));
        }

        /// <summary>
        /// Known types for every runtime type that can sit behind a base-typed DataMember; the same
        /// list is used for writing and reading, so a type added to one side must be listed here or
        /// the package cannot be read back.
        /// </summary>
        private static DataContractSerializer GetDataContractSerializer()
        {
            return new DataContractSerializer(typeof(ListItem), new[]
            {
                typeof(Item),
                typeof(FileItem),
                typeof(ViewFileItem),
                typeof(CalendarViewFileItem),
                typeof(HtmlViewFileItem),
                typeof(ContentTypeItem),
                typeof(ContentTypeItemCollection),
                typeof(View),
                typeof(ViewCollection),
                typeof(ColumnItem),
                typeof(ColumnItemCollection),
                typeof(ListItemType),
                typeof(MigrationItem),
                typeof(NameIdPair),
                typeof(ItemFileVersion),
                typeof(SharePointUser),
                typeof(SharePointPrincipal),
                typeof(SharePointGroup),
                typeof(FormFileItem),
                typeof(HtmlFormFileItem),
                typeof(WebPartHtml),
                typeof(InfoPathTemplateFormFileItem),
                typeof(RoleAssignment),
                typeof(RoleAssignmentCollection),
                typeof(RoleDefinition),
                typeof(RoleDefinitionCollection),
                typeof(RoleType)
            });
        }

        /// <summary>Retries adding the file if it fails.</summary>
        private void AddZipEntry(IStorage zip, string name, FileItem file, Semaphore semaphore)
        {
            // Each attempt copies the content to a temp file and adds it under a lock on the
            // storage, since SaveItems calls this from parallel workers. Retries wait 500 * i ms,
            // so the second attempt starts at once and the third after 500 ms. When the last
            // attempt fails, FileSaveFailed is raised; a handler that marks it handled with a
            // non-default Result starts the whole attempt cycle again, with no limit on those
            // repeats, otherwise the exception propagates.
            while (true)
            {
                try
                {
                    for (var i = 0; i < Globals.MaxAttempts; i++)
                        try
                        {
                            // GetTempFileName creates an empty file, which is why it is opened
                            // with FileMode.Open and deleted in finally after each attempt.
                            var tempFilePath = Path.GetTempFileName();
                            try
                            {
                                using (var source = file.GetContentReadStream())
                                using (var temp = new FileStream(tempFilePath, FileMode.Open, FileAccess.ReadWrite))
                                {
                                    source.CopyToStream(temp);
                                    temp.Position = 0;
                                    lock (zip)
                                    {
                                        zip.AddFile(name, temp);
                                    }
                                }
                            }
                            finally
                            {
                                File.Delete(tempFilePath);
                            }

                            break;
                        }
                        catch (Exception)
                        {
                            if (i == Globals.MaxAttempts - 1)
                                throw;
                            System.Threading.Thread.Sleep(500 * i);
                        }
                }
                catch (Exception ex)
                {
                    var ev = new FileUploadFailedEventArgs(file.FileName, ex) { Result = FileCopyFailedDialogResult.Cancel };
                    RaiseFileSaveFailed(this, ev);
                    if (!ev.Handled || ev.Result == default(FileCopyFailedDialogResult))
                        throw;
                    continue;
                }

                break;
            }
        }

        /// <summary>
        /// Binds package entries to the restored objects; the folders "&lt;Title&gt;.Views",
        /// "&lt;Title&gt;.Forms" and "&lt;Title&gt;.Files" sit beside the list XML, matching
        /// SaveViews, SaveForms and SaveDocumentTemplates. Any object whose entry is missing is
        /// cleared or dropped so later uploads skip it.
        /// </summary>
        private void LoadFromZip(ZipFile zip, string filename, string folderName)
        {
            ZipFile = zip;
            var itemEntryName = filename + "." + ItemsFileXml;
            if (zip[itemEntryName] != null)
                ZipItemsXmlPath = itemEntryName;

            ZipItemsFolderPath = folderName;
            var folder = Path.Combine(Path.GetDirectoryName(filename), Title + ".Views");
            // Deserialization already marked the lazy collections loaded, so this getter returns
            // the XML's views without a server call.
            foreach (var view in Views)
            {
                view.Parent = this;
                // A view page absent from the package is set to null so uploads do not try to copy
                // it.
                if (view.HtmlView != null)
                {
                    var entry = zip[Path.Combine(folder, view.HtmlView.FileName)];
                    if (entry != null)
                        view.HtmlView.OnLoadFromZip(this, entry);
                    else
                        view.HtmlView = null;
                }
            }

            if (Forms != null)
            {
                folder = Path.Combine(Path.GetDirectoryName(filename), Title + ".Forms");
                foreach (var form in Forms)
                    if (form.File != null)
                    {
                        var entry = zip[Path.Combine(folder, form.File.FileName)];
                        if (entry != null)
                            form.File.OnLoadFromZip(this, entry);
                        else
                            form.File = null;
                    }
            }

            folder = Path.Combine(Path.GetDirectoryName(filename), Title + FilesSuffix);
            if (DocumentTemplate != null)
            {
                var entry = zip[Path.Combine(folder, DocumentTemplate.FileName)];
                if (entry != null)
                    DocumentTemplate.OnLoadFromZip(this, entry);
                else
                    DocumentTemplate = null;
            }

            // Templates without an entry are collected first and removed afterwards, since the
            // sequence is being enumerated.
            var missingTemplates = new List<FileItem>();
            foreach (var file in ContentTypeDocumentTemplates)
            {
                var entry = zip[Path.Combine(folder, file.FileName)];
                if (entry != null)
                    file.OnLoadFromZip(this, entry);
                else
                    missingTemplates.Add(file);
            }

            if (missingTemplates.Count > 0)
                _contentTypeDocumentTemplates = ContentTypeDocumentTemplates.Except(missingTemplates).ToArray();

            // Content types and their parent chains bind their own files from the shared content
            // types folder.
            var contentTypes = new Stack<ContentTypeItem>(ContentTypes);
            while (contentTypes.Count > 0)
            {
                var ct = contentTypes.Pop();
                ct.LoadFromZip(zip, filename, ZipPackage.Package.ContentTypesFolderName);

                // parent content type files
                if (ct.Parent != null)
                    contentTypes.Push(ct.Parent);
            }
        }

        /// <summary>
        /// With a live context, gets the list by Id and builds the columns; for a package instance
        /// it returns without work, leaving any deserialized columns as they are.
        /// </summary>
        private void LazyLoadColumns()
        {
            if (Context != null)
            {
                List list = null;
                Context.Execute(() => list = Context.Web.Lists.GetById(Id));
                LazyLoadColumns(list);
                return;
            }

            if (ZipFile != null)
                return;

            throw new InvalidOperationException();
        }

        /// <summary>
        /// The flag is set before loading, so a step that throws is not retried by later getters,
        /// except those that clear the flag again. Site content types are fetched first because
        /// list content types and views use them; content types must be loaded before views because
        /// LazyLoadViews reads the ContentTypes property, which at this point returns the field
        /// without another lazy run.
        /// </summary>
        private void LoadLazyCollections()
        {
            if (_lazyCollectionLoaded)
                return;

            _lazyCollectionLoaded = true;

            if (Context != null)
            {
                logger.Info($"Loading collections for list '{Title}'.");
                IEnumerable<ContentType> onlineContentTypes = null;
                ContentTypeItemCollection allContentTypes = null;
                List list = null;
                onlineContentTypes = ContentTypeManager.GetOnlineContentTypes(Context);
                allContentTypes = ContentTypeManager.GetContentTypes(Context, onlineContentTypes);

                Context.Execute(() =>
                {
                    list = Context.Web.Lists.GetById(Id);
                    ListManager.LoadListLazyCollections(Context, list);
                });

                LazyLoadColumns(list);
                LazyLoadContentTypes(onlineContentTypes, allContentTypes, list);
                LazyLoadViews(allContentTypes, list);
                LazyLoadForms(list);
                LazyLoadSchemaXml(list);
                LazyLoadWebRoleDefinitions();
                LazyLoadRoleAssignments(list);
                return;
            }

            if (ZipFile != null)
                return;

            throw new InvalidOperationException();
        }

        /// <summary>
        /// Builds a new collection on each run; one entry per CSOM form on the list.
        /// </summary>
        private void LazyLoadForms(List list)
        {
            _forms = new FormCollection();
            foreach (Microsoft.SharePoint.Client.Form f in list.Forms)
                LoadForm(f);
        }

        /// <summary>
        /// A form refused with HTTP 403 or 401 is logged and left out; any other web failure or
        /// exception propagates and stops the lazy load.
        /// </summary>
        private void LoadForm(Microsoft.SharePoint.Client.Form f)
        {
            try
            {
                _forms.Add(new Form(this, f, Context));
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse response)
            {
                switch (response.StatusCode)
                {
                    case HttpStatusCode.Forbidden:
                    case HttpStatusCode.Unauthorized:
                        logger.Error("Could not load form", ex);
                        break;
                    default:
                        throw;
                }
            }
        }

        private void LazyLoadWebRoleDefinitions()
        {
            _webRoleDefinitions = new RoleDefinitionCollection(Context);
        }

        private void LazyLoadRoleAssignments(List list)
        {
            _roleAssignments = new RoleAssignmentCollection(Context, list);
        }

        /// <summary>
        /// Loads only SchemaXml and reads two attributes of the root List element; anything other
        /// than "true" compared case-insensitively, including a missing attribute, becomes false,
        /// so "TRUE" gives true.
        /// </summary>
        private void LazyLoadSchemaXml(List list)
        {
            Context.Execute(() => Context.Load(list, l => l.SchemaXml));

            var schema = new XmlDocument();
            schema.LoadXml(list.SchemaXml);
            var allowMultiResponses = schema.GetAttribute("/List", "AllowMultiResponses");
            _allowMultiResponses = "true".Equals(allowMultiResponses, StringComparison.OrdinalIgnoreCase);

            var showUser = schema.GetAttribute("/List", "ShowUser");
            _showUser = "true".Equals(showUser, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Skips personal views, then records as templates those content type document templates
        /// stored inside this list. The list URL is URL-decoded and given a trailing slash, so for
        /// "/sites/a/Docs" the template "/sites/a/Docs/Forms/t.dotx" is kept and
        /// "/sites/a/Other/t.dotx" is not; templates sharing a file name, compared
        /// case-insensitively, are added only once.
        /// </summary>
        private void LazyLoadViews(ContentTypeItemCollection contentTypes, List list)
        {
            _views = new ViewCollection();
            foreach (var v in list.Views)
                if (!v.PersonalView)
                    LoadView(contentTypes, v);

            var templateFiles = new List<FileItem>();
            // Assigned before filling so the property already refers to this list while it is
            // populated.
            _contentTypeDocumentTemplates = templateFiles;

            var listUrl = HttpUtility.UrlDecode(ServerRelativeUrl.TrimEnd('/') + "/");
            var contents = ContentTypes
                .Where(ct => !string.IsNullOrEmpty(ct.DocumentTemplate) &&
                             ct.DocumentTemplate.StartsWith(listUrl, StringComparison.OrdinalIgnoreCase));
            foreach (var ct in contents)
            {
                var filename = ct.DocumentTemplate.GetFileName();
                if (!templateFiles.Where(fi => fi.FileName.Equals(filename, StringComparison.OrdinalIgnoreCase)).Any())
                    templateFiles.Add(new FileItem(this, Context, filename, ct.DocumentTemplate));
            }
        }

        /// <summary>
        /// A view refused with HTTP 403 or 401 is logged and left out; other failures propagate.
        /// </summary>
        private void LoadView(ContentTypeItemCollection contentTypes, Microsoft.SharePoint.Client.View v)
        {
            logger.Info("Loading view: " + v.Title);
            try
            {
                _views.Add(new View(v, this, contentTypes));
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse response)
            {
                switch (response.StatusCode)
                {
                    case HttpStatusCode.Forbidden:
                    case HttpStatusCode.Unauthorized:
                        logger.Error("Error loading view '" + v.Title + "'.", ex);
                        logger.Error("Could not load view '" + v.Title + "', " + ex.Message);
                        break;
                    default:
                        throw;
                }
            }
        }

        /// <summary>
        /// Holds a lock on the context while the list content types are read, serializing this with
        /// any other code that locks the same context.
        /// </summary>
        private void LazyLoadContentTypes(
            IEnumerable<ContentType> onlineContentTypes,
            ContentTypeItemCollection contentTypes,
            List list)
        {
            lock (Context)
            {
                _contentTypes = ContentTypeManager.GetListContentTypes(list, Context, onlineContentTypes);
            }
        }

        /// <summary>
        /// Returns at once if columns exist. The collection is assigned before the loop, so
        /// Columns.Add below reads the field instead of recursing into the lazy load.
        /// </summary>
        private void LazyLoadColumns(List list)
        {
            if (_columns != null)
                return;

            #region Fill _columns

            _columns = new ColumnItemCollection();

            Taxonomy.TermStore[] termStores = null;
            // Loads Id and Title, then the field collection, before deciding whether term stores
            // are needed.
            Context.Execute(() => Context.Load(list, l => l.Id, l => l.Title));
            ListManager.LoadFields(Context, list.Fields);
            var hasTaxonomyFields = list.Fields.ToArray().Any(f => f.IsTaxonomy());
            // Term stores are fetched only when a taxonomy field exists; a failure leaves them
            // null and columns are built without them.
            if (hasTaxonomyFields)
                try
                {
                    logger.Info("GetTermStores, list " + Title);
                    termStores = Taxonomy.TermManager.GetTermStores(Context);
                }
                catch
                {
                }

            // An InvalidCastException stops adding the remaining fields but keeps those already
            // added, and is only logged.
            try
            {
                foreach (var f in list.Fields.ToArray())
                    lock (_listGuids)
                    {
                        Columns.Add(new ColumnItem(Context, f, _listGuids, termStores, _id));
                    }
            }
            catch (InvalidCastException ex)
            {
                logger.Info(ex, "Error loading fields.");
            }

            #endregion
        }

        /// <summary>
        /// Replaces collections absent from the XML with empty ones and marks lazy loading done, so
        /// getters of a package instance never go to a server; _columns is not given a default
        /// here.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (AssociatedWorkflowIds == null)
                AssociatedWorkflowIds = new Guid[0];
            if (_views == null)
                _views = new ViewCollection();
            if (_contentTypes == null)
                _contentTypes = new ContentTypeItemCollection();
            if (_forms == null)
                _forms = new FormCollection();
            if (_contentTypeDocumentTemplates == null)
                _contentTypeDocumentTemplates = new FileItem[0];
            if (_webRoleDefinitions == null)
                _webRoleDefinitions = new RoleDefinitionCollection();
            if (_roleAssignments == null)
                _roleAssignments = new RoleAssignmentCollection();

            _lazyCollectionLoaded = true;
        }

        /// <summary>
        /// Maps a 0..100 download percentage onto the first half of the save progress, so 80
        /// reports 40.
        /// </summary>
        private void OnItemsDownloadProgress(object sender, UpdateProgressEventArgs e)
        {
            OnSerializeProgress(e.PercentDone / 2, null);
        }

        /// <summary>
        /// The list's own template is saved first and does not advance the counter; if it fails it
        /// is logged and DocumentTemplate cleared. Content type templates then skip any name equal
        /// to that template or already saved, compared case-insensitively, and each success
        /// advances the counter.
        /// </summary>
        private void SaveDocumentTemplates(IStorage zip, string folder, int totalItems, ref int counter)
        {

            var addedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var templatesFolder = Path.Combine(folder, Title + FilesSuffix);
            if (DocumentTemplate != null)
            {
                if (totalItems != 0)
                    OnSerializeProgress(counter * 100 / totalItems, Title + ": " + Title + FilesSuffix);
                try
                {
                    using (var content = DocumentTemplate.GetContentReadStream())
                    {
                        zip.AddFile(Path.Combine(templatesFolder, DocumentTemplate.FileName), content);
                        addedFiles.Add(DocumentTemplate.FileName);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Could not serialize document template.");
                    DocumentTemplate = null;
                }
            }

            foreach (var f in ContentTypeDocumentTemplates)
                if (DocumentTemplate == null ||
                    !f.FileName.Equals(DocumentTemplate.FileName, StringComparison.OrdinalIgnoreCase))
                    if (!addedFiles.Contains(f.FileName))
                        try
                        {
                            using (var content = f.GetContentReadStream())
                            {
                                zip.AddFile(Path.Combine(templatesFolder, f.FileName), content);
                                addedFiles.Add(f.FileName);
                                if (totalItems != 0)
                                    OnSerializeProgress(++counter * 100 / totalItems, Title + ": " + string.Format(Resource.StrItemsSaved, counter, totalItems));
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Could not serialize document template " + f.FileName);
                        }
        }

        /// <summary>
        /// Writes every item as JSON into a temp file and its files into the storage, then adds the
        /// JSON as "&lt;Title&gt;.xml.items.json" beside the list XML, matching what LoadFromZip
        /// looks for.
        /// </summary>
        private void SaveItems(SaveOptions options, IStorage zip, string folder, Semaphore semaphore, int totalItems, ref int counter)
        {
            var jsonFile = Path.GetTempFileName();
            try
            {
                using (var http = new FileStream(jsonFile, FileMode.Open, FileAccess.Write))
                using (var textWriter = new StreamWriter(http) { AutoFlush = true })
                using (var jsonWriter = new JsonTextWriter(textWriter))
                {
                    // No formatting and no separators: objects are written back to back, which the
                    // reader handles with SupportMultipleContent; EscapeHtml escapes
                    // HTML-sensitive characters in strings.
                    jsonWriter.Formatting = Newtonsoft.Json.Formatting.None;
                    jsonWriter.StringEscapeHandling = StringEscapeHandling.EscapeHtml;
                    var listPath = Path.Combine(folder, Title);
                    var lastReportTime = DateTime.UtcNow;
                    var itemsSerializer = new JsonSerializer();
                    // TypeNameHandling.Objects writes a "$type" for every object, which the
                    // reading side resolves through ItemsSerializationBinder.
                    itemsSerializer.TypeNameHandling = TypeNameHandling.Objects;
                    itemsSerializer.TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;

                    var reportLock = new object();
                    var itemsProcessed = counter;

                    // Up to five items are processed at once, so item order in the JSON follows
                    // completion, not source order; enumerating Items drives the server paging.
                    Parallel.ForEach(Items, new ParallelOptions { MaxDegreeOfParallelism = 5 }, (item) =>
                    {
                        // Without history the versions are dropped before serialization, so
                        // neither the JSON nor the storage receives them.
                        if (options.IsSaveFileHistoryVersions == false)
                            item.FileVersionHistory = new ItemFileVersion[0];

                        // One writer is shared by all workers; the lock keeps each item's JSON
                        // whole.
                        lock (jsonWriter)
                        {
                            itemsSerializer.Serialize(jsonWriter, item);
                        }

                        var itemPath = Path.Combine(listPath, item.Id.ToString());
                        // Lists save attachments under "<list>/<item id>/", libraries save the
                        // file and each version under their list-relative path; other item types
                        // save JSON only.
                        if (Type == ListItemType.List)
                        {
                            if (item.HasAttachments && item.Attachments != null)
                                foreach (var attachment in item.Attachments)
                                    AddZipEntry(zip, Path.Combine(itemPath, attachment.FileName), attachment, semaphore);
                        }
                        else
                        {
                            if (Type == ListItemType.DocumentLibrary)
                            {
                                var filePath = item.FileRef.Substring(ServerRelativeUrl.Length).TrimStart('/');
                                if (item.File != null)
                                    AddZipEntry(zip, Path.Combine(listPath, filePath), item.File, semaphore);

                                if (item.FileVersionHistory != null)
                                    foreach (var version in item.FileVersionHistory)
                                        AddZipEntry(zip,Path.Combine(listPath, filePath + ".#" + version.VersionNumber),
                                            version.File, semaphore);
                            }
                        }

                        // Counting and reporting share one lock; a report goes out at most once
                        // every three seconds, the timestamp being updated only when one is sent.
                        lock (reportLock)
                        {
                            var newItemsProcessed = ++itemsProcessed;

                            if (totalItems != 0)
                            {
                                if ((DateTime.UtcNow - lastReportTime).TotalSeconds > 3)
                                {
                                    OnSerializeProgress(
                                        itemsProcessed * 100 / totalItems,
                                        Title + ": " + string.Format(Resource.StrItemsSaved, itemsProcessed,
                                            totalItems));

                                    lastReportTime = DateTime.UtcNow;
                                }
                            }
                        }
                    });

                    counter = counter + itemsProcessed;

                    jsonWriter.Flush();
                }

                // only add the json if we have processed at least one item
                if (counter > 0)
                {
                    using (var items = new FileStream(jsonFile, FileMode.Open, FileAccess.Read))
                    {
                        zip.AddFile(Path.Combine(folder, Title + ".xml." + ItemsFileXml), items);
                    }                    
                }
            }
            finally
            {
                try
                {
                    // A temp file that cannot be deleted is left behind silently.
                    File.Delete(jsonFile);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Pages through the list with a RecursiveAll CAML query over the given folders and yields
        /// one Item per list item, page by page. Each page's items are loaded with the default
        /// properties plus, for each usable column, its raw and text values.
        /// </summary>
        internal IEnumerable<Item> GetItemsFromFolderList(IEnumerable<string> sourceFolders)
        {
            if (sourceFolders == null)
                throw new ArgumentNullException(nameof(sourceFolders));

            #region Create CAML query (including required coa and columns)

            // ContentType, ContentTypeId and Edit are never requested as field values.
            var fieldsForRetrieval = 
                Columns
                    .Where(c => 
                        c.InternalName != "ContentType" && 
                        c.InternalName != "ContentTypeId" && 
                        c.InternalName != "Edit")
                    .ToList();

            // Lookup targets are checked against lists of the same site through a fresh cache
            // built on a cloned context.
            ListAndFieldCached sharePointList = new ListAndFieldCached(new SharePointSiteService(Context.Clone()));
            var retrievalsList = ListManager.GetListItemPropertyExpr(Context).ToList();
            foreach (var f in fieldsForRetrieval)
            {
                // A managed metadata column whose term set is missing (IsTaxonomy false) is logged
                // and not requested.
                if (f.FieldTypeString == "TaxonomyFieldTypeMulti" || f.FieldTypeString == "TaxonomyFieldType")
                {
                    if (f.IsTaxonomy == false)
                    {
                        logger.Warn($"Taxonomy '{f.Title}' refers term set that doesn't exist.");
                        continue;
                    }
                }
                // A lookup column is requested only if its target list is found by title and
                // contains the display column by internal name, compared case-insensitively;
                // otherwise it is logged and skipped.
                if (string.IsNullOrEmpty(f.LookupList) == false)
                {
                    bool hasLookupListDisplayColumn;
                    if (string.IsNullOrEmpty(f.LookupListDisplayColumnInternalName) == false
                        && sharePointList.TryGetListByTitle(f.LookupList, out var lookupList))
                    {
                        hasLookupListDisplayColumn = sharePointList.GetFieldsByListId(lookupList.Id)
                            .Any(c => c.InternalName.Equals(f.LookupListDisplayColumnInternalName, StringComparison.OrdinalIgnoreCase));
                    }
                    else
                    {
                        hasLookupListDisplayColumn = false;
                    }
                    if (!hasLookupListDisplayColumn)
                    { 
                        logger.Warn($"List '{Title}' has invalid lookup column '{f.Title}' that references column '{f.LookupListDisplayColumnInternalName}' in the list '{f.LookupList}'");
                        continue;
                    }
                }

                // Each column adds two expressions; for internal name "Status" they are
                // l["Status"] and l.FieldValuesAsText["Status"].
                var literal = f.InternalName;
                retrievalsList.Add(l => l[literal]);
                retrievalsList.Add(l => l.FieldValuesAsText[literal]);
            }

            var retrievalsArray = retrievalsList.ToArray();

            HarePoint.WorkflowManagement.CsomHelpers.Caml.ICamlGetItems allItems = null;
            logger.Info("Creating ICamlGetItems...");
            // The query itself only asks for ID; the properties are loaded per page below.
            allItems = new HarePoint.WorkflowManagement.CsomHelpers.Caml.CamlGetItemsFactory(Context.Web.Lists.GetById(Id))
                .CreateAllItemsQuery(sourceFolders, CamlQueryScope.RecursiveAll, new[] { "ID" });
            // Paging network errors are forwarded to this instance's NetworkError subscribers; the
            // handler is removed only when enumeration runs to the end.
            allItems.NetworkError += RaiseNetworkError;

            #endregion

            List<string> debugList = new List<string>();
            var itemCounter = 0;
            while (allItems.HasMoreItems)
            {
                var items = new Microsoft.SharePoint.Client.ListItem[] { };
                try
                {
                    debugList.Clear();
                    debugList.Add($"Downloading next page of list items. {itemCounter} items were downloaded previously.");
                    allItems.DownloadNextPage();
                    items = allItems.Items.ToArray();
                    itemCounter += items.Count();
                    debugList.Add($"{items.Count()} items downloaded. Getting item properties...");
                    try
                    {
                        // All items of a page are loaded in one round trip; a ServerException
                        // switches to loading property by property.
                        Context.Execute(() =>
                        {
                            foreach (var item in items)
                                Context.Load(item, retrievalsArray);
                        });
                    }
                    catch (ServerException)
                    {
                        // Passed by reference so expressions the server rejects are dropped for
                        // this page's remaining items and for all later pages.
                        DebugLoadEachItem(items, ref retrievalsArray);
                    }

                    debugList.Add("Properties loaded. Returning items.");
                }
                catch (Exception)
                {
                    // On any failure the collected progress notes are logged before rethrowing,
                    // showing how far paging got.
                    logger.Info(string.Join(Environment.NewLine, debugList));
                    throw;
                }

                foreach (var item in items)
                    yield return new Item(this, item);
            }

            allItems.NetworkError -= RaiseNetworkError;
        }

        /// <summary>
        /// Loads each expression for each item in its own round trip; an expression failing with a
        /// server-side System.ArgumentException is removed and logged, other server errors
        /// propagate. The shortened list replaces the caller's array for the rest of the run.
        /// </summary>
        private void DebugLoadEachItem(IEnumerable<Microsoft.SharePoint.Client.ListItem> items, ref Expression<Func<Microsoft.SharePoint.Client.ListItem, object>>[] retrievalsArray)
        {
            logger.Info("Could not download list items by one query. Trying to get them one by one.");
            var items1 = items;
            foreach (var item in items1)
            {
                logger.Info($"Loading list item ID={(item.IsPropertyAvailable("Id") ? item.Id.ToString() : "n/a")}...");
                var itemProps = retrievalsArray.ToList();
                foreach (var rt in retrievalsArray)
                    try
                    {
                        Context.Execute(() => Context.Load(item, rt));
                    }
                    catch (ServerException ex) when (ex.ServerErrorTypeName == "System.ArgumentException")
                    {
                        itemProps.Remove(rt);
                        logger.Error(ex);
                    }
                if (itemProps.Count != retrievalsArray.Length)
                    retrievalsArray = itemProps.ToArray();
                logger.Info($"Loaded default properties ID={item.Id}.");
            }
        }

        /// <summary>
        /// Saves each titled view's page once per file name, compared case-insensitively; a SOAP
        /// failure is logged and the view's page cleared. The percentage is fixed for the whole
        /// step, 100 when totalItems is zero, and the counter is not advanced.
        /// </summary>
        private void SaveViews(IStorage zip, string folder, int totalItems, ref int counter)
        {
            var viewsFolder = Path.Combine(folder, Title + ".Views");
            var percent = totalItems > 0 ? (counter * 100) / totalItems : 100;
            if (Views != null && Views.Count > 0)
            {
                OnSerializeProgress(percent, Title + ": " + Title + ".Views");
                var addedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var v in Views)
                    if (string.IsNullOrEmpty(v.Title) == false && v.HtmlView != null)
                    {
                        if (addedFiles.Contains(v.HtmlView.FileName))
                        {
                            OnSerializeProgress(percent,
                                $"View '{v.Title}', page '{v.HtmlView.FileName}' has already been saved.");
                        }
                        else
                        {
                            OnSerializeProgress(percent,
                                $"View '{v.Title}', saving page '{v.HtmlView.FileName}'.");
                            addedFiles.Add(v.HtmlView.FileName);
                            try
                            {
                                using (var content = v.HtmlView.GetContentReadStream())
                                {
                                    zip.AddFile(Path.Combine(viewsFolder, v.HtmlView.FileName), content);
                                }
                            }
                            catch (System.Web.Services.Protocols.SoapException ex)
                            {
                                logger.Error(ex, "Could not get View '" + v.HtmlView.FileName + "'");
                                v.HtmlView = null;
                            }
                        }
                    }
            }
        }

        /// <summary>
        /// Saves each form file into "&lt;Title&gt;.Forms"; a SOAP failure is logged and clears
        /// that form's file, other exceptions propagate.
        /// </summary>
        private void SaveForms(IStorage zip, string folder, int totalItems, ref int counter)
        {
            var formFolder = Path.Combine(folder, Title + ".Forms");
            if (Forms != null && Forms.Count > 0)
            {
                if (totalItems != 0)
                    OnSerializeProgress(counter * 100 / totalItems, Title + ": " + Title + ".Forms");
                foreach (var f in Forms)
                    if (f.File != null)
                        try
                        {
                            using (var content = f.File.GetContentReadStream())
                            {
                                zip.AddFile(Path.Combine(formFolder, f.File.FileName), content);
                            }
                        }
                        catch (System.Web.Services.Protocols.SoapException ex)
                        {
                            logger.Error(ex, "Could not get Form '" + f.File.FileName + "'");
                            f.File = null;
                        }
            }
        }

        /// <summary>
        /// Writes all associated workflows together into the workflows folder with default save
        /// options; the counter advances by one for the whole batch.
        /// </summary>
        private void SaveWorkflows(IStorage zip, int totalItems, ref int counter)
        {
            if (AssociatedWorkflowIds != null && AssociatedWorkflowIds.Count() > 0)
            {
                if (totalItems != 0)
                    OnSerializeProgress(counter * 100 / totalItems,
                        Title + ": " + ZipPackage.Package.WorkflowsFolderName);
                var workflows = GetAssociatedWorkflows();
                if (workflows != null)
                {
                    var w = workflows.Select(x => (MigrationItem)x);
                    ZipPackage.Package.WriteItemsStatic(zip, w, new SaveOptions(), ZipPackage.Package.WorkflowsFolderName);
                }

                ++counter;
                if (totalItems != 0)
                    OnSerializeProgress(counter * 100 / totalItems, Title + ": " + string.Format(Resource.StrItemsSaved, counter, totalItems));
            }
        }

        /// <summary>
        /// Gets a list-relative URL (like 'folder/sub-folder').
        /// </summary>
        /// <param name="fileServerRelativeUrl">Server-relative URL of a file on the same site.</param>
        /// <returns>List-relative URL of a file for the specified absolute URL.</returns>
        public string GetListRelativeUrl(string fileServerRelativeUrl)
        {
            // Strips the list URL plus slash, case-insensitively: with list "/sites/a/Docs",
            // "/sites/a/Docs/f/x.docx" gives "f/x.docx". The trailing slash keeps
            // "/sites/a/Docs2/x" from matching, and such non-matching URLs give null.
            if (fileServerRelativeUrl == null)
                throw new ArgumentNullException(nameof(fileServerRelativeUrl));

            var serListPath = ServerRelativeUrl.TrimEnd('/') + "/";
            if (fileServerRelativeUrl.StartsWith(serListPath, StringComparison.OrdinalIgnoreCase))
                return fileServerRelativeUrl
                    .Substring(serListPath.Length)
                    .TrimStart('/');
            return null;
        }

        public event EventHandler<FileUploadFailedEventArgs> FileSaveFailed;
        public event EventHandler<RetriableNetworkErrorEventArgs> NetworkError;

        /// <summary>
        /// Forwards file save failures from AddZipEntry and from the items uploader to this
        /// instance's subscribers.
        /// </summary>
        protected void RaiseFileSaveFailed(object sender, FileUploadFailedEventArgs args)
        {
            FileSaveFailed?.Invoke(sender, args);
        }

        /// <summary>
        /// Forwards retriable network errors from the CAML paging to this instance's subscribers.
        /// </summary>
        protected void RaiseNetworkError(object sender, RetriableNetworkErrorEventArgs args)
        {
            NetworkError?.Invoke(sender, args);
        }

        /// <summary>
        /// Uploads this instance to the site specified in the upload options.
        /// </summary>
        public Guid Upload(ListItemUploadOptions options)
        {
            // Runs the whole copy onto the target site and returns the target list Id.
            // EnsureListInstance may rename options.NewListTitle or change AlreadyExistsAction, so
            // the later steps see those updated values.
            var context = options.TargetSiteContext;
            options.WriteLogFull("Uploading list {0} to the site: {1}", Title, context.Url);
            options.WriteLogFull("List base template={0}, items={1}, source={2}", BaseTemplate, ItemCount,
                                 ItemSourceDisplayName);
            // Only the Cancel action throws here; the other actions are dealt with in
            // EnsureListInstance.
            ThrowIfExists(options);
            options.OnUpdateProgress(1, Resource.StrCopyingList);
            var vars = new ListItemUploadVariables(this);
            var onlineContentTypes = ContentTypeManager.GetOnlineContentTypes(context);
            vars.AllContentTypes = ContentTypeManager.GetContentTypes(context, onlineContentTypes);
            vars.TargetList = EnsureListInstance(options, vars);

            // Read from the target list only if list creation did not already fill it.
            if (vars.ListContentTypes == null)
                vars.ListContentTypes = ContentTypeManager.GetListContentTypes(
                    vars.TargetList, options.TargetSiteContext, onlineContentTypes);
            options.OnUpdateProgress(1, Resource.StrCopyingItems);

            // Merge leaves the existing list's content type fields and document templates
            // untouched.
            if (options.AlreadyExistsAction != MigrationItemAlreadyExists.Merge)
            {
                UploadListContentTypeFields(options, vars);
                UploadDocumentTemplate(options, vars);
            }

            // Permissions are applied before items, so the permission uploader kept on vars exists
            // when items are copied.
            UploadPermissions(options, vars);
            UploadListItems(options, vars);

            if (options.AlreadyExistsAction != MigrationItemAlreadyExists.Merge)
            {
                // New columns had their validation formulas cleared in AddFields, so items were
                // written without them; the formulas are restored only now.
                AddFieldValidation(options, vars);
                options.TargetSiteContext.Execute(() =>
                {
                    // Only a false ForceCheckout is pushed to the target.
                    if (ForceCheckout == false)
                    {
                        vars.TargetList.ForceCheckout = ForceCheckout;
                        vars.TargetList.Update();
                    }

                    if (OnQuickLaunch != null)
                    {
                        vars.TargetList.OnQuickLaunch = OnQuickLaunch.Value;
                        vars.TargetList.Update();
                    }
                });
            }

            // UploadListItems set multiple responses to true before copying; this restores the
            // source value.
            if (IsSurvey)
                using (var service = new ListsWebService(options.TargetSiteContext))
                {
                    service.UpdateSurvey(options.NewListTitle, Description, ShowUser, AllowMultiResponses);
                }

            // The mapping is shared between list uploads, hence the lock; the first title mapping
            // recorded for a source title is kept.
            lock (options.ListRenameMapping)
            {
                if (!options.ListRenameMapping.ContainsKey(Title))
                    options.ListRenameMapping.Add(Title, options.NewListTitle);
            }

            options.OnUpdateProgress(100);
            return vars.TargetList.Id;
        }

        /// <summary>
        /// Adds to the new list only content types that exist on the target site by name; each add
        /// sits in an ExceptionHandlingScope so a server failure does not abort the batch
        /// CreateList belongs to. Missing content types are logged as errors.
        /// </summary>
        private void AddContentTypes(List list, ListItemUploadOptions options, ListItemUploadVariables vars)
        {
            var context = options.TargetSiteContext;

            var uploadOptions = new ContentTypeUploadOptions(options.TargetSiteContext, options.LogFile);
            foreach (var ct in ContentTypes)
            {
                var existing = vars.AllContentTypes.GetByName(ct.Title);
                if (existing != null)
                {
                    options.WriteLogFull("Adding list content type '" + ct.Title + "'.");
                    var scope = new ExceptionHandlingScope(options.TargetSiteContext);
                    using (scope.StartScope())
                    {
                        using (scope.StartTry())
                        {
                            list.ContentTypes.AddExistingContentType(context.Web.ContentTypes.GetById(existing.ContentTypeId));
                        }

                        using (scope.StartCatch())
                        {
                        }
                    }

                    continue;
                }

                options.WriteLogError("Target site does not contain content type '{0}'. It won't be added to the list '{1}'.", ct.Title, options.NewListTitle);
            }
        }

        /// <summary>
        /// Finds each source content type on the target list by name, then by Id, and uploads its
        /// form files there; unmatched ones are skipped.
        /// </summary>
        private void AddContentTypeForms(List list, ListItemUploadOptions options, ListItemUploadVariables vars)
        {
            var context = options.TargetSiteContext;
            var uploadOptions = new ContentTypeUploadOptions(options.TargetSiteContext, options.LogFile);
            foreach (var ct in ContentTypes)
            {
                var existing = vars.ListContentTypes.GetByName(ct.Title);
                if (existing == null)
                    existing = vars.ListContentTypes.GetById(ct.ContentTypeId);
                if (existing != null) ct.UploadFormFiles(list, existing.ContentTypeId, uploadOptions);
            }
        }

        /// <summary>
        /// On failure the error is logged and TermStores stays null, so taxonomy columns are
        /// uploaded without term stores.
        /// </summary>
        private void GetTermStores(ListItemUploadOptions options, ListItemUploadVariables vars)
        {
            try
            {
                vars.TermStores = Taxonomy.TermManager.GetTermStores(options.TargetSiteContext);
            }
            catch (Exception ex)
            {
                options.WriteLogError(ex.ToString());
                options.WriteLogError("Could not get term stores from the server.");
            }
        }

        /// <summary>
        /// Columns are sorted by their dependencies and every non-null formula is set in one round
        /// trip; a formula on a field that cannot be found makes that Execute fail.
        /// </summary>
        private void AddFieldValidation(ListItemUploadOptions options, ListItemUploadVariables vars)
        {
            options.WriteLogFull("Adding field validation formulas.");
            var context = options.TargetSiteContext;
            var sorter = new DependableStableSorter<ColumnItem>();
            var columns = sorter.Sort(Columns);

            context.Execute(() =>
            {
                foreach (var c in columns)
                    if (c.ValidationFormula != null)
                    {
                        var targetField = vars.TargetList.Fields.GetByInternalNameOrTitle(c.InternalName);
                        targetField.ValidationFormula = c.ValidationFormula;
                        targetField.Update();
                    }
            });
            options.WriteLogFull("Field validation formulas have been added.");
        }

        private void AddFields(List list, ListItemUploadOptions options, ListItemUploadVariables vars)
        {
            options.WriteLogFull("Loading existing list fields.");
            options.TargetSiteContext.Execute(() =>
            {
                options.TargetSiteContext.Load(list.Fields);
            });
            // Existing fields keyed by internal name (case-insensitive) and by Id, each mapped to
            // its title; duplicate keys keep the first.
            var existingFieldNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var existingFieldIds = new Dictionary<Guid, string>();
            foreach (Field f in list.Fields)
            {
                if (!existingFieldNames.ContainsKey(f.InternalName))
                    existingFieldNames.Add(f.InternalName, f.Title);
                if (!existingFieldIds.ContainsKey(f.Id))
                    existingFieldIds.Add(f.Id, f.Title);
            }

            options.WriteLogFull("Uploading list fields.");
            var serverMajorVersion = options.TargetSiteContext.ServerVersion.Major;

            // obtain managed metadata fields
            if (vars.TermStores == null && Columns.HasTaxonomyColumns)
                GetTermStores(options, vars);

            // Formula display names of calculated columns are regenerated against this list's
            // columns before upload; a failure is logged and the column is still uploaded.
            foreach (var c in Columns.Where(c => c.FieldTypeKind == (int)FieldType.Calculated))
                try
                {
                    c.GenerateNewFormulaDisplayNames(Columns);
                }
                catch (Exception ex)
                {
                    options.WriteLogError(ex.ToString());
                    options.WriteLogError("Could not generate formula display name for column '{0}' ('{1}').", c.Title, c.InternalName);
                    options.WriteLogError("Formula: {0}", c.GetFormula());
                }

            options.OnUpdateProgress(1, Resource.StrCopyingListColumns);
            var sharePointList = new ListAndFieldCached(new SharePointSiteService(options.TargetSiteContext.Clone()));
            // Columns are dependency-sorted and sent in pages starting at ten; the page shrinks by
            // Globals.RowLimitDecrement on resource errors.
            var pageSize = 10;
            var sorter = new DependableStableSorter<ColumnItem>();
            var columns = sorter.Sort(Columns);
            var coll = new PagedItemCollection<ColumnItem>(columns);
            var createColumnScopes = new CreateColumnScopeCollection();
            var retries = 0;
            // Updates the list and runs the queued requests; success resets retries. A retriable
            // error waits 500 + 1000 * retries ms (500, 1500, 2500...) and rethrows once retries
            // exceeds MaxAttempts; too-many-resources counts a retry and shrinks the page; any
            // other error only shrinks the page; a page size of zero or less rethrows.
            Action finishThis = () =>
            {
                list.Update();
                options.TargetSiteContext.ExecutePagedQuery(coll, c => { retries = 0; }, e =>
                {
                    if (e is RetriableContextException)
                    {
                        System.Threading.Thread.Sleep(500 + 1000 * retries);
                        if (retries++ > Globals.MaxAttempts)
                            throw e;
                    }
                    else if (e is TooManyResourcesException)
                    {
                        if (retries++ > Globals.MaxAttempts)
                            throw e;
                        if ((pageSize -= Globals.RowLimitDecrement) <= 0)
                            throw e;
                    }
                    else
                    {
                        if ((pageSize -= Globals.RowLimitDecrement) <= 0)
                            throw e;
                    }
                });
            };
            while (coll.Count > 0)
            {
                var f = coll.GetPagedItem();
                // Fields whose schema version is newer than the target server's major version are
                // skipped.
                if (f.SchemaVersionMajor > serverMajorVersion)
                {
                    options.WriteLogFull("Field skipped: {0} ({1}, {2}, schema={3}, server={4})", f.Title, f.InternalName, f.FieldTypeString, f.SchemaVersionMajor, serverMajorVersion);
                    continue;
                }

                // Skipped only when both internal name and title already match; a match by name
                // with another title falls through to the rename-or-create path.
                if (existingFieldNames.ContainsKey(f.InternalName) && string.Equals(existingFieldNames[f.InternalName], f.Title, StringComparison.OrdinalIgnoreCase))
                {
                    options.WriteLogFull("Field skipped: {0} ({1}, {2}, IsBase={3}), exists by internal name", f.Title, f.InternalName, f.FieldTypeString, f.IsBase);
                    continue;
                }

                if (existingFieldIds.ContainsKey(f.Id) && string.Equals(existingFieldIds[f.Id], f.Title, StringComparison.OrdinalIgnoreCase))
                {
                    options.WriteLogFull("Field skipped: {0} ({1}, {2}, IsBase={3}), exists by id", f.Title, f.InternalName, f.FieldTypeString, f.IsBase);
                    continue;
                }

                // Built-in lookup fields are never recreated.
                if (f.IsBase && f.FieldTypeKind == (int) FieldType.Lookup)
                {
                    options.WriteLogFull("Field skipped: {0} ({1}, {2}, IsBase={3})", f.Title, f.InternalName, f.FieldTypeString, f.IsBase);
                    continue;
                }

                // Queued requests are sent before a calculated column, so the columns sorted ahead
                // of it already exist on the server.
                if (f.FieldTypeKind == (int)FieldType.Calculated)
                    finishThis();

                // The try block fetches the field by Id if known, otherwise by internal name or
                // title, and sets its title. Only if that fails on the server does the catch
                // block's creation request run, with its own scope recorded for the error report
                // below.
                Microsoft.SharePoint.Client.Field fi = null;
                var scope = new ExceptionHandlingScope(options.TargetSiteContext);
                using (scope.StartScope())
                {
                    using (scope.StartTry())
                    {
                        fi = existingFieldIds.ContainsKey(f.Id)
                            ? list.Fields.GetById(f.Id)
                            : list.Fields.GetByInternalNameOrTitle(f.InternalName);

                        options.TargetSiteContext.Load(fi, x => x.Title, x => x.InternalName);
                        fi.Title = f.Title;
                        fi.Update();
                    }

                    using (scope.StartCatch())
                    {
                        var colScope = new ExceptionHandlingScope(options.TargetSiteContext);
                        createColumnScopes.Add(f, colScope);
                        using (colScope.StartScope())
                        {
                            using (colScope.StartTry())
                            {
                                using (var uploadOpt = new ColumnItemUploadOptions(options.TargetSiteContext, options.LogFile))
                                {
                                    // This try covers only client-side errors while building the
                                    // creation request; such columns are logged and added to
                                    // FieldsNotCreated.
                                    try
                                    {
                                        uploadOpt.TargetListId = list.Id;
                                        uploadOpt.IsDisposeClientContext = false;
                                        uploadOpt.IsCloneContextNeeded = false;
                                        uploadOpt.TargetSiteListNames = sharePointList;
                                        uploadOpt.TermStores = vars.TermStores;
                                        uploadOpt.ListRenameMapping = options.ListRenameMapping;
                                        uploadOpt.AllColumns = Columns;
                                        fi = f.UploadOnly(uploadOpt);

                                        // A new column gets no validation formula yet, so item
                                        // uploads are not checked against it; AddFieldValidation
                                        // restores it after the items.
                                        if (!string.IsNullOrWhiteSpace(f.ValidationFormula))
                                        {
                                            fi.ValidationFormula = null;
                                            fi.Update();
                                        }
                                    }
                                    catch (NoLookupListException ex)
                                    {
                                        options.WriteLogError(ex.ToString());
                                        options.WriteLogError($"Could not upload field: {f.Title}, FieldTypeKind={f.FieldTypeKind} ({f.FieldTypeString}), IsBase={f.IsBase}");
                                        options.WriteLogError("Field XML: " + f.SchemaXml);
                                        options.FieldsNotCreated.Add(new ListItemUploadOptions.Field(f.Title, f.InternalName));
                                        options.WriteDetailedMessage(ex.Message);
                                    }
                                    catch (Exception ex)
                                    {
                                        options.WriteLogError(ex.ToString());
                                        options.WriteLogError($"Could not upload field: {f.Title}, FieldTypeKind={f.FieldTypeKind} ({f.FieldTypeString}), IsBase={f.IsBase}");
                                        options.WriteLogError("Field XML: " + f.SchemaXml);
                                        options.FieldsNotCreated.Add(new ListItemUploadOptions.Field(f.Title, f.InternalName));
                                    }
                                }
                            }
                            using (colScope.StartCatch())
                            {
                            }
                        }
                    }
                }

                // Sends the requests queued for this field through the retry handler.
                finishThis();

                // finish query when we've processed the required amount of fields
                if (coll.GetPageItemsCount() >= pageSize || coll.Count == 0)
                    finishThis();
            }

            // Reports server-side creation failures after all pages. The error code compared below
            // skips the type switch; otherwise Invalid, Computed and OutcomeChoice columns are
            // tolerated, lookups produce a detail message, and any other type throws
            // ExceptionHandlingScopeException, ending the upload.
            foreach (var scope in createColumnScopes)
                if (scope.Scope.HasException)
                {
                    var columnItem = scope.ColumnItem;
                    options.WriteLogError($"{scope.Scope.ErrorMessage}, code={scope.Scope.ServerErrorCode}");
                    options.WriteLogError("Could not upload field: {0}, {1}", columnItem.Title, columnItem.FieldTypeKind);
                    options.WriteLogError("Field XML: " + columnItem.SchemaXml);
                    if (scope.Scope.ServerErrorCode != -2130575340)
                        switch ((FieldType)columnItem.FieldTypeKind)
                        {
                            case FieldType.Invalid:
                            case FieldType.Computed:
                            case FieldType.OutcomeChoice:
                                break;
                            case FieldType.Lookup:
                                options.WriteDetailedMessage(Resource.StrErrorUploadLookupField, columnItem.Title);
                                break;
                            default:
                                throw new ExceptionHandlingScopeException(scope.Scope);
                        }

                    options.FieldsNotCreated.Add(new ListItemUploadOptions.Field(columnItem.Title, columnItem.InternalName));
                }

            // Reloads the target fields so later steps see the created columns.
            ListManager.LoadFields(options.TargetSiteContext, list.Fields);
            options.WriteLogFull("List fields have been uploaded.");
        }

        /// <summary>
        /// Checks AddAndCustomizePages on the target list first; without it the forms are not
        /// uploaded and only an error is logged. Only forms whose file can be uploaded are copied.
        /// </summary>
        private void AddForms(List list, ListItemUploadOptions options, ListItemUploadVariables vars)
        {
            if (Forms == null || Forms.Count == 0) return;

            var context = options.TargetSiteContext;
            logger.Info("Checking permissions to upload form pages.");
            List lst = null;
            context.Execute(() =>
            {
                lst = context.Web.Lists.GetById(list.Id);
                context.Load(lst, l => l.EffectiveBasePermissions);
            });
            if (!lst.EffectiveBasePermissions.Has(PermissionKind.AddAndCustomizePages))
            {
                logger.Error("The current user doesn't have permission 'AddAndCustomizePages'.");
                return;
            }

            options.WriteLogFull("Uploading list forms.");
            foreach (var f in Forms)
            {
                if (f.File == null) continue;
                options.WriteLogFull("Form: {0}, {1}, CanBeUploaded={2}", f.File.FileName, f.FormType, f.File.CanBeUploaded);
                if (f.File.CanBeUploaded) f.File.Upload(list, options);
            }
        }

        /// <summary>
        /// Rebuilds each default form URL under the target list's Forms folder, checks all three
        /// for existence in one round trip, then sets only the existing ones and updates the list
        /// once.
        /// </summary>
        private void SetProperties(List list, ListItemUploadOptions options, ListItemUploadVariables vars)
        {
            options.WriteLogFull("Setting default form urls.");
            var context = options.TargetSiteContext;
            var displayForm = !string.IsNullOrEmpty(DefaultDisplayFormUrl)
                ? context.Web.GetFileByServerRelativeUrl(CreateFormUrl(list, DefaultDisplayFormUrl))
                : null;
            var editForm = !string.IsNullOrEmpty(DefaultEditFormUrl)
                ? context.Web.GetFileByServerRelativeUrl(CreateFormUrl(list, DefaultEditFormUrl))
                : null;
            var newForm = !string.IsNullOrEmpty(DefaultNewFormUrl)
                ? context.Web.GetFileByServerRelativeUrl(CreateFormUrl(list, DefaultNewFormUrl))
                : null;
            options.TargetSiteContext.Execute(() =>
            {
                if (displayForm != null) context.Load(displayForm, f => f.Exists, f => f.ServerRelativeUrl);
                if (editForm != null) context.Load(editForm, f => f.Exists, f => f.ServerRelativeUrl);
                if (newForm != null) context.Load(newForm, f => f.Exists, f => f.ServerRelativeUrl);
            });
            options.TargetSiteContext.Execute(() =>
            {
                if (displayForm != null && displayForm.Exists) list.DefaultDisplayFormUrl = displayForm.ServerRelativeUrl;
                if (editForm != null && editForm.Exists) list.DefaultEditFormUrl = editForm.ServerRelativeUrl;
                if (newForm != null && newForm.Exists) list.DefaultNewFormUrl = newForm.ServerRelativeUrl;
                list.Update();
            });
        }

        /// <summary>
        /// Keeps only the file name of the old URL: with root "/sites/b/Lists/Tasks" and a name
        /// "EditForm.aspx" the result is "/sites/b/Lists/Tasks/Forms/EditForm.aspx".
        /// </summary>
        private static string CreateFormUrl(List list, string oldFormUrl)
        {
            var formFile = oldFormUrl.GetFileName();
            return list.RootFolder.ServerRelativeUrl.TrimEnd('/') + "/Forms/" + formFile;
        }

        /// <summary>
        /// Creates views missing by title (case-insensitive), optionally uploading their pages,
        /// then reloads the target views and updates the properties and fields of every view that
        /// now exists, all in one round trip with a scope per view. Server-side failures are logged
        /// per view afterwards.
        /// </summary>
        private void AddViews(List list, ListItemUploadOptions options, ListItemUploadVariables vars)
        {
            options.OnUpdateProgress(1, Resource.StrCopyingViews);
            if (Views == null || Views.Count == 0) return;

            options.WriteLogFull("Adding views.");
            vars.ListContentTypes = ContentTypeManager.GetListContentTypes(list, options.TargetSiteContext);
            options.TargetSiteContext.Execute(() => { options.TargetSiteContext.Load(list.Fields); });
            options.TargetSiteContext.Execute(() => { options.TargetSiteContext.Load(list.Views); });
            var existingViews = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Microsoft.SharePoint.Client.View v in list.Views)
                existingViews.Add(v.Title);

            foreach (var v in Views)
            {
                // A view that fails to be created is logged and stays out of existingViews, so the
                // update pass below skips it.
                if (!existingViews.Contains(v.Title))
                    try
                    {
                        options.WriteLogFull("Creating view, Title={0}", v.Title);
                        Microsoft.SharePoint.Client.View targetView = null;
                        options.TargetSiteContext.Execute(() =>
                        {
                            targetView = v.CreateOnly(list, this, options);
                            options.TargetSiteContext.Load(targetView);
                        });
                        existingViews.Add(v.Title);
                    }
                    catch (Exception ex)
                    {
                        options.WriteLogError(ex.ToString());
                        options.WriteLogFull("Error creating view: " + v.Title);
                    }

                if (options.IsCopyViewPages && v.HtmlView != null && v.HtmlView.CanBeUploaded)
                    try
                    {
                        v.HtmlView.Upload(list, options, vars);
                    }
                    catch (Exception ex)
                    {
                        options.WriteLogError(ex.ToString());
                    }
            }

            options.TargetSiteContext.Execute(() => { options.TargetSiteContext.Load(list.Views); });
            var errors = new Dictionary<string, ExceptionHandlingScope>();
            var targetSiteViews = list.Views.ToArray();
            options.TargetSiteContext.Execute(() =>
            {
                // Cleared because the lambda may be run again by Execute.
                errors.Clear();
                Exception innerException = null;
                foreach (var v in Views)
                {
                    if (existingViews.Contains(v.Title) == false)
                        continue;
                    var scope = new ExceptionHandlingScope(options.TargetSiteContext);

                    if (!errors.ContainsKey(v.Title))
                        errors.Add(v.Title, scope);
                    var view = targetSiteViews.FirstOrDefault(view2 => view2.Title == v.Title);
                    if (view != null)
                        using (scope.StartScope())
                        {
                            using (scope.StartTry())
                            {
                                try
                                {
                                    options.WriteLogFull("Updating view, Title={0}", v.Title);
                                    v.UpdateProperties(view, vars.ListContentTypes);
                                    v.UpdateViewFields(view, vars.TargetList);
                                    options.TargetSiteContext.Load(view);
                                    options.TargetSiteContext.Load(view, view2 => view2.ViewFields);
                                }
                                catch (Exception ex)
                                {
                                    innerException = ex;
                                }
                            }

                            using (scope.StartCatch())
                            {
                            }
                        }
                    else options.WriteLogError("Could not find view '{0}' on the target site.", v.Title);

                    // A client-side error while queuing a view update is rethrown inside the
                    // batch, so none of the queued updates are sent.
                    if (innerException != null) throw innerException;
                }
            });
            foreach (var p in errors)
                if (p.Value.HasException)
                    options.WriteLogFull("Error uploading view '{0}': {1}", p.Key, p.Value.ErrorMessage);
        }

        /// <summary>Creates an instance of the List in the target context with the properties of this instance.</summary>
        private List CreateList(ListItemUploadOptions options, ListItemUploadVariables vars)
        {
            options.WriteLogFull("Preparing create list request, Title=" + Title + ".");
            var context = options.TargetSiteContext;
            var ci = new ListCreationInformation
            {
                Title = options.NewListTitle,
                Description = Description
            };

            if (OnQuickLaunch != null)
                ci.QuickLaunchOption = OnQuickLaunch.Value ? QuickLaunchOptions.On : QuickLaunchOptions.Off;

            // The source template number and, when non-empty, its feature Id decide which kind of
            // list is created.
            ci.TemplateType = BaseTemplate;

            if (TemplateFeatureId != Guid.Empty)
                ci.TemplateFeatureId = TemplateFeatureId;

            var l = context.Web.Lists.Add(ci);
            l.EnableAttachments = EnableAttachments;
            l.EnableFolderCreation = EnableFolderCreation;
            l.EnableModeration = EnableModeration;
            l.ContentTypesEnabled = ContentTypesEnabled;
            l.Hidden = Hidden;
            l.Direction = Direction;
            l.DraftVersionVisibility = (DraftVisibilityType)DraftVersionVisibility;
            l.NoCrawl = NoCrawl;
            l.ValidationFormula = ValidationFormula;
            l.ValidationMessage = ValidationMessage;

            // A versioned document library always gets false; otherwise the source value is
            // copied, so a list with ForceCheckout true keeps true while a versioned library with
            // true gets false.
            l.ForceCheckout = !EnableVersioning || Type != ListItemType.DocumentLibrary
                                                ? ForceCheckout
                                                : false;

            if (OnQuickLaunch.HasValue)
                l.OnQuickLaunch = OnQuickLaunch.Value;

            // Versioning settings are not written on surveys.
            if (BaseTemplate != (int)ListTemplateType.Survey)
            {
                l.EnableVersioning = EnableVersioning;
                l.EnableMinorVersions = EnableMinorVersions;
            }

            options.WriteLogFull("Getting list content types.");
            AddContentTypes(l, options, vars);
            l.Update();
            if (WelcomePage != null)
            {
                l.RootFolder.WelcomePage = WelcomePage;
                l.RootFolder.Update();
            }

            options.WriteLogFull("Create list request has been prepared.");
            return l;
        }

        /// <summary>Throws <see cref="MigrationItemAlreadyExistsException" /> exception if the item already exists.</summary>
        /// <param name="options"><see cref="ListItemUploadOptions" /> to check.</param>
        private void ThrowIfExists(ListItemUploadOptions options)
        {
            // Throws only for the Cancel action when a list with the new title already exists;
            // other actions return.
            var context = options.TargetSiteContext;
            if (context.Web.Lists.IsListExist(context, options.NewListTitle))
                if (options.AlreadyExistsAction == MigrationItemAlreadyExists.Cancel)
                    throw new MigrationItemAlreadyExistsException(this, options.NewListTitle);
        }

        /// <summary>
        /// Returns a target list ready for items. A new list gets fields, views, forms, content
        /// type forms and default form URLs. For an existing list, Overwrite deletes it and Rename
        /// picks a free title; both then set the action to Cancel and call this method again, so
        /// the second pass creates the list or, if the title is still taken, throws.
        /// </summary>
        private List EnsureListInstance(ListItemUploadOptions options, ListItemUploadVariables vars)
        {
            var context = options.TargetSiteContext;
            List existingList = null;
            List newList = null;
            options.WriteLogFull("Looking for list {0}, {1}", options.NewListTitle, options.AlreadyExistsAction);
            var exists = context.Web.Lists.IsListExist(context, options.NewListTitle);

            logger.Info("Loading current user properties");
            context.Execute(() =>
            {
                context.Load(context.Web);
                context.Load(context.Web.CurrentUser);
            });

            if (exists)
            {
                logger.Info($"List '{options.NewListTitle}' already exists. Loading properties...");
                context.Execute(() =>
                {
                    existingList = context.Web.Lists.GetByTitle(options.NewListTitle);
                    ListManager.LoadList(context, existingList);
                });
            }
            else
            {
                // Loads source collections (a no-op for package instances) before creating the
                // list, so CreateList and the steps after it work with filled collections.
                LoadLazyCollections();
                logger.Info($"Creating list '{options.NewListTitle}'...");
                context.Execute(() =>
                {
                    newList = CreateList(options, vars);
                    ListManager.LoadList(context, newList);
                });
            }

            List result = null;
            options.IsItemExisted = exists;
            if (!exists)
            {
                result = newList;
                vars.TargetList = result;
                options.WriteLogFull($"List '{result.Title}' didn't exist on the target site. A new one has been created.");
                AddFields(result, options, vars);
                AddViews(result, options, vars);
                AddForms(result, options, vars);
                AddContentTypeForms(result, options, vars);
                SetProperties(result, options, vars);
            }
            else
            {
                result = existingList;
                switch (options.AlreadyExistsAction)
                {
                    case MigrationItemAlreadyExists.Overwrite:
                        options.WriteLogFull("The Overwrite option is selected.");
                        // Refuses to overwrite when the live source and target are the same web,
                        // same list Id and same host.
                        if (Context != null
                            && SourceWebId == options.TargetSiteContext.Web.Id
                            && Id == result.Id)
                        {
                            var sourceUri = new Uri(SourceAbsoluteUrl);
                            var targetUri = new Uri(options.Url);
                            if (targetUri.Host.EqualsNoCase(sourceUri.Host))
                            {
                                options.WriteLogFull("SourceWebId={0}, SourceListId={1}", SourceWebId, Id);
                                options.WriteLogFull("TargetWebId={0}, TargetListId={1}", options.TargetSiteContext.Web.Id, result.Id);
                                throw new InvalidOperationException("The source list cannot be overwritten.");
                            }
                        }

                        options.WriteLogFull("Delete existing target list.");
                        try
                        {
                            ListManager.DeleteList(options.TargetSiteContext, result.Id);
                            options.WriteLogFull("Existing target list has been deleted.");
                        }
                        catch (DeleteProtectedListException)
                        {
                            // A protected list is kept, its items purged, and it is returned as
                            // the target without further schema steps here.
                            options.WriteLogFull("The list is protected and cannot be deleted. Purging list items.");
                            ListManager.DeleteAllListItems(options.TargetSiteContext, result);
                            options.WriteLogFull("All list items have been deleted.");
                            return result;
                        }

                        break;

                    case MigrationItemAlreadyExists.Rename:
                        options.WriteLogFull("The Rename option is selected.");
                        var exitingLists = new HashSet<string>(
                            new SharePointSiteService(options.TargetSiteContext)
                                .GetListsCollectionService()
                                .GetListsBasic()
                                .Select(l => l.Title),
                            StringComparer.OrdinalIgnoreCase);
                        // The new title is made unique against all existing list titles, compared
                        // case-insensitively.
                        options.NewListTitle = StringUtils.AppendNumericSuffix(options.NewListTitle, exitingLists);
                        options.WriteLogFull("New list title: {0}", options.NewListTitle);
                        break;

                    case MigrationItemAlreadyExists.Merge:
                        options.WriteLogFull("The Merge option is selected.");
                        // Merge returns the existing list unchanged; Upload then skips its schema
                        // steps too.
                        return result;

                    default:
                        options.WriteLogFull("Throwing 'Item already exists' exeption.");
                        throw new MigrationItemAlreadyExistsException(this, options.NewListTitle);
                }

                // The second pass runs with Cancel, so a title that still exists ends in an
                // exception.
                options.AlreadyExistsAction = MigrationItemAlreadyExists.Cancel;
                return EnsureListInstance(options, vars);
            }

            return result;
        }

        /// <summary>
        /// Loads the target list content types, then uploads field settings into those matching a
        /// source content type by name that are not sealed; any exception is logged and the rest of
        /// the step abandoned.
        /// </summary>
        private void UploadListContentTypeFields(ListItemUploadOptions options, ListItemUploadVariables vars)
        {
            try
            {
                options.TargetSiteContext.Execute(() =>
                {
                    foreach (var ct in vars.TargetList.ContentTypes)
                        ContentTypeManager.LoadContentType(options.TargetSiteContext, ct);
                });

                // updated field properties for unsealed content types
                var uploadOptions = new ContentTypeUploadOptions(options.TargetSiteContext, options.LogFile);
                foreach (var ct in vars.TargetList.ContentTypes)
                {
                    var migratedCt = ContentTypes.GetByName(ct.Name);
                    if (migratedCt != null && !ct.IsSealed())
                    {
                        options.WriteLogFull("Updating list content type '{0}', id={1}", ct.Name, ct.Id);
                        ContentTypeItem.UploadFields(uploadOptions, migratedCt, ct);
                    }
                }
            }
            catch (Exception ex)
            {
                options.WriteLogError(ex.ToString());
                options.WriteLogError("Could not update list content types.");
            }
        }

        /// <summary>
        /// Does nothing unless items are to be copied; a survey first allows multiple responses,
        /// then items flow from a legacy list service source through the uploader in pages of
        /// Globals.RowLimit, its file failures forwarded to FileSaveFailed subscribers.
        /// </summary>
        private void UploadListItems(ListItemUploadOptions options, ListItemUploadVariables vars)
        {
            if (options.IsCopyListItems == false)
                return;

            if (IsSurvey)
                using (var service = new ListsWebService(options.TargetSiteContext))
                {
                    service.UpdateSurvey(options.NewListTitle, Description, ShowUser, true);
                }
            
            var source = LegacyListServiceFactory.Create(this);
            var itemSource = new DocumentItemSource(this, source, options.SourceFolders);
            var items = new ItemsUploader(this, options, vars) { ItemsTotal = itemSource.ItemCount };
            items.FileUploadFailed += RaiseFileSaveFailed;
            items.Upload(itemSource, Globals.RowLimit);
            items.FileUploadFailed -= RaiseFileSaveFailed;
            items.WriteMessages();
        }

        /// <summary>
        /// Uploads the list's own template first, then content type templates, into the target
        /// list's Forms folder, skipping names already uploaded (case-sensitive here). A failure is
        /// logged per file. Afterwards it repoints matching target content types at the uploaded
        /// files.
        /// </summary>
        private void UploadDocumentTemplate(
            ListItemUploadOptions options,
            ListItemUploadVariables vars)
        {
            var listFormsUrl = vars.TargetList.RootFolder.ServerRelativeUrl.TrimEnd('/') + "/Forms/";
            var templates = new List<FileItem>(ContentTypeDocumentTemplates);
            // document template should be uploaded first.
            if (DocumentTemplate != null) templates.Insert(0, DocumentTemplate);
            var uploadedFileNames = new HashSet<string>();
            var documentTemplateFilename = DocumentTemplate != null ? DocumentTemplate.FileName : string.Empty;
            foreach (var t in templates)
            {
                if (uploadedFileNames.Contains(t.FileName))
                    continue;

                var targetFileUrl = listFormsUrl + t.FileName;
                try
                {
                    var extension = Path.GetExtension(t.FileName).ToLower();
                    // InfoPath templates go through XsnUploader, whose callback sets
                    // siteRelativePath to ".." and name to the target list title on the solution
                    // definition node when it exists; other files upload directly.
                    if (extension == ".xsn")
                        XsnUploader.Upload(options, t, targetFileUrl, new MetaInfoDictionary(),
                            (doc, nsmgr) =>
                            {
                                var solutionDefinition = doc.SelectSingleNode(
                                    "/xsf:xDocumentClass/xsf:extensions/xsf:extension[@name='SolutionDefinitionExtensions']/xsf2:solutionDefinition/xsf2:solutionPropertiesExtension[@branch='wss']/xsf2:wss",
                                    nsmgr);
                                if (solutionDefinition != null)
                                {
                                    solutionDefinition.SetAttribute("siteRelativePath", "..");
                                    solutionDefinition.SetAttribute("name", vars.TargetList.Title);
                                }
                            });
                    else
                        t.UploadTo(options.TargetSiteContext, listFormsUrl);

                    // Only the file named like the list's own template becomes the target list's
                    // DocumentTemplateUrl.
                    if (documentTemplateFilename.Equals(t.FileName, StringComparison.OrdinalIgnoreCase))
                        options.TargetSiteContext.Execute(() =>
                        {
                            vars.TargetList.DocumentTemplateUrl = targetFileUrl;
                            vars.TargetList.Update();
                        });

                    uploadedFileNames.Add(t.FileName);
                    options.WriteLogFull("Document template {0} has been uploaded.", t.FileName);
                }
                catch (Exception ex)
                {
                    options.WriteLogError(ex.ToString());
                    options.WriteLogError(Resource.StrErrorDocumentTemplateUploadFail, t.FileName);
                }
            }

            if (vars.ListContentTypes == null)
                vars.ListContentTypes = ContentTypeManager.GetListContentTypes(vars.TargetList, options.TargetSiteContext);

            var wasModified = false;
            // Source templates under this prefix were stored inside the list, so their copies now
            // live in the target Forms folder.
            var serverRelativeUrl = ServerRelativeUrl.TrimEnd('/') + "/";
            options.TargetSiteContext.Execute(() =>
            {
                using (var service = new ListsWebService(options.TargetSiteContext))
                {
                    foreach (var sourceCt in ContentTypes)
                        if (!string.IsNullOrEmpty(sourceCt.DocumentTemplate)
                            || !string.IsNullOrEmpty(sourceCt.DocumentTemplateUrl))
                        {
                            var targetCt = vars.ListContentTypes.GetByName(sourceCt.Title);
                            if (targetCt != null)
                            {
                                if (sourceCt.DocumentTemplate != null
                                        && sourceCt.DocumentTemplate.StartsWith(serverRelativeUrl, StringComparison.OrdinalIgnoreCase)
                                    || sourceCt.DocumentTemplateUrl != null
                                        && sourceCt.DocumentTemplateUrl.StartsWith(serverRelativeUrl, StringComparison.OrdinalIgnoreCase))
                                {
                                    var scope = new ExceptionHandlingScope(options.TargetSiteContext);
                                    using (scope.StartScope())
                                    {
                                        using (scope.StartTry())
                                        {
                                            var ct = vars.TargetList.ContentTypes.GetById(targetCt.ContentTypeId);
                                            ct.DocumentTemplate = Helpers.GetAbsoluteUrl(options.TargetSiteContext,
                                                vars.TargetList.RootFolder.ServerRelativeUrl.TrimEnd('/') +
                                                "/Forms/" + sourceCt.DocumentTemplate.GetFileName());
                                            // Update(false) changes only this list content type,
                                            // not content types derived from it.
                                            ct.Update(false);
                                            wasModified = true;
                                        }

                                        using (scope.StartCatch())
                                        {
                                        }
                                    }
                                }

                                if (sourceCt.DocumentTemplate != null
                                        && sourceCt.DocumentTemplate.EndsWith(".xsn", StringComparison.OrdinalIgnoreCase)
                                    || sourceCt.DocumentTemplateUrl != null
                                        && sourceCt.DocumentTemplateUrl.EndsWith(".xsn", StringComparison.OrdinalIgnoreCase))
                                    try
                                    {
                                        // The list Id is passed in braces, upper case, from the
                                        // "B" Guid format.
                                        service.UpdateContentTypeNewDocumentControl(
                                            vars.TargetList.Id.ToString("B").ToUpper(), targetCt.ContentTypeId);
                                    }
                                    catch (Exception ex)
                                    {
                                        options.WriteLogError(ex.ToString());
                                        options.WriteLogError("Could not update '{0}' content type NewDocumentControl property", sourceCt.Title);
                                    }
                            }
                        }
                }
            });
            // refresh content type collection
            if (wasModified)
                vars.ListContentTypes = ContentTypeManager.GetListContentTypes(vars.TargetList, options.TargetSiteContext);
        }

        /// <summary>
        /// Always builds the permission uploader and stores it on vars; role assignments are
        /// replaced only when permissions are copied and the source list had unique permissions
        /// with at least one assignment. Reading the role properties may trigger a lazy load.
        /// </summary>
        protected void UploadPermissions(ListItemUploadOptions options, ListItemUploadVariables vars)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));
            if (vars == null)
                throw new ArgumentNullException(nameof(vars));

            options.WriteLogFull("Web role definitions: {0}", WebRoleDefinitions.Count);
            options.WriteLogFull("List role assignments: {0}", RoleAssignments.Count);
            options.WriteLogFull("HasUniqueRoleAssignments: {0}", HasUniqueRoleAssignments);

            var permissionUploader = new PermissionUploader(new LogWriter(options.LogFile),
                options.TargetSiteContext,
                new UsersResolver(options.TargetSiteContext), WebRoleDefinitions);
            vars.PermissionUploader = permissionUploader;

            if (!options.IsCopyPermissions || HasUniqueRoleAssignments == false ||
                RoleAssignments == null || RoleAssignments.Count == 0)
                return;

            permissionUploader.ReplaceRoleAssignments(vars.TargetList, RoleAssignments);
        }

        /// <summary>Creates a list in the specified site.</summary>
        /// <param name="context"><see cref="ClientContextEx" /> object to create a list.</param>
        /// <param name="title">Title of the list.</param>
        /// <param name="template">Template type.</param>
        public static void CreateList(
            ClientContextEx context,
            string title,
            ListTemplateType template)
        {
            // Creates the list in one round trip with only a title and template; no existence
            // check, so server errors come from Execute.
            if (context == null) throw new ArgumentNullException(nameof(context));

            var ci = new ListCreationInformation
            {
                Title = title,
                TemplateType = (int)template
            };
            context.Execute(() => { context.Web.Lists.Add(ci); });
        }

        /// <summary>
        /// Pairs a column with the scope of its creation request so failures can be reported after
        /// the batch runs.
        /// </summary>
        private class CreateColumnScope
        {
            public HarePoint.WorkflowManagement.Columns.ColumnItem ColumnItem { get; set; }
            public ExceptionHandlingScope Scope { get; set; }
        }

        private class CreateColumnScopeCollection : List<CreateColumnScope>
        {
            public void Add(HarePoint.WorkflowManagement.Columns.ColumnItem columnItem, ExceptionHandlingScope scope)
            {
                Add(new CreateColumnScope() { ColumnItem = columnItem, Scope = scope });
            }
        }

        /// <summary>
        /// Binds the type names in a package's items only to the types that SaveItems writes there: this library's own
        /// (the item, its files, versions, role assignments and field values) and the field values' dictionary.
        /// </summary>
        private sealed class ItemsSerializationBinder : Newtonsoft.Json.Serialization.DefaultSerializationBinder
        {
            /// <summary>
            /// The base binder resolves the name first; the type is returned only if it is
            /// non-generic and from the same assembly as Item, or is exactly Dictionary&lt;string,
            /// object&gt;; &amp;&amp; binds tighter than ||, so the dictionary check stands alone.
            /// Any other type throws JsonSerializationException, stopping deserialization of the
            /// items.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = base.BindToType(assemblyName, typeName);
                if (type.Assembly == typeof(Item).Assembly && !type.IsGenericType || type == typeof(Dictionary<string, object>))
                    return type;

                throw new JsonSerializationException("A package's items may not hold the type " + typeName + ".");
            }
        }
    }
}
