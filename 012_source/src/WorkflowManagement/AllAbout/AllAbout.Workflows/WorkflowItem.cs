/*
 * Represents a workflow for the SharePoint 2010 engine, stored as a folder of files: a XOML
 * actions file, a .wfconfig.xml configuration, and optional rules, forms and pages. It moves that
 * workflow between a live site, a zip package and a target site. The constructor sorts the
 * folder's files by type, and most properties read through the config or XOML file. Several
 * DataMember getters query the source Context on first use and cache what they find. Upload runs a
 * fixed chain of steps ending in validation and publishing. Serialize and Deserialize write the
 * item and its files to a package and read them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Runtime.Serialization;
using System.Diagnostics;
using System.Xml.Linq;
using System.Threading;

using NLog;

using HarePoint.SharePoint.Common;
using HarePoint.SharePoint.Common.Helpers;
using HarePoint.SharePoint.Common.Logging;
using HarePoint.SharePointClient;
using HarePoint.SharePointClient.Client;
using HarePoint.SharePointClient.Client.SoapBased;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using HarePoint.WorkflowManagement.Columns;
using HarePoint.WorkflowManagement.ContentTypes;
using HarePoint.WorkflowManagement.Taxonomy;
using HarePoint.WorkflowManagement.WebServiceWrappers;
using HarePoint.WorkflowManagement.ZipPackage;
using Irony.Parsing;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.WorkflowServices;
using Ionic.Zip;
using Microsoft.SharePoint.Client.Workflow;
using HarePoint.WorkflowManagement.Lists;
using System.Web.Services.Protocols;

namespace HarePoint.WorkflowManagement.Workflows
{
    [DataContract(Namespace = "")]
    [DebuggerDisplay("Title={Title}")]
    public class WorkflowItem : WorkflowItemBase
    {
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();
        
        private ContentTypeItem[] _approvalContentTypes;
        /// <summary>
        /// Static lock shared by every WorkflowItem, so that the check-then-create in
        /// CreateWorkflowFolder is not interleaved between concurrent uploads in one process.
        /// </summary>
        private static readonly object CreateFolderSyncRoot = new object();

        /// <summary>
        /// Resolves each id in the config's ApprovalContentTypeIds to a ContentTypeItem through the
        /// source Context and returns a copy of the cached array. The copy is shallow, so callers
        /// share the same item objects; that is why LoadFromZip's loading of each item also updates
        /// the cached items.
        /// </summary>
        [DataMember]
        public ContentTypeItem[] ApprovalContentTypes
        {
            get
            {
                if (_approvalContentTypes != null)
                    return _approvalContentTypes.Clone() as ContentTypeItem[];

                if (Context == null)
                    throw new InvalidOperationException(ContextCannotBeNull);

                // ReSharper disable LocalizableElement
                _approvalContentTypes = new ContentTypeItem[0];

                // The empty array assigned just above stays cached when the config lists no ids,
                // so later calls return an empty copy without querying again.
                if (ConfigFile.ApprovalContentTypeIds != null && ConfigFile.ApprovalContentTypeIds.Length > 0)
                {
                    var lstContentTypes = new List<ContentTypeItem>();

                    foreach (var contentTypeId in ConfigFile.ApprovalContentTypeIds)
                    {
                        ContentTypeItem ct = null;
                        try
                        {
                            // Reusable and globally reusable workflows first look the id up as a
                            // content type of the task list; every other workflow type looks it up
                            // as a site content type.
                            switch (WorkflowType)
                            {
                                case WorkflowTemplateType.Reusable:
                                case WorkflowTemplateType.GloballyReusable:
                                    // If the list lookup throws and the id ends in '00' followed
                                    // by 32 characters, those 34 characters are dropped and the
                                    // remaining prefix is looked up as a site content type. For
                                    // example, a 40-character id whose characters 6 and 7 are both
                                    // '0' is retried with its first 6 characters. Any other id
                                    // rethrows to the outer catch.
                                    try
                                    {
                                        ct = new ContentTypeItem(Context, TaskListId, contentTypeId);
                                    }
                                    catch (Exception)
                                    {
                                        // If called on 32 file Id, try calling with GUID of site content type.
                                        if (contentTypeId.Length > 34
                                            && contentTypeId[contentTypeId.Length - 34] == '0'
                                            && contentTypeId[contentTypeId.Length - 33] == '0')
                                            ct = new ContentTypeItem(Context, contentTypeId.Substring(0, contentTypeId.Length - 34));
                                        else
                                            throw;
                                    }
                                    break;

                                default:
                                    ct = new ContentTypeItem(Context, contentTypeId);
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Ids that cannot be resolved are logged and skipped instead of
                            // failing, so the result can be shorter than the configured id list.
                            logger.Error(ex, "Could not find content type " + contentTypeId);
                        }

                        if ( ct != null )
                            lstContentTypes.Add(ct);
                    }

                    _approvalContentTypes = lstContentTypes.ToArray();
                }

                // Returns a copy so callers cannot replace entries in the cache; the items inside
                // it are still shared.
                return _approvalContentTypes.Clone() as ContentTypeItem[];
                // ReSharper restore LocalizableElement
            }

            // Assigning null makes the next get reload from Context; any other value is returned,
            // copied, without a query.
            protected set
            {
                _approvalContentTypes = value;
            }
        }

        public override System.Guid AssociatedListId
        {
            get
            {
                return ConfigFile.AssociatedListId;
            }
            set { ConfigFile.AssociatedListId = value; }
        }

        public override string AssociatedListTitle
        {
            get { return ConfigFile.AssociatedListTitle; }
        }

        /// <summary>
        /// A constant for this class; neither the config file nor the XOML file is read.
        /// </summary>
        public override WorkflowEngineKind Platform
        {
            get { return WorkflowEngineKind.Engine2010; }

        }

        public override string PlatformName
        {
            get { return Resource.StrWorkflowPlatform2010; }
        }

        /// <summary>
        /// Cache for AssociationColumns: null means not loaded yet, and an empty array means loaded
        /// with no columns.
        /// </summary>
        private ColumnItem[] _associationColumns;
        [DataMember]
        public ColumnItem[] AssociationColumns
        {
            // Loads each field listed in AssociationColumnIds from the web's AvailableFields in
            // one Execute call, then wraps each field in a ColumnItem. All the columns share a
            // single ListAndFieldCached provider instance.
            get
            {
                if (_associationColumns != null)
                    return _associationColumns.Clone() as ColumnItem[];

                if (Context == null)
                    throw new InvalidOperationException(ContextCannotBeNull);

                _associationColumns = new ColumnItem[0];

                // With no ids configured, the cached empty array itself is returned, not a copy.
                if (ConfigFile.AssociationColumnIds == null)
                    return _associationColumns;

	
                // termStores stays null and is passed as null to every ColumnItem.
                TermStore[] termStores = null;
                List<Field> fields = new List<Field>();
                Context.Execute(() =>
                {
                    // Cleared first so that, if Execute runs this lambda more than once, fields
                    // holds one entry per configured id instead of piling up repeats.
                    fields.Clear();
                    foreach (var fieldId in ConfigFile.AssociationColumnIds)
                    {
                        Field field = Context.Web.AvailableFields.GetById(fieldId);
                        Context.Load(field);
                        fields.Add(field);
                    }
                });

                var cachedProvider = new ListAndFieldCached(new SharePointSiteService(Context));
	                var columns = new List<ColumnItem>();
		            foreach (var field in fields)
		            {
		                columns.Add(new ColumnItem(Context, field, cachedProvider, termStores));
		            }
                _associationColumns = columns.ToArray();
            

              

                return _associationColumns.Clone() as ColumnItem[];
            }

            // Stores a copy of the given array; the getter then hands out further copies of it.
            private set
            {
                _associationColumns = value.ToArray();
            }
        }

        public override WorkflowContributor Author
        {
            get { return XomlFile.Author; }
        }

        public string Category
        {
            get { return ConfigFile.Category; }
        }

        public override string ContentTypeId
        {
            get
            {
                return ConfigFile.ReusableContentTypeId;
            }
            set
            {
                ConfigFile.ReusableContentTypeId = value;
            }
        }

        public override string Description
        {
            get { return ConfigFile.Description; }
            set { ConfigFile.Description = value; }
        }

        public override string HistoryListTitle { get { return ConfigFile.HistoryListTitle; } }

        public override Guid Id
        {
            get { return ConfigFile.Id; }
        }

        /// <summary>
        /// True for both Reusable and GloballyReusable. PrepareApprovalContentTypes uses it to
        /// decide whether task-list content types are also involved.
        /// </summary>
        public override bool IsReusable
        {
            get { return WorkflowType == WorkflowTemplateType.GloballyReusable || WorkflowType == WorkflowTemplateType.Reusable; }
        }

        public override bool IsStartManually
        {
            get { return ConfigFile.IsStartManually; }
            set { ConfigFile.IsStartManually = value; }
        }

        public override bool IsStartOnChange
        {
            get { return ConfigFile.IsStartOnChange; }
            set { ConfigFile.IsStartOnChange = value; }
        }

        public override bool IsStartOnCreate
        {
            get { return ConfigFile.IsStartOnCreate; }
            set { ConfigFile.IsStartOnCreate = value; }
        }

        internal override LookupListsCollection LookupLists
        {
            get
            {
                return XomlFile.LookupLists;
            }
        }

        internal override LookupFieldCollection LookupFields
        {
            get
            {
                return XomlFile.LookupFields;
            }
        }

        public override WorkflowContributor ModifiedBy
        {
            get { return XomlFile.ModifiedBy; }
        }

        
		/// <summary>
		/// Cache for AssociatedContentTypeNames; unlike the two caches above, the getter returns
		/// this array directly instead of a copy.
		/// </summary>
		private string[] _associatedContentTypes;

		/// <summary>
		/// Names of the content type that workflow is associated with.
		/// </summary>
		[DataMember]
        public string[] AssociatedContentTypeNames
        {
			// Collects the name of every available content type of the source web that has a
			// workflow association whose BaseId equals this workflow's template id. The
			// association queries are sent in batches, and the result is cached.
			get
			{
                if (_associatedContentTypes != null)
                    return _associatedContentTypes;
                                
                if (Context == null)
                    throw new InvalidOperationException(ContextCannotBeNull);

                _associatedContentTypes = new string[0];

                // Load the workflow template.
                WorkflowTemplate template = null;

				// The ConditionalScope loads the template only when the server finds it, so a
				// missing template shows up as ServerObjectIsNull being true rather than as a
				// failed load. A ServerException from the lookup returns the empty result.
				try
				{
					Context.Execute(() =>
					{
						template = Context.Web.WorkflowTemplates.GetById(Id);
                        using (new ConditionalScope(Context,
                            () => template.ServerObjectIsNull.Value == false).StartScope())
                        {
                            Context.Load(template, t => t.Id);
                        }
                                            
					});
				}
				catch (ServerException)
				{
					return _associatedContentTypes;
				}

				// A template that does not exist on the source web has no associations, so the
				// cached empty array is returned.
				if ( template.ServerObjectIsNull.Value )
				{
				    return _associatedContentTypes;
				}

				// Load all content type that was associated with that workflow
				var allCts = Context.Web.AvailableContentTypes;
                ContentTypeManager.PreloadContentTypesCollection(allCts, Context);

                // Number of content types whose association queries go to the server together. It
                // shrinks when the server reports too many resources, and the smaller value
                // applies to every later batch.
                int batchSize = 10;

                var contentTypeNames = new List<string>();

                var pagedCollection = new PagedItemCollection<ContentType>(allCts.ToArray());
                // Counts consecutive failures that are not resource errors; reset to zero after
                // each successful batch.
                int attempt = 0;
                // Maps each content type name to its pending association query for the current
                // batch; emptied after each batch is executed.
                Dictionary<string, IEnumerable<WorkflowAssociation>> dic = new Dictionary<string, IEnumerable<WorkflowAssociation>>();
                while (pagedCollection.Count > 0)
                {
                    var ct = pagedCollection.GetPagedItem();

                    // LoadQuery only registers the filtered query; wfExists stays empty until its
                    // batch executes, and then holds the matching associations.
                    var wfExists = Context.LoadQuery(
                        ct.WorkflowAssociations.Where(wa => wa.BaseId == template.Id ));

                    dic.Add(ct.Name, wfExists);

                    // A batch is sent when GetPageItemsCount is a multiple of batchSize, or once
                    // no content types remain in the paged collection.
                    if (pagedCollection.GetPageItemsCount() % batchSize == 0 || pagedCollection.Count == 0)
                    {
                        Context.ExecutePagedQuery(pagedCollection,
                                 itemsInQuery =>
                                 {
                                     // Only names whose query returned at least one association
                                     // are kept.
                                     contentTypeNames.AddRange(dic.Where(kvp => kvp.Value.Any()).Select(kvp => kvp.Key));
                                     attempt = 0;
                                 },
                                 exception =>
                                 {
                                     // Each TooManyResourcesException lowers the batch size by 3:
                                     // 10 becomes 7, then 4, then 1, and a fourth occurrence
                                     // reaches -2 and rethrows.
                                     if (exception is TooManyResourcesException)
                                     {
                                         batchSize -= 3;
                                         if (batchSize <= 0)
                                         {
                                             throw exception;
                                         }
                                     }
                                     else
                                     {
                                         // Any other error waits longer on each attempt: 500 ms,
                                         // then 1500 ms, then 2500 ms. The test uses attempt
                                         // before the increment, so the rethrow comes once that
                                         // earlier value exceeds Globals.MaxAttempts.
                                         Thread.Sleep(500 + 1000 * attempt);
                                         if (attempt++ > Globals.MaxAttempts)
                                         {
                                             throw exception;
                                         }
                                     }
                                 });

                        // Emptied so the next batch's success callback sees only its own content
                        // types; names from earlier batches were already added.
                        dic.Clear();
                    }
                }

                _associatedContentTypes = contentTypeNames.ToArray();
                return _associatedContentTypes;
            }

			private set
			{
				_associatedContentTypes = value;
			}
		}

		/// <summary>
		/// A name of the folder where the workflow was uploaded to.
		/// </summary>
		[DataMember]
		public string OnlineFolderName { get; private set; }

        /// <summary>
        /// Holds the folder's ServerRelativeUrl as captured by the constructor; XomlUrl joins it to
        /// the scheme and host of the site URL.
        /// </summary>
        [DataMember]
        public string OnlineFolderSiteRelativeUrl { get; private set; }

        public override string XomlUrl
        {
            get
            {
                StringBuilder xomlUrl = new StringBuilder();
                xomlUrl.Append(new Uri(Context.Url).GetLeftPart(UriPartial.Authority));
                xomlUrl.Append('/');
                xomlUrl.Append(OnlineFolderSiteRelativeUrl.Trim(new char[] { '/' }));
                xomlUrl.Append('/');
                xomlUrl.Append(XomlFileName);
                return xomlUrl.ToString();
            }
        }

        private readonly ListServiceForWorkflow listServiceForWorkflow;
        /// <summary>
        /// Cache for ReusableContentType, filled on first access.
        /// </summary>
        private ContentTypeItem _reusableContentType;

        [DataMember]
        public override ContentTypeItem ReusableContentType
        {
            // Returns null without touching Context when no reusable content type id is
            // configured; otherwise builds the item once from the source Context. Serialize and
            // LoadFromZip both walk up its Parent chain.
            get
            {
                if (_reusableContentType != null)
                    return _reusableContentType;

                if (String.IsNullOrEmpty(ConfigFile.ReusableContentTypeId))
                    return null;

                if (Context == null)
                    throw new InvalidOperationException(ContextCannotBeNull);

                _reusableContentType = new ContentTypeItem(Context, ConfigFile.ReusableContentTypeId);
                return _reusableContentType;
            }

            // ReSharper disable once UnusedMember.Local
            protected set { _reusableContentType = value; }
        }

        public override Guid TaskListId
        {
            get { return ConfigFile.TaskListId; }
        }

        public override string TaskListTitle
        {
            get { return ConfigFile.TaskListTitle; }
        }

        public override DateTime TimeCreated
        {
            get { return ConfigFile.TimeCreated; }
        }

        public override DateTime TimeLastModified
        {
            get { return ConfigFile.TimeLastModified; }
        }

        public override string Title
        {
            get { return ConfigFile.Title; }
            set { ConfigFile.Title = value; }
        }

        public override WorkflowTemplateType WorkflowType
        {
            get { return ConfigFile.WorkflowType; }
        }

        public string XomlFileName
        {
            get { return XomlFile.FileName; }
        }

        /// <summary>
        /// Set by the constructor from the .wfconfig.xml file, or by LoadFromZip; most metadata
        /// properties above read through it.
        /// </summary>
        private WorkflowConfigFile ConfigFile { get; set; }

        /// <summary>
        /// Set by the constructor from the .xoml file, or by LoadFromZip; Author, ModifiedBy, the
        /// lookups and the action counts read through it.
        /// </summary>
        private WorkflowXomlFile XomlFile { get; set; }

        public override int WorkflowActionsCount { get { return XomlFile.WorkflowActionsCount; } }
        public override bool HasCustomWorkflowActions { get { return XomlFile.HasCustomWorkflowActions; } }
        public override bool HasHarePointWorkflowActions { get { return XomlFile.HasHarePointActions; } }

        /// <summary>
        /// Builds the item from a workflow folder whose Files are already loaded. Each file becomes
        /// a typed wrapper chosen by its lowercase extension and is added to Files in folder order.
        /// If several files match .xoml or .wfconfig.xml, all of them go into Files but only the
        /// last is kept as XomlFile or ConfigFile.
        /// </summary>
        public WorkflowItem(ClientContextEx context, Folder folder, bool isGlobalPublicWorkflow, ListServiceForWorkflow listServiceForWorkflow)
            : base(context)
        {
            if (listServiceForWorkflow == null) 
                throw new ArgumentNullException("listServiceForWorkflow");
            this.listServiceForWorkflow = listServiceForWorkflow;

            // The folder name and URL are captured before the files are sorted; Serialize, XomlUrl
            // and the conflict lookup in CreateWorkflowFolder depend on them.
            OnlineFolderName = folder.Name;
            OnlineFolderSiteRelativeUrl = folder.ServerRelativeUrl;

            foreach (var file in folder.Files)
            {
                var ext = Path.GetExtension(file.Name).ToLower();
                switch (ext)
                {
                    case ".xoml":
                        XomlFile = new WorkflowXomlFile(this, context, file, listServiceForWorkflow);
                        Files.Add(XomlFile);
                        break;
                    case ".xml":
                        // An .xml file counts as the config only with the .wfconfig.xml suffix,
                        // compared without regard to case; other XML files, like unknown
                        // extensions, become plain WorkflowFile entries.
                        if (file.Name.EndsWith(".wfconfig.xml", StringComparison.OrdinalIgnoreCase))
                        {
                            ConfigFile = new WorkflowConfigFile(this, context, folder.Name, file, isGlobalPublicWorkflow);
                            Files.Add(ConfigFile);
                        }
                        else
                        {
                            Files.Add(new WorkflowFile(this, context, file));
                        }
                        break;
                    case ".rules":
                        var rulesFile = new WorkflowRulesFile(this, context, file);
                        Files.Add(rulesFile);
                        break;
                    case ".xsn":
                        var xsnFile = new WorkflowXsnFile(this, context, file);
                        Files.Add(xsnFile);
                        break;
                    case ".aspx":
                        var aspxFile = new WorkflowAspxFile(this, context, file);
                        Files.Add(aspxFile);
                        break;
                    default:
                        Files.Add(new WorkflowFile(this, context, file));
                        break;
                }
            }

            // Both checks run after every file has been read, so a folder lacking either file
            // fails here instead of producing an item whose pass-through properties would fail
            // later.
            if (ConfigFile == null)
                throw new Exception("Invalid workflow. Workflow does not have configuration file.");

            if (XomlFile == null)
                throw new Exception("Invalid workflow. Workflow does not have actions file.");
        }

        /// <summary>
        /// Rebinds a deserialized item to its package. Each file in Files must exist at
        /// folderName/FileName in the zip, otherwise FileNotFoundException is thrown. ConfigFile
        /// and XomlFile are reassigned from Files, because data-contract deserialization does not
        /// run the constructor that normally sets them.
        /// </summary>
        private void LoadFromZip(ZipFile zip, string folderName)
        {
            ZipFile = zip;

            foreach (var file in Files)
            {
                // TrimEnd leaves exactly one slash between folder and file name; for example
                // pkg/WF1/ and a.xoml give pkg/WF1/a.xoml.
                string fileName = folderName.TrimEnd('/') + "/" + file.FileName;
                var entry = zip[fileName];
                if (entry == null)
                    throw new FileNotFoundException("Could not find file in the package: " + fileName);
                file.OnLoadFromZip(this, entry);
                if (file is WorkflowXomlFile)
                    XomlFile = file as WorkflowXomlFile;
                else if (file is WorkflowConfigFile)
                    ConfigFile = file as WorkflowConfigFile;
            }

            // Content types are loaded after the file loop. Their getters return the deserialized
            // cached values when present; otherwise they need Context.
            if (ReusableContentType != null)
                LoadContentTypeFromZip(zip, ReusableContentType);

            if (ApprovalContentTypes != null)
            {
                // The approval array is a shallow copy, so loading each item here updates the same
                // objects the property keeps cached.
                foreach (var ct in ApprovalContentTypes)
                {
                    LoadContentTypeFromZip(zip, ct);
                }
            }
        }

        /// <summary>
        /// Load content type from the package. 
        /// It's called recursivelly to load parent content types as well.
        /// </summary>
        /// <param name="zip">zip package.</param>
        /// <param name="contentType">Content type info.</param>
        private void LoadContentTypeFromZip(ZipFile zip, ContentTypeItem contentType)
        {
            Stack<ContentTypeItem> parents =
                new Stack<ContentTypeItem>();

            parents.Push(contentType);

            // Loads the given content type from the package's content types folder, then its
            // Parent, and so on upward. The stack never holds more than one item, so this is a
            // child-first loop that stops at the first item without a Parent.
            while (parents.Count > 0)
            {
                var ct = parents.Pop();
                ct.LoadFromZip(zip, String.Empty, Package.ContentTypesFolderName);

                if (ct.Parent != null)
                    parents.Push(ct.Parent);
            }
        }

        /// <summary>
        /// Sends the XOML, rules and config texts gathered during upload to the web part pages
        /// service for validation and creation of support objects, then publishes using the config
        /// file URL; both results are logged in full. Every failure is logged and wrapped in
        /// WorkflowPublishException, which Upload rethrows without deleting the uploaded folder.
        /// </summary>
        private void ValidateAndPublishWorkflow(WorkflowItemUploadOptions options, WorkflowItemUploadVariables vars)
        {
            try
            {
                using (var wsPages = new WebPartPages(options.TargetSiteContext))
                {
                    var result = wsPages.ValidateWorkflowMarkupAndCreateSupportObjects(
                                vars.XomlText, vars.RulesText, vars.ConfigText);
                    options.WriteLogFull(result);

                    options.OnUpdateProgress(97, Resource.StrPublishingWorkflow);
                    result = wsPages.PublishWorkflow(vars.ConfigFileUrl);
                    options.WriteLogFull(result);
                }
            }
            catch (System.Web.Services.Protocols.SoapException sfex)
            {
                options.WriteLogError("Error: could not publish workflow, {0}, {1}", sfex.GetType().FullName, sfex.Message);
                options.WriteLogError( sfex.StackTrace );
                
                // When the SOAP fault carries a Detail element, its raw XML is logged in addition
                // to the message.
                if (sfex.Detail != null)
                    options.WriteLogError(sfex.Detail.OuterXml);

                throw new WorkflowPublishException(Resource.StrWorkflowPublishError + " " + sfex.Message, sfex);
            }
            catch (Exception ex)
            {
                options.WriteLogError("Error: could not publish workflow, {0}, {1}", ex.GetType().FullName, ex.Message);
                options.WriteLogError(ex.StackTrace);
                throw new WorkflowPublishException(Resource.StrWorkflowPublishError + " " + ex.Message, ex);
            }

        }

        /// <summary>
        /// Associates the template, found on the target site by its new name, with each target
        /// content type whose name matches one from AssociatedContentTypeNames. Those names are
        /// read through the source Context, so the match is by name across sites, not by id.
        /// </summary>
        private void AssociateReusableWorkflow(WorkflowItemUploadOptions options, WorkflowItemUploadVariables vars)
        {
            var context = options.TargetSiteContext;

            string taskListName = string.Empty;
            string historyListName = string.Empty;

            var taskList = context.Web.Lists.GetById(options.TaskListId);
            var historyList = context.Web.Lists.GetById(options.HistoryListId);
            // Task and history lists are loaded first, because the association needs both their
            // titles and the list objects.
            context.Execute(() =>
                {
                    context.Load(taskList);
                    context.Load(historyList);
                });

            taskListName = taskList.Title;
            historyListName = historyList.Title;

			// Create hash with content type names associated to that workflow.
			HashSet<string> associatedCts = new HashSet<string>();
			if (AssociatedContentTypeNames != null)
			{
				foreach (string name in AssociatedContentTypeNames)
				{
					if (!associatedCts.Contains(name))
						associatedCts.Add(name);
				}
			}

            // GetByName only prepares the request; the template is actually loaded inside the
            // per-content-type Execute below.
            WorkflowTemplate template = context.Web.WorkflowTemplates.GetByName(vars.NewWorkflowName);

            foreach (var ct in ContentTypeManager.GetOnlineContentTypes(options.TargetSiteContext))
            {
                if (associatedCts.Contains(ct.Name))
                {
                    // Each matching content type takes two round trips: one to load the template
                    // and the existing associations, and one to add and update.
                    context.Execute(() =>
                    {
                        context.Load(template);
                        context.Load(ct.WorkflowAssociations);
                    });
                    
                    WorkflowAssociationCreationInformation wfInfo = new WorkflowAssociationCreationInformation();
                    wfInfo.Name = Title;
                    wfInfo.Template = template;
                    wfInfo.ContentTypeAssociationHistoryListName = historyListName;
                    wfInfo.ContentTypeAssociationTaskListName = taskListName;
                    wfInfo.HistoryList = historyList;
                    wfInfo.TaskList = taskList;

					context.Execute(() =>
					{
						// Update(true) pushes the content type change down to the content types
						// that inherit from it.
						ct.WorkflowAssociations.Add(wfInfo).Update();
						ct.Update(true);
					});
                }
            }
        }
                
        /// <summary>
        /// Chooses the folder name: options.WorkflowTitle if given, otherwise Title. A conflict is
        /// either an existing folder or an existing workflow with the same title, compared without
        /// case, and options.AlreadyExistsAction decides how it is resolved. The whole
        /// check-and-create runs under the static lock.
        /// </summary>
        private void CreateWorkflowFolder(WorkflowItemUploadOptions options, WorkflowItemUploadVariables vars)
        {
            lock (CreateFolderSyncRoot)
            {
                string folderName = Title;
                vars.NewWorkflowName = Title;

                if (!string.IsNullOrEmpty(options.WorkflowTitle))
                {
                    vars.NewWorkflowName = options.WorkflowTitle;
                    folderName = options.WorkflowTitle;
                }

                var context = options.TargetSiteContext;
                var web = options.TargetSiteContext.Web;

                WorkflowItemCollection workflows = null;
                var result = folderName;
                // The workflow list is queried only when no folder of that name exists. In that
                // case result becomes the existing workflow's own folder name, which can differ
                // from its title.
                bool folderExists = WorkflowManager.IsWorkflowFolderExist(context, folderName);
                bool workflowExists = false;
                if (!folderExists)
                {
                    workflows = WorkflowManager.GetWorkflows(context);
                    var existingWorkflows = from wf in workflows
                                            where wf.Title.Equals(folderName, StringComparison.OrdinalIgnoreCase)
                                            select wf;

                    workflowExists = existingWorkflows.Count() > 0;

                    if (workflowExists)
                    {
                        result = existingWorkflows.First().OnlineFolderName;
                    }
                }

                if (!folderExists && !workflowExists)
                {
                    CreateFolder(options, vars, folderName);
                }
                else
                {
                    // Marks the item as already existing for the caller, whatever action follows,
                    // including the default branch that throws.
                    options.IsItemExisted = true;

                    switch (options.AlreadyExistsAction)
                    {
                        case MigrationItemAlreadyExists.Overwrite:
                            options.WriteLogFull("Workflow already exists. Deleting existing workflow...");
                            if (workflowExists || folderExists)
                            {
                                // handlerId is kept only when a source Context exists and its web
                                // id equals the target web id; otherwise DeleteWorkflow receives
                                // null.
                                Guid? handlerId = null;

                                if (Context != null && SourceWebId == options.TargetSiteContext.Web.Id)
                                {
                                    // Import to the same site. Need to preserve handler id to the same location.
                                    handlerId = Id;
                                }

                                // Deletes by result, so when the conflict came from a workflow
                                // title, that workflow's actual folder is removed; the new folder
                                // still uses folderName.
                                WorkflowManager.DeleteWorkflow(context, result, handlerId);
                            }
                            CreateFolder(options, vars, folderName);
                            break;
                        case MigrationItemAlreadyExists.Rename:
                            options.WriteLogFull("Workflow already exists. Renaming...");

                            // Loaded here only when the folder-exists path skipped loading it
                            // above.
                            if (workflows == null)
                                workflows = WorkflowManager.GetWorkflows(context);
                            // The suffixed name is used both for the new folder and for
                            // vars.NewWorkflowName, which Upload finally writes back to
                            // options.WorkflowTitle.
                            vars.NewWorkflowName = GetWorkflowNameWithSuffix(workflows, folderName);
                            options.WriteLogFull("Workflow already exists. New workflow name: {0}", vars.NewWorkflowName);
                            CreateFolder(options, vars, vars.NewWorkflowName);
                            break;
                        default:
                            {
                                options.WriteLogError("Error: workflow or workflow folder already exists.");
                                // Thrown before any folder is created, so Upload rethrows it with
                                // no cleanup.
                                throw new WorkflowAlreadyExistsException(this, folderName, string.Format(Resource.StrErrorWorkflowAlreadyExists,
                                           folderName, web.Title));
                            }
                    }
                }
            }
            
        }

        /// <summary>
        /// Puts every existing title and online folder name into one set that ignores case, and
        /// passes it with oldName to StringUtils.AppendNumericSuffix, so the new name is checked
        /// against titles and folder names alike.
        /// </summary>
        private static string GetWorkflowNameWithSuffix(WorkflowItemCollection workflows, string oldName)
        {
            var existedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var w in workflows)
            {
                // We are going to generate both title and URLs. Checking both sets.
                if ( !string.IsNullOrEmpty(w.Title ) 
                    && !existedNames.Contains(w.Title) )
                    existedNames.Add(w.Title);

                if (!string.IsNullOrEmpty(w.OnlineFolderName)
                    && !existedNames.Contains(w.OnlineFolderName))
                    existedNames.Add(w.OnlineFolderName);
            }

            return StringUtils.AppendNumericSuffix(oldName, existedNames);
        }

        /// <summary>
        /// Finds the site's workflow list with the matching template number, creating it through
        /// the Lists web service if none exists. It then adds folderName under that list's root
        /// folder and stores the list and the folder in vars.
        /// </summary>
        private void CreateFolder(WorkflowItemUploadOptions options, WorkflowItemUploadVariables vars, string folderName)
        {
            var context = options.TargetSiteContext;

            Folder workflowFolder = null;

            foreach (var wfList in WorkflowManager.GetWorkflowsLists(context, false))
            {
                // Template 122 is paired with globally reusable workflows and 117 with all others.
                // The first matching list is taken, but a later match titled exactly Workflows or
                // wfpub replaces it. For example, lists X(117) then Workflows(117) select
                // Workflows; Workflows(117) then X(117) keep Workflows, because X is checked only
                // while nothing is chosen.
                if (workflowFolder == null
                    || wfList.Title == "Workflows"
                    || wfList.Title == "wfpub")
                {
                    if (((WorkflowType == WorkflowTemplateType.GloballyReusable)
                        && (wfList.BaseTemplate == 122)) ||
                        ((WorkflowType != WorkflowTemplateType.GloballyReusable)
                        && (wfList.BaseTemplate == 117)))
                    {
                        workflowFolder = wfList.RootFolder;
                        vars.TargetList = wfList;
                    }
                }
            }

            if (workflowFolder == null)
            {
                options.WriteLogFull("Workflows root folder does not exist.");
                using (var ws = new ListsWebService(context))
                {
                    XmlNode ls;
                    // The list is created with the same title and template number that the search
                    // above looks for.
                    if (WorkflowType == WorkflowTemplateType.GloballyReusable)
                    {
                        // Instead of creating Workflows list, create WFPub for GR workflow.
                        ls = ws.AddList("wfpub", string.Empty, 122);
                    }
                    else
                    {
                        ls = ws.AddList("Workflows", string.Empty, 117);
                    }

                    // A List element in the reply means success; anything else is logged as XML
                    // and stops the upload.
                    if (ls.Name != "List")
                    {
                        options.WriteLogError(ls.OuterXml);
                        throw new Exception("Could not create workflows root folder.");
                    }

                    // The list is reopened by the Title attribute in the service's reply, not by
                    // the requested name.
                    var wfTitle = ls.Attributes["Title"].Value;
                    vars.TargetList = context.Web.Lists.GetByTitle(wfTitle);
                    workflowFolder = vars.TargetList.RootFolder;
                }

                context.Execute(() =>
                {
                    if (workflowFolder != null)
                        context.Load(workflowFolder);
                    if (vars.TargetList != null)
                        context.Load(vars.TargetList);
                });

                options.WriteLogFull("Workflows root folder has been created.");
            }

            // Folders.Add receives the full server-relative path; for example, root
            // /sites/a/Workflows/ and folderName WF1 give /sites/a/Workflows/WF1.
            vars.TargetFolder = workflowFolder.Folders.Add(
                    workflowFolder.ServerRelativeUrl.TrimEnd(new char[] { '/' }) + "/" + folderName);

            // Loaded so ServerRelativeUrl is available for logging; Upload deletes
            // vars.TargetFolder if a later step fails.
            context.Execute(() => context.Load(vars.TargetFolder));
            options.WriteLogFull("Target folder has been created successfully: {0}", vars.TargetFolder.ServerRelativeUrl);
        }

        /// <summary>
        /// Check if globally resuable workflow need to be imported on the subsite.
        /// </summary>
        /// <param name="options">Upload options.</param>
        private void ThrowIfGloballyResuableToSubsite(WorkflowItemUploadOptions options)
        {
            var context = options.TargetSiteContext;
            var web = options.TargetSiteContext.Web;
            var site = options.TargetSiteContext.Site;

            // The web, current user and root web are loaded for every workflow type, before the
            // type check returns.
            context.Execute(() =>
                {
                    context.Load(web, w => w.Id );
                    context.Load(web.CurrentUser, u => u.LoginName, u => u.Id, u => u.Title);
                    context.Load(site.RootWeb, w => w.Id);
                });

            if (WorkflowType != WorkflowTemplateType.GloballyReusable)
                return;

            // A globally reusable workflow is accepted only when the target web is the site
            // collection's root web.
            if (web.Id != site.RootWeb.Id)
            {
                options.WriteLogError("Error: couldn't import globally reusable workflow to non top-level site");
                throw new Exception(Resource.StrErrorGloballyReusableSubsite);
            }
        }

        /// <summary>
        /// For each approval content type not yet in vars.ContentTypesEmbeddedToConfig, creates a
        /// copy with a unique name on the target site. For non-reusable workflows it also creates a
        /// derived content type in the task list. The new name, the new id and an .xsn rename are
        /// then recorded in vars for later upload steps.
        /// </summary>
        private void PrepareApprovalContentTypes(WorkflowItemUploadOptions options, WorkflowItemUploadVariables vars)
        {
            if (ApprovalContentTypes == null
                || ApprovalContentTypes.Count() == 0)
                return;
            
            // ReSharper disable LocalizableElement
            foreach (var contentType in ApprovalContentTypes)
            {
                // Keyed by the source content type id, so each source type is copied once per
                // upload even if it is listed twice.
                if (!vars.ContentTypesEmbeddedToConfig.ContainsKey(contentType.ContentTypeId))
                {
                    
                    string ctId = contentType.ContentTypeId;
                    string ctName = contentType.Title;

                    try
                    {
                        HashSet<string> existedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                        // Retrieve existed content types names.
                        lock (options.TargetSiteContext)
                        {
							// The surrounding lock serializes use of the shared target context. A
							// failure to read web content type names is only logged, which can
							// leave the set empty.
							try
							{
								foreach (string name in ContentTypeManager.GetWebContentTypeNames(options.TargetSiteContext))
								{
									if (!existedNames.Contains(name))
										existedNames.Add(name);
								}
							}
							catch ( Exception ex)
							{
								options.WriteLogFull("Could not get web content types list, " + ex.ToString());
							}

                            // Retrieve task list content types names.
                            List taskList = null;
                            // Non-reusable workflows bind approval types to the task list, so
                            // names already used there are avoided as well.
                            if (!IsReusable)
                            {
                                options.WriteLogFull("Retrieving task list id={0}", options.TaskListId);
                                taskList = options.TargetSiteContext.Web.Lists.GetById(options.TaskListId);
                                options.TargetSiteContext.Execute(() => options.TargetSiteContext.Load(taskList,
                                                                                                       l => l.Title,
                                                                                                       l =>
                                                                                                       l.ContentTypes,
                                                                                                       l => l.Id));
                                options.WriteLogFull("Retrieving task list content types (name={0})", taskList.Title);
                                var taskListContentTypes = ContentTypeManager.GetListContentTypes(taskList,
                                                                                                  options.TargetSiteContext);

                                foreach (var name in taskListContentTypes)
                                {
                                    if (!existedNames.Contains(name.Title))
                                        existedNames.Add(name.Title);
                                }
                            }
                        }

                        #region Ensure parent content type exists. Create it if needed.

                        // When names are known, the escaped title is unescaped, given a numeric
                        // suffix wrapped in " (" and ")" that avoids those names, and escaped
                        // again. With no names, for example after a failed lookup, an uppercase
                        // 32-character GUID in parentheses is appended instead.
                        if (existedNames.Count > 0)
                        {
                            string baseName = StringUtils.UnescapeSharePointString(ctName);
                            ctName = StringUtils.AppendNumericSuffix(baseName, existedNames, " (", ")");
                            ctName = StringUtils.EscapeSharePointString(ctName);
                        }
                        else
                        {
                            ctName = contentType.Title + StringUtils.EscapeSharePointString(string.Format(
                                                                      " ({0})", Guid.NewGuid().ToString("N").ToUpper()));
                        }

                        #endregion

                        options.OnUpdateProgress(1, string.Format(Resource.StrCopyingContentType, ctName));

                        lock (options.TargetSiteContext)
                        {
							options.WriteLogFull("Creating site content type: {0}.", ctName);
							// The upload runs on a clone of the target context. The Rename action
							// lets it choose another title, which is read back from
							// NewContentTypeTitle afterwards.
							using (var ctOptions = new ContentTypeUploadOptions(
									options.TargetSiteContext.Clone(), options.LogFile))
							{
                                ctOptions.IsOverwriteExistingId = true; // Vital: if we name it a different ID, its binding to a workflow will obviously fail
								ctOptions.NewContentTypeTitle = ctName;
								ctOptions.AlreadyExistsAction = MigrationItemAlreadyExists.Rename;
								// A list content type is uploaded through its Parent, so the
								// site-level copy is built from that parent item.
								var ctItemToUpload = contentType.IsList
									? contentType.Parent
									: contentType;

								// ctId now holds the id of the new site content type.
								ctId = ctItemToUpload.Upload(ctOptions);
								var parentContentTypeId = ctOptions.ParentContentTypeId;
								
								// New content type name.
								ctName = ctOptions.NewContentTypeTitle;
								options.WriteLogFull(
									"Site content type has been created: name={0}, id={1}.",
									ctName, ctId);
                            }


                        } // lock.

                        // For non-reusable workflows, the site copy becomes the parent of a new
                        // task-list content type, and ctId is replaced by that list type's id.
                        if (IsReusable == false)
                        {
                            lock (options.TargetSiteContext)
                            {
                                options.WriteLogFull("Creating list content type ct_name={0}, parentId={1}, taskListId={2}.",
                                                     ctName, ctId, options.TaskListId);
                                using (var ws = new ListsWebService(options.TargetSiteContext))
                                {
                                    ctId = ws.CreateContentType(options.TaskListId, ctName, contentType.Description, ctId);
                                    options.WriteLogFull("Content type was created: name={0}, id={1}.", ctName, ctId);
                                }
                            }
                        }

                        // Map this info to config file as well.
                        vars.ContentTypesEmbeddedToConfig.Add(contentType.ContentTypeId, new WorkflowItemUploadVariables.ApprovalActivityInfo()
                        {
                            Name = StringUtils.UnescapeSharePointString( ctName ),
                            ContentTypeId = ctId
                        });

                        // The mapping above stores ctName unescaped, with the task-list id for
                        // non-reusable workflows or the site id otherwise. Below, the form file
                        // named after the source title is queued for renaming, for example
                        // Review.xsn becoming the new name plus .xsn.
                        const string xsnSuffix = ".xsn";
                        // Add file to rename if it does not exist yet.
                        if (!vars.RenameXsn.ContainsKey(contentType.Title + xsnSuffix))
                        {
                            vars.RenameXsn.Add(contentType.Title + xsnSuffix, ctName + xsnSuffix);
                        }
                    }
                    catch (SoapException se)
                    {
                        // SOAP errors are logged with actor, role and detail XML before being
                        // rethrown; other exceptions pass through unlogged here and are logged by
                        // Upload.
                        options.WriteLogFull(se.ToString());
                        if (!string.IsNullOrEmpty(se.Actor))
                            options.WriteLogFull("Exception Actor={0}", se.Actor);
                        if (!string.IsNullOrEmpty(se.Role))
                            options.WriteLogFull("Exception Role={0}", se.Role);
                        if (se.Detail != null)
                        {
                            StringBuilder sb = new StringBuilder();
                            using (var writer = XmlWriter.Create(sb, new XmlWriterSettings()))
                            {
                                se.Detail.WriteTo(writer);
                            }
                            options.WriteLogFull("Exception Details={0}", sb.ToString());
                        }

                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the steps in order, each filling vars for the steps after it: the site check, then
        /// the folder and target list, then the default lists, then the approval content type
        /// mappings and .xsn renames. The config file is held back until every other file is
        /// uploaded, and validation and publishing come last.
        /// </summary>
        public override void Upload(WorkflowItemUploadOptions options)
        {
            options.IsCloneContextNeeded = true;
            var vars = new WorkflowItemUploadVariables();
            try
            {
                options.WriteLogFull("Importing workflow '{0}' ({1}) to {2}.", Title, WorkflowType, options.TargetSiteContext.Url);

                options.OnUpdateProgress(1);
                ThrowIfGloballyResuableToSubsite(options);
                CreateWorkflowFolder(options, vars);
                EnsureDefaultWorkflowLists(options, vars);
                PrepareApprovalContentTypes(options, vars);

                options.OnUpdateProgress(5, Resource.StrCopyingItems);
                var progressMax = Files.Count();
                var progressValue = 0;

                options.WriteLogFull("Uploading files...");
                foreach (var file in Files)
                {
                    ++progressValue;
                    // ConfigFile still advances progressValue, so its progress slot is skipped.
                    // For example, with 4 files and the config second, the reports are 25, 65 and
                    // 85.
                    if (file != ConfigFile)
                    {
                        file.Upload(options, vars);
                        if (progressMax > 0)
                        {
                            options.OnUpdateProgress(5 + progressValue * 80 / progressMax);
                        }
                    }
                }

                options.OnUpdateProgress(90);
                ConfigFile.Upload(options, vars);

                options.OnUpdateProgress(95, Resource.StrValidatingWorkflow);
                ValidateAndPublishWorkflow(options, vars);

                options.OnUpdateProgress(100);
                // Written back only on success, so the caller learns the final name, possibly with
                // a suffix.
                options.WorkflowTitle = vars.NewWorkflowName;
            }
            catch (WorkflowAlreadyExistsException)
            {
                // Conflict errors pass through untouched; nothing has been created yet that would
                // need removing.
                throw;
            }
            catch (WorkflowPublishException pex)
            {
                // Publish failures were already logged in detail, and the uploaded folder is left
                // in place.
                options.WriteLogError("Error: {0}, {1}", pex.GetType().FullName, pex.Message);
                throw;
            }
            catch (Exception ex)
            {
                options.WriteLogError("Error: {0}, {1}", ex.GetType().FullName, ex.Message);
                options.WriteLogError(ex.StackTrace);

                try
                {
                    // Deletes the created folder if one was made. A failure of this cleanup is
                    // logged and swallowed, so the original exception is the one that propagates.
                    if (vars.TargetFolder != null)
                    {
                        options.TargetSiteContext.Execute(
                            () => { vars.TargetFolder.DeleteObject(); });
                        options.WriteLogFull("Target folder has been deleted");
                    }
                }
                catch (Exception dex)
                {
                    options.WriteLogError("Could not delete target folder, {0}, {1}", dex.GetType().FullName, dex.Message);
                }

                options.WriteLogError("Workflow import failed.");
                throw;
            }
        }

        /// <summary>
        /// Writes this item's data contract as Title.xml inside folder, then every file under a
        /// subfolder named after OnlineFolderName, then the reusable content type and its parent
        /// chain. Writing the contract reads every DataMember property, so any uncached approval
        /// types, association columns and associated content type names are queried from Context at
        /// that point.
        /// </summary>
        public override void Serialize(IStorage zip, string folder, SaveOptions options)
        {
            OnSerializeProgress(0, string.Format(Resource.StrSavingWorkflow, Title));
            var serializer = GetDataContractSerializer();
            var stream = new MemoryStream();
            // CloseOutput is false so that closing the writer keeps the MemoryStream open for
            // AddFile; the stream is rewound to position 0 before it is read.
            var xmlWriter = XmlWriter.Create(stream,
                new XmlWriterSettings()
                {
                    CloseOutput = false,
                    Indent = true,
                    NewLineHandling = NewLineHandling.Entitize
                });

            serializer.WriteObject(xmlWriter, this);
            xmlWriter.Close();
            stream.Flush();
            stream.Position = 0;

            var configName = Title + ".xml";
            var workflowPath = Path.Combine(folder, StringUtils.RemoveInvalidFilenameChars(configName));

            // An existing entry means this workflow was already saved, and the method returns
            // before writing any files or content types again.
            if (zip.HasFile(workflowPath))
            {
                logger.Info("The workflow '" + Title + "' has already been saved.");
                return;
            }

            zip.AddFile(workflowPath, stream);

            var totalItems = Files.Count;
            var workflowItems = 0;

            var fullWorkflowFolder = Path.Combine(folder, StringUtils.RemoveInvalidFilenameChars(OnlineFolderName));

            // Save files.
            foreach (var file in Files)
            {
                zip.AddFile(Path.Combine(fullWorkflowFolder, file.FileName), file.GetContentReadStream());
                // Progress is the integer percentage of files written; for example, 3 files give
                // 33, 66 and 100.
                OnSerializeProgress(++workflowItems * 100 / totalItems, string.Format(Resource.StrItemsSaved, workflowItems, totalItems));
            }

            // Save reusable content type (if any)
            if (ReusableContentType != null)
            {
                Stack<ContentTypeItem> parentChain =
                    new Stack<ContentTypeItem>();

                parentChain.Push(ReusableContentType);

                // The same child-first walk up the Parent chain as in LoadContentTypeFromZip,
                // saving each level's resource files.
                while (parentChain.Count > 0)
                {
                    var ct = parentChain.Pop();
                    ct.SaveResourceFiles(zip, Package.ContentTypesFolderName);

                    if (ct.Parent != null)
                        parentChain.Push(ct.Parent);
                }
            }
        }

        /// <summary>
        /// Reads the item from the zip entry named filename, then has LoadFromZip bind it to the
        /// folder formed from foldername and the deserialized OnlineFolderName.
        /// </summary>
        public static WorkflowItem Deserialize(ZipFile zip, string filename, string foldername)
        {
            WorkflowItem info = null;
            var serializer = GetDataContractSerializer();
            using (var sr = zip[filename].OpenReader())
            {
                info = (WorkflowItem)serializer.ReadObject(sr);
            }

            info.LoadFromZip(zip, foldername.TrimEnd('/') + "/" + info.OnlineFolderName);
            return info;
        }

        /// <summary>
        /// Known types come from GetDataContractSerializerTypes, so Serialize and Deserialize use
        /// the same type set.
        /// </summary>
        protected static DataContractSerializer GetDataContractSerializer()
        {
            return new DataContractSerializer(typeof(WorkflowItem), GetDataContractSerializerTypes());
        }

        public override void Delete()
        {
            if (Context == null)
                throw new InvalidOperationException("Context cannot be null.");

            // Locks Context so the delete does not run at the same time as other code that locks
            // the same context object.
            lock (Context)
            {
                WorkflowManager.DeleteWorkflow(Context, this);
            }
        }

    } //// class WorkflowItem
} ////namespace
