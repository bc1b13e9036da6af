/*
 * Captures a SharePoint content type for migration and recreates it on a target site. Each
 * constructor ends in LoadFromSite, which reads the source type through the client object model,
 * copies its properties, builds matching field link and column lists, reads document set settings
 * and builds Parent items up the inheritance chain. Resource files and form templates are fetched
 * lazily from the live context, or bound to archive entries after Deserialize and LoadFromZip.
 * Serialize writes the item as XML plus its files into an IStorage. Upload walks the parent chain
 * from the root down, reuses target content types that already exist and creates the missing ones.
 * It then copies form URLs, columns, resource files and document set settings onto each type it
 * creates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;
using System.Xml;
using HarePoint.WorkflowManagement.WebServiceWrappers;

using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowManagement.Base;
using HarePoint.WorkflowManagement.Columns;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using HarePoint.WorkflowManagement.Lists;
using HarePoint.WorkflowManagement.Taxonomy;

using Ionic.Zip;

using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.WebParts;
using NLog;
using HarePoint.SharePointModel.DataContracts;
using HarePoint.SharePointModel.DataContracts.Implement;

namespace HarePoint.WorkflowManagement.ContentTypes
{
    /// <summary>
    /// The empty namespace keeps the element names free of a namespace URI.
    /// GetDataContractSerializer lists the extra known types used for both writing and reading.
    /// </summary>
    [DataContract(Namespace = "")]
    [DebuggerDisplay("Title = {Title}")]
    public class ContentTypeItem : MigrationItem
    {
        private static readonly string ResourceFilesFolderName = "Resource.Files";
        /// <summary>
        /// Form templates go to "&lt;folder&gt;/&lt;Title&gt;/Form.Files", next to the resource
        /// files folder.
        /// </summary>
        private static readonly string FormFilesFolderName = "Form.Files";

        /// <summary>
        /// Stays null until LazyLoad fills it from the site, or until the serializer or LoadFromZip
        /// sets it.
        /// </summary>
        private FileItem[] _resourceFiles;
        private FormFileItem[] _forms;
        /// <summary>
        /// Set by LoadFromSite through GetResourceFolder(IsList). LoadResourceFiles and
        /// LoadFormFiles throw if it is still null when they run.
        /// </summary>
        private string _resourceFolderServerRelativeUrl;
        /// <summary>
        /// Only the list-scoped constructors set this. LoadFormFiles passes it to GetFormLocation.
        /// It is not a data member, so a deserialized item has an empty Guid here.
        /// </summary>
        private Guid _sourceListId;
        /// <summary>
        /// A fresh Guid for every constructed item, written out under the name "InternalId".
        /// </summary>
        [DataMember(Name = "InternalId")] private readonly Guid _internalId = Guid.NewGuid();
        /// <summary>
        /// The logger is an NLog logger for this class.
        /// </summary>
        private readonly ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Builds an item for a site-scoped content type. IsList is set before LoadFromSite because
        /// the resource folder path and the later lazy loading depend on it. InitParent also uses
        /// this constructor to build parent items, passing the same availableContentTypes.
        /// </summary>
        public ContentTypeItem(ClientContextEx context, ContentType contentType,
            IEnumerable<ContentType> availableContentTypes = null, ListAndFieldCached lists = null)
            : base(context)
        {
            // Site content types have resource files but no form templates; see LoadResourceFiles
            // and LoadFormFiles.
            IsList = false;
            LoadFromSite(context, contentType, availableContentTypes, lists);
        }

        /// <summary>
        /// Builds an item for a content type attached to the list listId.
        /// </summary>
        public ContentTypeItem(ClientContextEx context, Guid listId, ContentType contentType,
            IEnumerable<ContentType> availableContentTypes = null, ListAndFieldCached lists = null) : base(context)
        {
            // Must be set before LoadFromSite, which computes the resource folder from IsList.
            IsList = true;
            _sourceListId = listId;

            try
            {
                // If the first attempt hits a property that was never loaded, the content type is
                // loaded in full and LoadFromSite runs once more. A second failure propagates to
                // the caller.
                LoadFromSite(context, contentType, availableContentTypes, lists);
            }
            catch (PropertyOrFieldNotInitializedException)
            {
                logger.Info("Warning, loading properties for content type.");
                LoadProperties(context, contentType);
                LoadFromSite(context, contentType, availableContentTypes, lists);
            }
        }

        /// <summary>
        /// Runs ContentTypeManager.LoadContentType inside context.Execute, so the property loads
        /// are sent to the server in one batch.
        /// </summary>
        private static void LoadProperties(ClientContextEx context, ContentType contentType)
        {
            context.Execute(() => { ContentTypeManager.LoadContentType(context, contentType); });
        }

        /// <summary>
        /// Fetches the content type by id from the list and loads it in full in the same round trip
        /// as the list itself.
        /// </summary>
        public ContentTypeItem(ClientContextEx context, Guid listId, string contentTypeId, IEnumerable<ContentType> availableContentTypes = null, ListAndFieldCached listGuids = null) : base(context)
        {
            ContentType contentType = null;

            try
            {
                context.Execute(() =>
                {
                    var list = context.Web.Lists.GetById(listId);
                    contentType = list.ContentTypes.GetById(contentTypeId);
                    context.Load(list);
                    ContentTypeManager.LoadContentType(context, contentType);
                });
            }
            catch (ServerException e)
            {
                // The server error is wrapped, with the content type id and site URL, so callers
                // only have to catch ContentTypeNotFoundException.
                throw new ContentTypeNotFoundException(string.Format("Could not find content type id={0} on {1}, {2}", contentTypeId, context.Url, e.ToString()));
            }

            if (contentType == null)
            {
                throw new ContentTypeNotFoundException("Could not find content type " + contentTypeId);
            }

            IsList = true;
            _sourceListId = listId;
            LoadFromSite(context, contentType, availableContentTypes, listGuids);
        }

        /// <summary>
        /// Looks the id up in the web's AvailableContentTypes, which includes types inherited from
        /// parent webs. No availableContentTypes collection is passed on, so LoadFromSite always
        /// reloads the full property set.
        /// </summary>
        public ContentTypeItem(ClientContextEx context, string contentTypeId) : base(context)
        {
            ContentType contentType = null;

            try
            {
                context.Execute(() =>
                {
                    contentType = context.Web.AvailableContentTypes.GetById(contentTypeId);
                    // Only the default properties are requested here; LoadFromSite's own
                    // LoadProperties call completes the load.
                    context.Load(contentType);
                });
            }
            catch (ServerException e)
            {
                throw new ContentTypeNotFoundException(string.Format("Could not find content type id={0} on {1}, {2}", contentTypeId, context.Url, e.ToString()));
            }


            if (contentType == null)
            {
                throw new ContentTypeNotFoundException("Could not find content type " + contentTypeId);
            }

            IsList = false;
            LoadFromSite(context, contentType);
        }

        /// <summary>
        /// Fields and FieldLinks are built together in InitFields. Both follow FieldLinks order and
        /// have one column per matched link.
        /// </summary>
        [DataMember(Name = "Fields")]
        public ColumnItemCollection Fields { get; private set; }

        [DataMember(Name = "FieldLinks")]
        public ContentTypeFieldLinkCollection FieldLinks { get; private set; }

        /// <summary>
        /// Serialized under the element name "Id" because the inherited Id property throws.
        /// </summary>
        [DataMember(Name = "Id", IsRequired = true)]
        public string ContentTypeId { get; set; }

        /// <summary>
        /// Serialized recursively, so an item carries its whole ancestor chain. It is null when the
        /// parent could not be resolved or is the item itself.
        /// </summary>
        [DataMember]
        public ContentTypeItem Parent { get; set; }

        [DataMember(IsRequired = true)]
        public string Title { get; set; }

        [DataMember]
        public string Group { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string DisplayFormUrl { get; set; }

        [DataMember]
        public string DisplayFormTemplateName { get; set; }

        [DataMember]
        public string EditFormUrl { get; set; }

        [DataMember]
        public string EditFormTemplateName { get; set; }

        [DataMember]
        public string NewFormUrl { get; set; }

        [DataMember]
        public string NewFormTemplateName { get; set; }

        [DataMember]
        public string DocumentTemplateUrl { get; set; }

        [DataMember]
        public string DocumentTemplate { get; set; }

        [DataMember]
        public bool Hidden { get; set; }

        [DataMember]
        public bool ReadOnly { get; set; }

        [DataMember]
        public string Scope { get; private set; }

        [DataMember]
        public bool IsList { get; private set; }

        /// <summary>
        /// Holds the server-relative folder URL computed in LoadFromSite, exposed so that it is
        /// serialized.
        /// </summary>
        [DataMember]
        public string ResourceFolder { get { return _resourceFolderServerRelativeUrl; } private set { _resourceFolderServerRelativeUrl = value; } }

        /// <summary>
        /// Reading this during serialization runs LazyLoad, so files are fetched from the site
        /// while a context exists.
        /// </summary>
        [DataMember]
        public FileItem[] ResourceFiles
        {
            get { LazyLoad(); return _resourceFiles; }
            private set { _resourceFiles = value; }
        }

        /// <summary>
        /// The getter also goes through LazyLoad. It holds at most one form template, added by
        /// LoadFormFiles for list content types.
        /// </summary>
        [DataMember]
        public FormFileItem[] FormFiles
        {
            get { LazyLoad(); return _forms; }
            private set { _forms = value; }
        }

        /// <summary>
        /// Matches by id prefix, ignoring case. Because SharePoint content type ids extend their
        /// parent's id, types derived from the document set type also count as document sets.
        /// </summary>
        public bool IsDocumentSet
        {
            get { return ContentTypeId.StartsWith(KnownContentTypeIds.DocumentSet, StringComparison.OrdinalIgnoreCase); }
        }

        [DataMember]
        public DocumentSetContentTypeSettings DocumentSet { get; private set; }

        /// <summary>
        /// Content types are identified by a string id, not a Guid, so this member is unusable;
        /// ContentTypeId carries the identity.
        /// </summary>
        public override Guid Id
        {
            get { throw new InvalidOperationException(); }
        }

        /// <summary>
        /// The live client object model id. It is not a data member, so it is only set when the
        /// item was read from a site.
        /// </summary>
        public ContentTypeId OnlineContentTypeId { get; private set; }

        /// <summary>
        /// With a live Context, each missing collection is loaded once. Archive-backed items return
        /// whatever was deserialized. With neither source the call throws.
        /// </summary>
        private void LazyLoad()
        {
            if (Context != null)
            {
                if (_resourceFiles == null)
                {
                    LoadResourceFiles();
                }

                if (_forms == null)
                {
                    LoadFormFiles();
                }

                return;
            }
            else if (ZipFile != null)
            {
                return;
            }

            throw new InvalidOperationException();
        }

        private void LoadResourceFiles()
        {
            // The empty array is assigned first, so early returns and failures leave a non-null
            // value and LazyLoad does not try again.
            _resourceFiles = new FileItem[0];


            // library content type does not have resource files at all.
            if (IsList == true)
            {
                return;
            }

            // This is reached only for site content types, whose folder path LoadFromSite must
            // already have computed.
            if (_resourceFolderServerRelativeUrl == null)
            {
                throw new InvalidOperationException("Resource folder path cannot be null.");
            }

            try
            {
                // request folder
                Folder folder = null;

                // For an app web, the folder is opened on the parent web, found by its id through
                // the site, rather than on the app web itself.
                if (!Context.Web.IsApp())
                {
                    folder = Context.Web.GetFolderByServerRelativeUrl(_resourceFolderServerRelativeUrl);
                }
                else
                {
                    LoadParentWebId(Context);
                    folder = Context.Site.OpenWebById(Context.Web.ParentWeb.Id).GetFolderByServerRelativeUrl(_resourceFolderServerRelativeUrl);
                }

                // The logged folder value is the Folder proxy object, not its URL.
                logger.Info($"ContentType={Title}, ResourceFolder={folder}");

                // it might be error when accessing AppCatalog
                try
                {
                    Context.Execute(() =>
                    {
                        // The conditional scope makes the server return Files only when the folder
                        // exists. For a missing folder Files stays uninstantiated and the check
                        // below leaves the empty array in place.
                        using (new ConditionalScope(Context, () => folder.ServerObjectIsNull.Value == false).StartScope())
                        {
                            Context.Load(folder, f => f.Files);
                        }
                    });
                }
                catch (ServerException e)
                {
                    // A server error here is logged and gives an empty file list. Other exceptions
                    // reach the outer handler, which wraps and rethrows them.
                    logger.Error(e, "Could not load resource files.");
                    return;
                }

                // This check guards against the conditional scope having skipped the load.
                if (folder.IsObjectPropertyInstantiated("Files"))
                {
                    var files = new List<FileItem>();

                    foreach (var file in folder.Files)
                    {
                        files.Add(new FileItem(this, Context, file));
                    }

                    _resourceFiles = files.ToArray();
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Could not load resource files.");
                throw new Exception("Could not load resource files from " + _resourceFolderServerRelativeUrl, e);
            }
        }

        /// <summary>
        /// Only list content types get form templates. Site-scoped items return the empty array at
        /// once.
        /// </summary>
        private void LoadFormFiles()
        {
            _forms = new FormFileItem[0];

            if (IsList == false)
            {
                return;
            }

            if (_resourceFolderServerRelativeUrl == null)
            {
                throw new InvalidOperationException("Resource folder path cannot be null.");
            }

            try
            {
                // The lock on the shared context object is held for the whole service call and
                // file existence check.
                lock (Context)
                {
                    using (var service = new FormsServices(Context))
                    {
                        // The lookup uses the web's language as an integer, the source list id and
                        // this content type's id. A form is recorded only if the returned path is
                        // non-null and the file exists.
                        var formFile = service.GetFormLocation((int) Context.Web.Language, _sourceListId,
                            ContentTypeId);

                        if (formFile != null && Context.Web.IsFileExist(Context, formFile))
                        {
                            _forms = new FormFileItem[]
                            {
                                new InfoPathTemplateFormFileItem(this, Context, StringUtils.GetFileName(formFile), formFile)
                            };
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Could not load form files.");
                throw new Exception("Could not load form files from " + _resourceFolderServerRelativeUrl, e);
            }
        }

        /// <summary>
        /// The parent web is loaded only when its Id is not already available, so repeated calls
        /// cost no extra round trip.
        /// </summary>
        private void LoadParentWebId(ClientContextEx context)
        {
            if (!context.Web.ParentWeb.IsPropertyAvailable("Id"))
            {
                context.Execute(() => { context.Load(context.Web.ParentWeb); });
            }
        }

        /// <summary>
        /// Fills every data member from a live ContentType. A full property load happens when no
        /// availableContentTypes list is given or when Id has not been loaded. Scalar copies come
        /// first, then columns, document set settings and the resource folder. Parent items are
        /// built last.
        /// </summary>
        private void LoadFromSite(ClientContextEx context, ContentType contentType, IEnumerable<ContentType> availableContentTypes = null, ListAndFieldCached listGuids = null)
        {
            TermStore[] stores = null;

            // The lock on the shared context covers the check and the load together.
            lock (context)
            {
                if (availableContentTypes == null || !contentType.IsPropertyAvailableOrInstantiated(ct => ct.Id))
                {
                    context.Execute(() => { LoadProperties(context, contentType); });
                }
            }

            ContentTypeId = contentType.Id.ToString();
            Description = contentType.Description;
            Group = contentType.Group;
            Title = contentType.Name;
            // Only the display form URL and the two document template values are URL-decoded. The
            // edit and new form URLs are copied as the server returns them.
            DisplayFormUrl = HttpUtility.UrlDecode(contentType.DisplayFormUrl);
            DisplayFormTemplateName = contentType.DisplayFormTemplateName;
            EditFormUrl = contentType.EditFormUrl;
            EditFormTemplateName = contentType.EditFormTemplateName;
            NewFormUrl = contentType.NewFormUrl;
            NewFormTemplateName = contentType.NewFormTemplateName;
            Hidden = contentType.Hidden;
            ReadOnly = contentType.ReadOnly;
            DocumentTemplateUrl = HttpUtility.UrlDecode(contentType.DocumentTemplateUrl);
            DocumentTemplate = HttpUtility.UrlDecode(contentType.DocumentTemplate);
            OnlineContentTypeId = contentType.Id;
            Scope = contentType.Scope;
            // stores is always null at this point and is passed through to each ColumnItem.
            InitFields(context, contentType, listGuids, stores);

            // A new empty document has no FirstChild, so GetDocumentSetContentTypes parses
            // SchemaXml into it for document set types.
            var doc = new XmlDocument();
            GetDocumentSetContentTypes(contentType, availableContentTypes, doc);

            _resourceFolderServerRelativeUrl = contentType.GetResourceFolder(IsList);

            InitParent(context, contentType, availableContentTypes);
        }

        /// <summary>
        /// Non-document-set items still get an empty settings object, so DocumentSet is non-null
        /// after loading from a site.
        /// </summary>
        private void GetDocumentSetContentTypes(ContentType contentType, IEnumerable<ContentType> availableContentTypes, XmlDocument doc)
        {
            //only for Document Set content types we need to pull the XML document.

            if (IsDocumentSet)
            {
                if (doc.FirstChild == null)

                {
                    doc.LoadXml(contentType.SchemaXml);
                }
                DocumentSet = new DocumentSetContentTypeSettings(doc, this, availableContentTypes);
            }
            else
            {
                DocumentSet = new DocumentSetContentTypeSettings();
            }
        }
        /// <summary>
        /// A parent counts as loaded only when both Id and Scope have been fetched. Otherwise
        /// InitParent loads it.
        /// </summary>
        private static bool IsLoaded(ContentType contentType)
        {
            return contentType.Parent.IsPropertyAvailable("Id") && contentType.Parent.IsPropertyAvailable("Scope");
        }

        /// <summary>
        /// Resolves the parent content type into a ContentTypeItem, making at most two passes. An
        /// uninitialized property triggers a load and a second pass. Authorization or server errors
        /// while loading, and ContentTypeNotFoundException from a nested constructor, leave Parent
        /// null without failing.
        /// </summary>
        private void InitParent(ClientContextEx context, ContentType contentType, IEnumerable<ContentType> availableContentTypes)
        {
            // The server may report that the parent object does not exist; then the item simply
            // has no parent.
            if (contentType.Parent.ServerObjectIsNull.HasValue)
            {
                if (contentType.Parent.ServerObjectIsNull.Value)
                {
                    logger.Error("Could not load parent content type for '" + Title + "', server object is null.");
                    return;
                }
            }

            // just to give a second chance if there are problems with loading.
            for (var i = 0; i < 2; i++)
            {
                try
                {
                    if (!IsLoaded(contentType.Parent))
                    {
                        try
                        {
                            LoadProperties(context, contentType.Parent);
                        }
                        catch (ServerUnauthorizedAccessException e)
                        {
                            logger.Info(e, "Could not load parent content type for '" + Title + "', " + e.Message);
                            break;
                        }
                        catch (ServerException e)
                        {
                            logger.Info(e, "Could not load parent content type for '" + Title + "', " + e.Message);
                            break;
                        }
                    }

                    // The string id of the parent is compared with the item's own id below.
                    var contentTypeId = contentType.Parent.Id.ToString();

                    // A parent that reports the same id as the item itself is not recorded, which
                    // ends the recursion.
                    if (contentType.Parent != null && contentType.Id.ToString() != contentTypeId)
                    {
                        if (availableContentTypes != null)
                        {
                            // The lookup is a linear search by string id. For example, parent
                            // "0x0101" found in the list becomes a new item built with the same
                            // list, which in turn resolves its own parent.
                            foreach (var availableContentType in availableContentTypes)
                            {
                                if (availableContentType.Id.ToString() == contentTypeId)
                                {
                                    Parent = new ContentTypeItem(context, availableContentType,
                                        availableContentTypes);
                                    break;
                                }
                            }


                            // Failing to find the parent in a supplied list is an error, except
                            // for the parent id "0x", which is allowed to be missing.
                            if (Parent == null && contentTypeId != "0x")
                            {
                                throw new InvalidOperationException(
                                    string.Format("Could not find content type {0} (id={1}) on the site.",
                                        contentType.Parent.Name, contentType.Parent.Id.ToString()));
                            }
                        }
                        else
                        {
                            // Without a prefetched list, the parent proxy is passed straight to
                            // the site constructor.
                            Parent = new ContentTypeItem(context, contentType.Parent);
                        }
                    }
                }
                catch (PropertyOrFieldNotInitializedException)
                {
                    // The parent's properties are loaded and the loop runs its second pass.
                    LoadProperties(context, contentType.Parent);
                    continue;
                }
                catch (ContentTypeNotFoundException)
                {
                }

                // Every path that did not continue ends the loop after one pass.
                break;
            }
        }

        /// <summary>
        /// Pairs each field link with the field that has the same id, keeping link order. Links
        /// without a field and fields without a link are dropped. For example, links [A, B, C] and
        /// fields [C, A] give FieldLinks [A, C] and Fields [A, C]. The nested search costs links ×
        /// fields comparisons.
        /// </summary>
        private void InitFields(ClientContextEx context, ContentType contentType, ListAndFieldCached listGuids, TermStore[] stores)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            if (contentType == null)
            {
                throw new ArgumentNullException("contentType");
            }

            EnsureFieldsAreLoaded(context, contentType);

            var fieldLinks = new List<ContentTypeFieldLink>();
            var fields = new List<ColumnItem>();

            for (var i = 0; i < contentType.FieldLinks.Count; i++)
            {
                var link = contentType.FieldLinks[i];

                for (var j = 0; j < contentType.Fields.Count; j++)
                {
                    if (link.Id == contentType.Fields[j].Id)
                    {
                        fieldLinks.Add(new ContentTypeFieldLink(link));
                        fields.Add(new ColumnItem(context, contentType.Fields[j], listGuids, stores));
                        break;
                    }
                }
            }

            FieldLinks = new ContentTypeFieldLinkCollection();
            FieldLinks.AddRange(fieldLinks);

            Fields = new ColumnItemCollection();
            Fields.AddRange(fields);
        }

        /// <summary>
        /// Two round trips are needed: the first fetches both collections, the second loads each
        /// field returned. Nothing is sent when both collections are already instantiated.
        /// </summary>
        private static void EnsureFieldsAreLoaded(ClientContextEx context, ContentType contentType)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            if (contentType == null)
            {
                throw new ArgumentNullException("contentType");
            }

            if (!contentType.IsObjectPropertyInstantiated("Fields") || !contentType.IsObjectPropertyInstantiated("FieldLinks"))
            {
                context.Execute(() =>
                                    {
                                        context.Load(contentType.Fields);
                                        context.Load(contentType.FieldLinks);
                                    });

                context.Execute(() =>
                                    {
                                        foreach (var field in contentType.Fields)
                                        {
                                            context.Load(field);
                                        }
                                    });
            }
        }

        /// <summary>
        /// Creates this content type and any missing ancestors on options.TargetSiteContext. It
        /// returns the id of the last type it created, or this item's source id when nothing was
        /// created. It also fills options.ParentContentTypeId and options.NewContentTypeTitle.
        /// </summary>
        public string Upload(ContentTypeUploadOptions options)
        {
            IEnumerable<ContentTypeItem> allContentTypes = null;

            options.WriteLogFull("Uploading content type name='{0}', id={1}.", Title, ContentTypeId);

            var context = options.TargetSiteContext;
            var ct = this;
            var stack = new Stack<ContentTypeItem>();

            // This item is pushed first and its furthest ancestor last, so popping yields root
            // first. For a chain 0x → 0x01 → 0x0101 → this, the pops go 0x, 0x01, 0x0101, this.
            do
            {
                stack.Push(ct);
                ct = ct.Parent;
            }
            while (ct != null);

            // This tracks the target type that the next created type will derive from: the latest
            // one found or created.
            ContentType lastCreated = null;
            string createdId = string.Empty;

            while (stack.Count > 0)
            {
                ct = stack.Pop();
                options.WriteLogFull("  Looking for content type '{0}', {1}", ct.Title, ct.ContentTypeId);

                var newTitle = ct.Title;

                // A requested new title applies only to this item, never to its ancestors.
                if (ct == this && !string.IsNullOrEmpty(options.NewContentTypeTitle))
                {
                    newTitle = options.NewContentTypeTitle;
                }

                var deleted = false;
                var found = ContentTypeManager.GetContentType(options.TargetSiteContext, newTitle, ct, out deleted);

                if (found != null)
                {
                    options.WriteLogFull("  Content type '{0}' already exists", ct.Title);
                    // A single remaining entry means the type just popped is this item's direct
                    // parent, so its target id becomes the parent id.
                    if (stack.Count == 1)
                    {
                        options.ParentContentTypeId = found.Id.ToString();
                    }

                    // Existing ancestors are always reused. This item is reused unless
                    // IsOverwriteExistingId asks for it to be recreated.
                    if (ct != this || options.IsOverwriteExistingId == false)
                    {
                        // store the last existing ct
                        lastCreated = found;
                        continue;
                    }
                }

                // The out flag from GetContentType leads to the "title already exists" handling.
                if (deleted)
                {
                    options.IsItemExisted = true;
                    options.WriteLogFull("  Content type with title '{0}' already exists.", newTitle);

                    if (options.IsOverwriteExistingId && options.AlreadyExistsAction == MigrationItemAlreadyExists.Cancel)
                    {
                        throw new MigrationItemAlreadyExistsException(this, newTitle);
                    }

                    // Unless the action is Rename, the type is skipped and lastCreated keeps
                    // pointing at the previous type in the chain.
                    if (options.AlreadyExistsAction != MigrationItemAlreadyExists.Rename)
                    {
                        continue;
                    }

                    newTitle = AppendSuffix(newTitle, context);
                    options.WriteLogFull("  New content type title is '{0}'.", newTitle);
                }

                options.WriteLogFull("  Creating content type: {0}", newTitle);

                found = lastCreated;

                using (var service = new Webs(options.TargetSiteContext))
                {
                    var id = lastCreated.Id.ToString();
                    // The new type is created as a child of lastCreated's id. The service returns
                    // the new id, which is then fetched from AvailableContentTypes.
                    var createdContentTypeId = service.CreateContentType(newTitle, ct.Description, id);

                    options.WriteLogFull("  Site content type was created: name={0}, id={1}.", newTitle,
                        createdContentTypeId);
                    lastCreated = context.Web.AvailableContentTypes.GetById(createdContentTypeId);
                }

                options.WriteLogFull("  Content type has been created: {0}", newTitle);

                context.Execute(() => { ContentTypeManager.LoadContentType(context, lastCreated); });

                createdId = lastCreated.Id.ToString();

                // Each form URL is copied only if it passes IsAcceptableFormUrl, and is rewritten
                // by FixUrl for the target server version.
                context.Execute(() =>
                                    {
                                        if (IsAcceptableFormUrl(ct, ct.DisplayFormUrl))
                                        {
                                            lastCreated.DisplayFormUrl = FixUrl(ct.DisplayFormUrl, options);
                                            lastCreated.DisplayFormTemplateName = ct.DisplayFormTemplateName;
                                        }

                                        if (IsAcceptableFormUrl(ct, ct.NewFormUrl))
                                        {
                                            lastCreated.NewFormUrl = FixUrl(ct.NewFormUrl, options);
                                            lastCreated.NewFormTemplateName = ct.NewFormTemplateName;
                                        }

                                        if (IsAcceptableFormUrl(ct, ct.EditFormUrl))
                                        {
                                            lastCreated.EditFormUrl = FixUrl(ct.EditFormUrl, options);
                                            lastCreated.EditFormTemplateName = ct.EditFormTemplateName;
                                        }

                                        lastCreated.Hidden = ct.Hidden;
                                        lastCreated.ReadOnly = ct.ReadOnly;
                                        lastCreated.DocumentTemplate = ct.DocumentTemplate;
                                        lastCreated.Group = ct.Group;
                                        lastCreated.Update(false);
                                        // Loading FieldLinks here lets UploadFields see which
                                        // columns the new type already inherited from its parent.
                                        context.Load(lastCreated, i => i.FieldLinks);
                                    });

                UploadFields(options, ct, lastCreated);

                context.Execute(() =>
                                    {
                                        // Group is applied again after the columns are added, and
                                        // the Fields collection is loaded.
                                        lastCreated.Group = ct.Group;
                                        lastCreated.Update(false);
                                        context.Load(lastCreated, i => i.Fields);
                                    });

                options.WriteLogFull("  Content type columns have been created.");

                UploadResourceFiles(options, ct, lastCreated);

                // allContentTypes is passed by ref, so the target site's content types are
                // downloaded at most once per Upload call.
                UploadDocumentSetSettings(options, ref allContentTypes, ct, lastCreated);

                // The same positional rule as above: one entry left means this type is this item's
                // parent, and an empty stack means this type is this item.
                if (stack.Count == 1)
                {
                    options.ParentContentTypeId = lastCreated.Id.ToString();
                }

                if (stack.Count == 0)
                {
                    options.NewContentTypeTitle = lastCreated.Name;
                }
            }

            options.WriteLogFull("Content types were uploaded.");

            // These fallbacks apply when the loop never set the values, for example when every
            // type already existed.
            if (string.IsNullOrEmpty(options.ParentContentTypeId) && Parent != null)
            {
                options.ParentContentTypeId = Parent.ContentTypeId;
            }

            if (string.IsNullOrEmpty(options.NewContentTypeTitle))
            {
                options.NewContentTypeTitle = Title;
            }

            if (string.IsNullOrEmpty(createdId))
            {
                // ct is the last item popped, which is this item, so its source id is returned.
                return ct.ContentTypeId;
            }

            return createdId;
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // compatibility for the old bin file's which did not have this property.
            if (_forms == null)
            {
                // The empty array lets LoadFromZip and FormFiles work with an array instead of
                // null.
                _forms = new FormFileItem[0];
            }
        }

        /// <summary>
        /// Writes each form template to "&lt;folder&gt;/&lt;Title&gt;/Form.Files/&lt;FileName&gt;".
        /// It reads _forms directly, so no lazy load is triggered. A SOAP failure for one file is
        /// logged and that file is skipped; other exceptions propagate.
        /// </summary>
        public void SaveForms(IStorage zip, string folder)
        {
            var formsFolder = StringUtils.CombinePath(StringUtils.CombinePath(folder, this.Title),
                FormFilesFolderName);

            if (_forms != null && _forms.Any())
            {
                foreach (var element in _forms)
                {
                    try
                    {
                        using (var stream = element.GetContentReadStream())
                        {
                            zip.AddFile(Path.Combine(formsFolder, element.FileName), stream);
                        }
                    }
                    catch (System.Web.Services.Protocols.SoapException e)
                    {
                        logger.Error(e, "Could not get Form: " + element.FileName);
                    }
                }
            }
        }

        /// <summary>
        /// Rejects only the file names displayifs.aspx, editifs.aspx and newifs.aspx, compared
        /// case-insensitively, and only on list content types. Site types and null URLs are always
        /// accepted.
        /// </summary>
        protected bool IsAcceptableFormUrl(ContentTypeItem item, string url)
        {
            if (item.IsList && url != null)
            {
                var fileName = StringUtils.GetFileName(url).ToLower();

                if (fileName == "displayifs.aspx"
                    || fileName == "editifs.aspx"
                    || fileName == "newifs.aspx")
                {
                    return false;
                }
            }

            return true;
        }

        // ~/ = 15, _ = 14
        private string FixUrl(string url, ContentTypeUploadOptions options)
        {
            // Null or empty URLs are returned unchanged.
            if (string.IsNullOrEmpty(url))
            {
                return url;
            }

            // With major version 14, a leading "~" becomes "_", so "~abc/x.aspx" becomes
            // "_abc/x.aspx". A URL that is just "~" is kept.
            var majorVersion = options.TargetSiteContext.ServerVersion.Major;

            // convert ~ to _ for old SharePoint versions
            if (majorVersion == 14 && url[0] == '~' && url.Length > 1)
            {
                url = "_" + url.Substring(1);
            }
            // With version 15 or later, the first character of a URL starting "_layouts/" becomes
            // "~", so "_layouts/x.aspx" becomes "~layouts/x.aspx". Other versions and URLs are
            // unchanged.
            if (majorVersion >= 15 && url.StartsWith("_layouts/"))
            {
                url = "~" + url.Substring(1);
            }

            return url;
        }

        /// <summary>
        /// Reading FormFiles runs LazyLoad first. Each template is uploaded to targetList against
        /// targetContentTypeId.
        /// </summary>
        public void UploadFormFiles(List targetList, string targetContentTypeId, ContentTypeUploadOptions options)
        {
            if (FormFiles == null || FormFiles.Length == 0)
            {
                return;
            }

            options.WriteLogFull("Uploading form templates for content type: {0}", Title);

            foreach (var file in FormFiles)
            {
                options.WriteLogFull("Uploading content type form template: {0}", file.FileName);

                file.Upload(targetList, targetContentTypeId, options);
            }
        }

        /// <summary>
        /// Copies the source item's resource files into the resource folder of the newly created
        /// target content type. The target folder is computed with the source's IsList flag.
        /// </summary>
        public static void UploadResourceFiles(ContentTypeUploadOptions options,
            ContentTypeItem source, ContentType contentType)
        {
            if (source.ResourceFiles == null || source.ResourceFiles.Length == 0)
            {
                options.WriteLogFull("Content type does not have any resource files.");
                return;
            }

            var folderUrl = contentType.GetResourceFolder(source.IsList);

            options.WriteLogFull("Uploading content type resource files to: ");

            var context = options.TargetSiteContext;
            var folder = context.Web.GetFolderByServerRelativeUrl(folderUrl);

            // The folder's ServerRelativeUrl is fetched in one batch together with the web, and is
            // then used as the upload destination for every file.
            context.Execute(() =>
            {
                context.Load(context.Web);
                context.Load(folder, f => f.ServerRelativeUrl);
            });

            options.WriteLogFull("Target folder: {0}", folder.ServerRelativeUrl);

            foreach (var fileItem in source.ResourceFiles)
            {
                options.WriteLogFull("Uploading file: {0}", fileItem.FileName);

                fileItem.UploadTo(context, folder.ServerRelativeUrl, true);
            }
        }

        /// <summary>
        /// Sends document set settings only for document set items that carry settings. Each child
        /// element under the first child of the generated XML is published by a separate service
        /// call against the new type's id.
        /// </summary>
        private static void UploadDocumentSetSettings(ContentTypeUploadOptions options,
            ref IEnumerable<ContentTypeItem> allContentTypes, ContentTypeItem contentType, ContentType fresh)
        {
            if (contentType.IsDocumentSet && contentType.DocumentSet != null)
            {
                options.WriteLogFull("  Updating Document Set settings.");
                if (allContentTypes == null)
                {
                    options.WriteLogFull("  Downloading site content types collection.");


                    // The collection is assigned through ref, so later types in the same Upload
                    // call reuse it.
                    allContentTypes = ContentTypeManager.GetContentTypes(options.TargetSiteContext);
                }

                options.WriteLogFull("  Generating XML documents.");
                var xmlDocument = contentType.DocumentSet.GetSettings(fresh, allContentTypes);
                var contentTypeId = fresh.Id.ToString();

                options.WriteLogFull("  Publishing XML documents.");

                using (var service = new Webs(options.TargetSiteContext))
                {
                    foreach (XmlNode node in xmlDocument.FirstChild.ChildNodes)
                    {
                        service.UpdateContentTypeXmlDocument(contentTypeId, node);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the source item's columns to targetContentType, skipping those already linked;
        /// targetContentType.FieldLinks must have been loaded. Each column is resolved against the
        /// target site by id or name, or uploaded if missing. It is linked only when its field type
        /// kind matches the source.
        /// </summary>
        public static void UploadFields(ContentTypeUploadOptions options,
            ContentTypeItem sourceContentType, ContentType targetContentType)
        {
            var context = options.TargetSiteContext;
            // This set holds the ids of columns already on the target type, such as those
            // inherited from the parent it was created under.
            var existingFields = new HashSet<Guid>();

            foreach (var fieldLink in targetContentType.FieldLinks)
            {
                if (!existingFields.Contains(fieldLink.Id))
                {
                    existingFields.Add(fieldLink.Id);
                }
            }

            foreach (var field in sourceContentType.Fields)
            {
                if (!existingFields.Contains(field.Id))
                {
                    var targetField = GetExistingField(options, field);

                    if (targetField == null)
                    {
                        options.WriteLogFull("Creating column: {0}", field.Title);

                        try
                        {
                            // The column upload runs on a cloned target context, which the using
                            // block disposes with the options.
                            using (var opt = new ColumnItemUploadOptions(options.TargetSiteContext.Clone(),
                                options.LogFile))
                            {
                                var result = field.Upload(opt);

                                context.Execute(() =>
                                {
                                    // The new column is reloaded from AvailableFields by the id
                                    // returned from the upload, so it can be linked below.
                                    targetField = context.Web.AvailableFields.GetById(result.Id);
                                    context.Load(targetField, tf => tf.Title);
                                });
                            }

                            options.WriteLogFull("Column has been created: {0}", field.Title);
                        }
                        catch (ServerException exc)
                        {
                            // A failure with this one server error code is only logged and never
                            // rethrown. For other codes, Invalid, Lookup and Computed columns are
                            // skipped, and every other type rethrows.
                            if (exc.ServerErrorCode != -2147024811)
                            {
                                options.WriteLogFull(exc.ToString());
                                options.WriteLogFull("Could not create column: {0}, error=0x{1:x}", field.Title,
                                    exc.ServerErrorCode);

                                switch ((FieldType) field.FieldTypeKind)
                                {
                                    case FieldType.Invalid:
                                    case FieldType.Lookup:
                                    case FieldType.Computed:
                                        break; // just skipping
                                    default:
                                        throw;
                                }
                            }
                            else
                            {
                                options.WriteLogFull(exc.Message);
                                options.WriteLogFull("Could not create column: {0}, error=0x{1:x}", field.Title,
                                    exc.ServerErrorCode);
                            }
                        }
                    }

                    // A column is linked only when it resolved and its type kind equals the
                    // source's. For example, an existing column with a different type is found but
                    // never linked.
                    if (targetField != null && (int) targetField.FieldTypeKind == field.FieldTypeKind)
                    {
                        context.Execute(() =>
                        {
                            var fieldInfo = new FieldLinkCreationInformation();
                            fieldInfo.Field = targetField;
                            targetContentType.FieldLinks.Add(fieldInfo);
                            targetContentType.Update(false);
                        });

                        options.WriteLogFull("Field '{0}' has been added.", targetField.Title);
                    }
                }
            }
        }

        /// <summary>
        /// Looks for a site column first by the source id, then by treating the source title as an
        /// internal name or title. A server error or a null server object counts as not found. The
        /// column is returned even when its type differs; only the log message changes, and the
        /// caller compares the types.
        /// </summary>
        private static Field GetExistingField(ContentTypeUploadOptions options, ColumnItem field)
        {
            var context = options.TargetSiteContext;
            var targetField = context.Web.AvailableFields.GetById(field.Id);

            try
            {
                context.Execute(() => { context.Load(targetField); });

                if (targetField.ServerObjectIsNull.HasValue)
                {
                    if (targetField.ServerObjectIsNull.Value)
                    {
                        options.WriteLogFull("Column '{0}' (id={1}) does not exist (by id)", field.Title, field.Id);
                        targetField = null;
                    }
                }
            }
            catch (ServerException)
            {
                options.WriteLogFull("Column '{0}' (id={1}) does not exist (by id)", field.Title, field.Id);
                targetField = null;
            }

            if (targetField == null)
            {
                try
                {
                    context.Execute(() =>
                    {
                        targetField = context.Web.AvailableFields.GetByInternalNameOrTitle(field.Title);
                        context.Load(targetField);
                    });

                    if (targetField.ServerObjectIsNull.HasValue)
                    {
                        if (targetField.ServerObjectIsNull.Value)
                        {
                            options.WriteLogFull("Column '{0}' (id={1}) does not exist (by name)", field.Title,
                                field.Id);
                            targetField = null;
                        }
                    }
                }
                catch (ServerException)
                {
                    options.WriteLogFull("Column '{0}' (id={1}) does not exist (by name)", field.Title, field.Id);
                    targetField = null;
                }
            }
            else
            {
                options.WriteLogFull("Column '{0}' (id={1}) already exists (by id). Using existing column.", field.Title,
                    field.Id);
            }

            if (targetField != null)
            {
                if ((int) targetField.FieldTypeKind != field.FieldTypeKind)
                {
                    // The detailed comparison is logged only if every property it prints has been
                    // loaded, to avoid reading an uninitialized property.
                    if (targetField.IsPropertyAvailable("FieldTypeKind") &&
                        targetField.IsPropertyAvailable("TypeAsString") &&
                        targetField.IsPropertyAvailable("Title") &&
                        targetField.IsPropertyAvailable("Description") &&
                        targetField.IsPropertyAvailable("DefaultValue"))
                    {
                        options.WriteLogFull(
                            string.Format(
                                "Column '{0}' (id={1}) already exists but column type differs. Source type={2} ({3}), defaultValue='{4}', description='{5}'. Target title={6}, type={7} ({8}), defaultValue='{9}', description='{10}'",
                                field.Title, field.Id, field.FieldTypeKind, field.FieldTypeString,
                                field.DefaultValue, field.Description,
                                targetField.Title, targetField.FieldTypeKind, targetField.TypeAsString,
                                targetField.DefaultValue,
                                targetField.Description));
                    }
                    else
                    {
                        options.WriteLogFull(
                            string.Format(
                                "Column '{0}' (id={1}, type={2}) already exists but column type differs.",
                                field.Title, field.Id, field.FieldTypeKind));
                    }
                }
                else
                {
                    options.WriteLogFull("Column '{0}' (id={1}) already exists, using existing column", field.Title, field.Id);
                }
            }

            return targetField;
        }

        /// <summary>
        /// Reads the names of all content types in AvailableContentTypes into a set. It passes
        /// them, with the delimiters " (" and ")", to StringUtils.AppendNumericSuffix to build the
        /// renamed title.
        /// </summary>
        private static string AppendSuffix(string title, ClientContextEx context)
        {
            var existingTitles = new HashSet<string>();

            var cts = from c in context.Web.AvailableContentTypes
                      select c;

            IEnumerable<ContentType> result = null;

            context.Execute(() => { result = context.LoadQuery(cts); });

            foreach (var ct in result)
            {
                existingTitles.Add(ct.Name);
            }

            return StringUtils.AppendNumericSuffix(title, existingTitles, " (", ")");
        }

        /// <summary>
        /// Writes the item as indented XML to "&lt;folder&gt;/&lt;Title&gt;.xml" with invalid file
        /// name characters removed. It then writes resource files and forms under
        /// "&lt;folder&gt;/&lt;Title&gt;/". Serializing reads ResourceFiles and FormFiles, which
        /// fetches them from the site first.
        /// </summary>
        public override void Serialize(IStorage zip, string folder, SaveOptions options)
        {
            var serializer = GetDataContractSerializer();
            var ms = new MemoryStream();
            // CloseOutput = false keeps the memory stream open after writer.Close, so it can be
            // rewound and handed to the storage.
            var writer = XmlWriter.Create(ms,
                new XmlWriterSettings { CloseOutput = false, Indent = true, NewLineHandling = NewLineHandling.Entitize });

            serializer.WriteObject(writer, this);
            writer.Close();
            ms.Flush();
            ms.Position = 0;

            var filename = Title + ".xml";

            zip.AddFile(Path.Combine(folder, StringUtils.RemoveInvalidFilenameChars(filename)), ms);

            SaveResourceFiles(zip, folder);
            SaveForms(zip, folder);
        }

        /// <summary>
        /// Files whose path is already in the storage are not written again. Reading ResourceFiles
        /// runs LazyLoad first.
        /// </summary>
        public void SaveResourceFiles(IStorage zip, string folder)
        {
            var resourceFilesFolder = StringUtils.CombinePath(StringUtils.CombinePath(folder, this.Title),
                ResourceFilesFolderName);

            foreach (var resourceFile in ResourceFiles)
            {
                var path = StringUtils.CombinePath(resourceFilesFolder, resourceFile.FileName);

                if (!zip.HasFile(path))
                {
                    using (var stream = resourceFile.GetContentReadStream())
                    {
                        zip.AddFile(path, stream);
                    }
                }
            }
        }

        public class ContentTypeNotFoundException : Exception
        {
            public ContentTypeNotFoundException(string message)
                : base(message)
            {
            }
        }

        /// <summary>
        /// Reads the item from the named zip entry, then binds its resource and form files, and its
        /// parents' files, to archive entries.
        /// </summary>
        public static ContentTypeItem Deserialize(ZipFile zip, string filename, string foldername)
        {
            ContentTypeItem contentType = null;
            var serializer = GetDataContractSerializer();

            using (var stream = zip[filename].OpenReader())
            {
                contentType = (ContentTypeItem) serializer.ReadObject(stream);
            }

            contentType.LoadFromZip(zip, filename, foldername);

            return contentType;
        }

        /// <summary>
        /// Binds deserialized file items to zip entries, once per item. ZipFile is set before
        /// ResourceFiles is read so that LazyLoad returns instead of throwing when no Context is
        /// present. Every listed resource file of a site type must exist; missing forms are
        /// skipped.
        /// </summary>
        internal void LoadFromZip(ZipFile zip, string filename, string folderName)
        {
            if (ZipFile != null)
            {
                return;
            }

            // Setting ZipFile here also marks the item as bound, so a repeated call returns at the
            // guard above.
            ZipFile = zip;

            if (ResourceFiles == null)
            {
                ResourceFiles = new FileItem[0];
            }

            if (IsList == false)
            {
                var resourceFilesFolder = StringUtils.CombinePath(StringUtils.CombinePath(folderName, this.Title),
                    ResourceFilesFolderName);

                foreach (var resourceFile in ResourceFiles)
                {
                    var path = StringUtils.CombinePath(resourceFilesFolder, resourceFile.FileName);
                    var entry = zip[path];

                    if (entry == null)
                    {
                        throw new FileNotFoundException("Could not find the resource file: " + path);
                    }

                    resourceFile.OnLoadFromZip(this, entry);
                }
            }

            if (_forms != null)
            {
                var formsFolder = StringUtils.CombinePath(StringUtils.CombinePath(folderName, this.Title),
                    FormFilesFolderName);

                foreach (var form in _forms)
                {
                    var entry = zip[Path.Combine(formsFolder, form.FileName)];

                    if (entry != null)
                    {
                        form.OnLoadFromZip(this, entry);
                    }
                }
            }

            if (Parent != null)
            {
                // Parents are bound from the same folder, so their files are expected under
                // "<folderName>/<ParentTitle>/". The empty file name is not used by this method.
                Parent.LoadFromZip(zip, string.Empty, folderName);
            }
        }

        /// <summary>
        /// The same known types are used when writing and reading, so the nested collections and
        /// items round-trip.
        /// </summary>
        private static DataContractSerializer GetDataContractSerializer()
        {
            return
                new DataContractSerializer(typeof(ContentTypeItem),
                    new[]
                    {
                         typeof (ContentTypeItemCollection),
                         typeof (ColumnItem),
                         typeof (ColumnItemCollection),
                         typeof (MigrationItem),
                         typeof (FileItem),
                         typeof (NameIdPair),
                    });
        }

        /// <summary>
        /// Returns Title, so lists and logs that format the item show its name.
        /// </summary>
        public override string ToString()
        {
            return Title;
        }
    }
}
