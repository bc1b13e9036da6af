/*
 * Adapts a SharePoint workflow markup (.xoml) file for upload to a target site and reports on the
 * actions it uses. On creation, and again after loading from a zip archive, the file content is
 * parsed to cache how many actions it holds and whether any are custom or HarePoint actions. For
 * upload, GetTargetXomlDocument rewrites a copy of the content in a fixed order: namespace
 * versions, approval task settings, data-field type versions, lookup field references and then
 * list references. Upload then stores the result on the target site with the source timestamps.
 * The lookup passes share the options object, whose UnavailableLists and UnavailableFields
 * collections gather lists and fields that could not be resolved across calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.SharePoint.Client;
using HarePoint.WorkflowManagement.Lists;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using File = Microsoft.SharePoint.Client.File;
using ListItem = HarePoint.WorkflowManagement.Lists.ListItem;

namespace HarePoint.WorkflowManagement.Workflows
{
    /// <summary>
    /// Represents a *.xoml workflow file.
    /// </summary>
    [DataContract(Namespace = "")]
    public class WorkflowXomlFile : WorkflowFile
    {
        /// <summary>
        /// Filled lazily by LookupLists from the source site's lists; null means not yet loaded.
        /// </summary>
        private LookupListsCollection _lookupLists;
        /// <summary>
        /// Filled lazily by LookupFields from listServiceForWorkflow; null means not yet loaded.
        /// </summary>
        private LookupFieldCollection _lookupFields;

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="item">The parent workflow definition.</param>
        /// <param name="context">An authenticated context.</param>
        /// <param name="file">The *.xoml file.</param>
        public WorkflowXomlFile(WorkflowItemBase item, ClientContextEx context, File file, ListServiceForWorkflow listServiceForWorkflow)
            : base(item, context, file) {
            // The list service is required here because LookupFields depends on it later; a null
            // argument fails construction.
            this.listServiceForWorkflow = listServiceForWorkflow ?? throw new ArgumentNullException(nameof(listServiceForWorkflow));

            // If the user's Title is not loaded, GetContributor falls back to the "Author" field
            // of the file's list item.
            Author = GetContributor(context, file, file.Author, "Author");
            // Same fallback as Author, but through the "Editor" field.
            ModifiedBy = GetContributor(context, file, file.ModifiedBy, "Editor");
            // Both timestamps are stored in UTC so that Upload can pass them on unchanged.
            TimeLastModified = file.TimeLastModified.ToUniversalTime();
            TimeCreated = file.TimeCreated.ToUniversalTime();

            // Runs last because it parses the file content; invalid XML rethrows, so the
            // constructor fails and no instance is returned.
            CalculateWorkflowActions();
        }

        /// <summary>
        /// The cached action values are not data members, so they are not restored by
        /// deserialization and are recomputed from the loaded content.
        /// </summary>
        internal override void OnLoadFromZip(MigrationItem item, Ionic.Zip.ZipEntry e)
        {
            // The base load has to come first, because CalculateWorkflowActions reads the content
            // that it restores.
            base.OnLoadFromZip(item, e);
            // Throws if the content loaded from the archive is not valid XML.
            CalculateWorkflowActions();
        }

        /// <summary>
        /// The user who created the workflow.
        /// </summary>
        [DataMember]
        public WorkflowContributor Author { get; private set; }

        /// <summary>
        /// A collection of lookup lists from the parent site's Workflow collection.
        /// </summary>
        [DataMember]
        internal LookupListsCollection LookupLists
        {
            // Built once and then reused until the setter replaces it, for example during
            // deserialization.
            get
            {
                if (_lookupLists == null)
                {
                    // A list query cannot run without the item's context, so a missing context
                    // throws instead of returning an empty collection.
                    if (Item.Context == null)
                    {
                        throw new InvalidOperationException(WorkflowItemBase.ContextCannotBeNull);
                    }
                    _lookupLists = new LookupListsCollection();
                    // Maps the id of every source list to its title; TryResolveList and the lookup
                    // passes use this map to find a list by title on the target site.
                    foreach (ListItem list in ListManager.GetLists(Item.Context, null))
                    {
                        _lookupLists.Add(list.Id, list.Title);
                    }
                }
                return _lookupLists;
            }
            private set { _lookupLists = value; }
        }
                
        /// <summary>
        /// A collection of lookup Lookup fields from the parent site's Workflow collection.
        /// </summary>
        [DataMember]
        internal LookupFieldCollection LookupFields
        {
            // Built once on first access, in the same way as LookupLists.
            get
            {
                if (_lookupFields == null)
                {
                    // Checked even though the fields come from listServiceForWorkflow, so both
                    // lookup collections fail the same way when there is no context.
                    if (Item.Context == null)
                    {
                        throw new InvalidOperationException(WorkflowItemBase.ContextCannotBeNull);
                    }

                    // The service result is kept as returned; later reads hit the cache until the
                    // setter replaces it.
                    _lookupFields = listServiceForWorkflow.GetLookupFields();
                   
                }
                return _lookupFields;
            }
            private set { _lookupFields = value; }
        }

        /// <summary>
        /// The last modifier of the workflow.
        /// </summary>
        [DataMember]
        public WorkflowContributor ModifiedBy { get; private set; }

        /// <summary>
        /// The creation timestamp of the workflow (UTC).
        /// </summary>
        [DataMember]
        public DateTime TimeCreated { get; private set; }

        /// <summary>
        /// The last modified timestamp of the workflow (UTC).
        /// </summary>
        [DataMember]
        public DateTime TimeLastModified { get; private set; }

        /// <summary>
        /// Evaluates the workflow actions.
        /// </summary>
        protected void CalculateWorkflowActions()
        {
            // Reads the whole content into memory before parsing, so the stream is closed even
            // when parsing fails.
            string text = string.Empty;
            using (StreamReader sr = new StreamReader(GetContentReadStream()))
            {
                text = sr.ReadToEnd();
            }
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(text);
            }
            catch (XmlException ex)
            {
                // Logs the item title and server-relative URL before reporting, so that the
                // failing file can be identified.
                logger.Error(ex, $"The XOML file for '{Item.Title}' is invalid. FileUrl=" + _serverRelativeUrl);
                ReportInvalidXmlFile("Error parsing workflow XAML file.", text, ex);
                // Rethrown so that callers such as the constructor and OnLoadFromZip fail instead
                // of keeping stale counts.
                throw;
            }
            WorkflowActionCollection actionList = new WorkflowActionCollection(doc);
            // Custom actions always count, and built-in ones only when IsCountableBuiltIn accepts
            // their class; for example, one custom and two built-ins of which one is countable
            // gives 2.
            WorkflowActionsCount = actionList.Count(a => !a.IsBuiltin || BuiltInActions.IsCountableBuiltIn(a.ClassName));
            // True as soon as one action is not built in.
            HasCustomWorkflowActions = actionList.Any(a => !a.IsBuiltin);
            HasHarePointActions = actionList.Any(a => a.IsHarePoint);
        }
        private int _workflowActionsCount = -1;

        /// <summary>
        /// Cached value.
        /// </summary>
        public int WorkflowActionsCount { get; private set; }

        /// <summary>
        /// Cached value.
        /// </summary>
        public bool HasCustomWorkflowActions { get; private set; }

        /// <summary>
        /// Cached value.
        /// </summary>
        public bool HasHarePointActions { get; private set; }

        /// <summary>
        /// Builds the rewritten document, serializes it to memory and uploads it to the target
        /// folder, keeping the source timestamps where they are known.
        /// </summary>
        internal override void Upload(WorkflowItemUploadOptions options, WorkflowItemUploadVariables vars)
        {
            // Also checks lookups and actions against the target site and logs any problems; only
            // exceptions stop the upload.
            XmlDocument doc = GetTargetXomlDocument(options, vars);

            using (MemoryStream output = new MemoryStream())
            {
                doc.Save(output);
                // The stream is rewound after saving; otherwise the upload would read from its
                // end.
                output.Position = 0;
                string serverRelativeUrl = GetTargetServerRelativeUrl(vars.TargetFolder);

                MetaInfoDictionary metaInfo = new MetaInfoDictionary();
                // DateTime.MinValue marks a timestamp that was never set, so no metadata is sent
                // and the target keeps its own value.
                if (this.TimeCreated != DateTime.MinValue)
                {
                    metaInfo.Add(MetaInfoProperty.TimeCreated, MetaInfoProperty.FromDateTime(TimeCreated));
                }
                if (this.TimeLastModified != DateTime.MinValue)
                {
                    metaInfo.Add(MetaInfoProperty.TimeLastModified, MetaInfoProperty.FromDateTime(TimeLastModified));
                }
                // The whole buffered document is sent, with its length taken from the memory
                // stream.
                AuthorDll.PutDocument(options.TargetSiteContext, serverRelativeUrl, output, output.Length, true, string.Empty, metaInfo, null);
                options.WriteLogFull(".xoml has been uploaded.");
            }
        }

        /// <summary>
        /// Set once by the constructor and used only to load LookupFields.
        /// </summary>
        private readonly ListServiceForWorkflow listServiceForWorkflow;


        /// <summary>
        /// Applies the target-site rewrites to a fresh copy of the file content and returns it; the
        /// stored content itself is not changed.
        /// </summary>
        internal XmlDocument GetTargetXomlDocument(WorkflowItemUploadOptions options, WorkflowItemUploadVariables vars)
        {
            XmlDocument doc = new XmlDocument();

            // retrieve the *.xoml file text
            using (Stream stream = GetContentReadStream())
            {
                // The namespace version is updated on the raw text before parsing, so the later
                // XPath passes see the target's namespaces.
                doc.LoadXml(UpdateNamespaceVersion(options, stream));
            }

            // Runs before the version pass; both passes match elements by namespaces that carry
            // the target major version.
            ReplaceApprovalTaskSettings(options, vars, doc);

            ReplaceWorkflowDataFieldVersions(options, vars, doc);

            // The parser is given the target's major server version and edits doc in place, so its
            // replacements appear in OuterXml below.
            var parser = new XomlFileParser(doc, options.TargetSiteContext.ServerVersion.Major);

            // Lookup values are handled first: they pass each field's source list id to
            // ReplaceListIdAndFieldName, so the document still has to hold the source ids.
            UpdateLookupValues(options, vars, parser);
            UpdateLookupLists(options, vars, parser);

            // Captured after all rewrites, so vars holds the exact text that Upload saves.
            vars.XomlText = doc.OuterXml;

            // Only logs; it neither changes the document nor stops the upload.
            CheckAvailableActions(options, vars, doc);

            return doc;
        }

        /// <summary>
        /// Compares the custom actions in the document with the actions the target site knows and
        /// logs those it lacks.
        /// </summary>
        private void CheckAvailableActions(WorkflowItemUploadOptions options, WorkflowItemUploadVariables vars, System.Xml.XmlDocument doc)
        {
            #region Validate actions
            WorkflowActionCollection builtinActions = new WorkflowActionCollection(options.TargetSiteContext);
            // Keys are "ClassName@AssemblyName" and compared without regard to case, so entries
            // that differ only in case collapse into one.
            Dictionary<string, int> builtinClassList = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
            foreach (WorkflowAction wa in builtinActions)
            {
                // The assembly name is part of the key, so a class known on the target under
                // another assembly still counts as missing.
                string key = wa.ClassName + "@" + wa.AssemblyName;
                if (!builtinClassList.ContainsKey(key))
                {
                    builtinClassList.Add(key, 0);
                }
            }


            bool hasInvalidActions = false;
            WorkflowActionCollection docActions = new WorkflowActionCollection(doc);
            Dictionary<string, int> addedActions = new Dictionary<string, int>();
            foreach (WorkflowAction wa in docActions)
            {

                // Built-in actions are assumed to exist on the target and are not checked.
                if (!wa.IsBuiltin)
                {
                    string key = wa.ClassName + "@" + wa.AssemblyName;
                    if (!builtinClassList.ContainsKey(key))
                    {
                        // The header error is written once, before the first missing action.
                        if (!hasInvalidActions)
                        {
                            options.WriteLogError(true, Resource.StrErrorTargetSiteNoAction);
                        }

                        // Each missing class name is logged once, even when the class appears
                        // several times; this check compares case, unlike builtinClassList.
                        if (!addedActions.ContainsKey(wa.ClassName))
                        {

                            options.WriteLogError(true, wa.ClassName);
                            addedActions.Add(wa.ClassName, 0);
                        }

                        hasInvalidActions = true;
                    }
                }
            }
            // The summary goes to the full log whether or not actions are missing.
            if (hasInvalidActions)
            {
                options.WriteLogFull(".xoml file has actions that are invalid on the target site.");
            }
            else
            {
                options.WriteLogFull(".xoml actions ok");
            }
            #endregion
        }


        /// <summary>
        /// Maps each list id referenced in the document to a list on the target site, first by id
        /// and then by the source list's title, and rewrites ids that resolve only by title.
        /// </summary>
        private void UpdateLookupLists(WorkflowItemUploadOptions options, WorkflowItemUploadVariables vars, XomlParser parser)
        {
            #region Prepare lookup lists
            ClientContextEx tgt = options.TargetSiteContext;
            Web tgtWeb = options.TargetSiteContext.Web;

            options.WriteLog(LogLevel.Verbose, "Checking lookup field actions...");

            IEnumerable<Guid> optimizedList = null;
            // Empty ids stand for the associated list, so they are kept only for list workflows
            // that have an associated list; otherwise they are dropped.
            if (options.AssociatedListId != Guid.Empty && Item.WorkflowType == WorkflowTemplateType.List)
            {
                optimizedList = parser.GetLists();
            }
            else
            {
                optimizedList = parser.GetLists().Where(id => id != Guid.Empty);
            }

            // Caches lists resolved by title, keyed by source id, so a repeated id that fails to
            // load by id is not resolved by title again.
            Dictionary<Guid, List> tmpfields = new Dictionary<Guid, List>();

            foreach (Guid guid in optimizedList)
            {
                var guid2 = guid;

                // For a list workflow, an empty id is checked as the associated list.
                if (guid2 == Guid.Empty)
                {
                    // This a local list and we don't need to change this.
                    if (Item.WorkflowType != WorkflowTemplateType.List)
                    {
                        continue;
                    }
                    else
                    {
                        // This is a list type wf, so the list is the associated list.
                        guid2 = options.AssociatedListId;
                    }
                }

                // unavailable lists
                if (options.UnavailableLists.Contains(guid2))
                {
                    // this list has been checked already and not available.
                    continue;
                }
                // The title from the source map is used for messages and for the title fallback;
                // it stays empty when the id is unknown there.
                string lookupListTitle = string.Empty;
                Item.LookupLists.TryGetListTitle(guid2, out lookupListTitle);

                // get the list
                var list = tgtWeb.Lists.GetById(guid2);
                // Stays false when the list loads by id, because the id is already valid on the
                // target.
                bool listUpdateRequired = false;

                // Do we have this list on the target web ?
                try
                {
                    // Loading Title and Id makes the server report a missing list, which shows up
                    // as a ServerException.
                    tgt.Execute(
                        new Action(() =>
                        {
                            tgt.Load(list,
                                l => l.Title,
                                l => l.Id
                            );
                        }));
                }
                catch (ServerException ex)
                {
                    // not found by id, try to resolve the list by its title
                    if (tmpfields.TryGetValue(guid2, out list) || TryResolveList(Item, options, guid2, out list))
                    {
                        // A list taken from the cache is already stored, so only a newly resolved
                        // list is added.
                        if (!tmpfields.ContainsKey(guid2))
                        {
                            tmpfields.Add(guid2, list);
                        }
                        // Must replace list Id
                        listUpdateRequired = true;
                    }
                    else
                    {
                        // Recording the list lets later occurrences here, and the field pass that
                        // shares options, skip it without another server call.
                        if (!options.UnavailableLists.Contains(guid2))
                        {
                            options.UnavailableLists.Add(new WorkflowItemUploadOptions.UnavailableList(guid2, lookupListTitle));
                        }
                        // The list is left out and its id stays unchanged in the document.
                        options.WriteLogError("Warning: could not find list '{0}' (id={1}) on the target site '{2}', {3}", lookupListTitle, guid2.ToString(), tgtWeb.Title, ex.Message);
                        continue;
                    }
                }


                if (listUpdateRequired)
                {
                    // For example, source id S that resolves by title to the target's associated
                    // list A is written as Guid.Empty, while any other list gets its own target
                    // id.
                    Guid targetListId = list.Id;
                    if (options.AssociatedListId != Guid.Empty && options.AssociatedListId == list.Id)
                    {
                        // the associated list is referenced by an empty id
                        targetListId = Guid.Empty;
                    }

                    // Replaces guid2, which for a list workflow may be the associated id that an
                    // empty id was mapped to.
                    parser.ReplaceListId(guid2, targetListId);

                    // Logs the resolved list id even when Guid.Empty was written.
                    options.WriteLogFull(
                        ".xoml replacement: listId={0} with listId={1}",
                        guid2,
                        list.Id);
                }
            }


            #endregion
        }

        /// <summary>
        /// Checks each lookup field in the document against the target site: its list must resolve
        /// by id or title, and the field by internal name or, failing that, by its source title. It
        /// rewrites list ids and field names that resolve only through a fallback.
        /// </summary>
        private void UpdateLookupValues(WorkflowItemUploadOptions options, WorkflowItemUploadVariables vars, XomlParser parser)
        {
            #region Get PropertyToReplace

            // get Target context
            ClientContextEx tgt = options.TargetSiteContext;
            // Fetched once for messages and list queries in the loop below.
            Web tgtWeb = options.TargetSiteContext.Web;

            // Only affects the summary log at the end; failures never throw here.
            bool updateFailed = false;

            options.WriteLog(LogLevel.Verbose, "Checking lookup field actions...");

            IEnumerable<XomlField> optimizedFields = null;
            // Same filtering rule as in UpdateLookupLists: fields of the associated list (empty
            // ParentListId) are kept only for list workflows that have an associated list.
            if (options.AssociatedListId != Guid.Empty && Item.WorkflowType == WorkflowTemplateType.List)
            {
                optimizedFields = parser.GetFields();
            }
            else
            {
                optimizedFields = parser.GetFields()
                    .Where(f => f.ParentListId != Guid.Empty);
            }


            // Lists resolved by title, keyed by source id, so each source list is resolved by
            // title at most once.
            Dictionary<Guid, List> lists = new Dictionary<Guid, Microsoft.SharePoint.Client.List>();

            foreach (XomlField field in optimizedFields)
            {
                // listId may be replaced by the associated list id below, while field.ParentListId
                // keeps the source value for the rewrite.
                Guid listId = field.ParentListId;
                if (listId == Guid.Empty)
                {
                    // This a local list and we don't need to change this.
                    if (Item.WorkflowType != WorkflowTemplateType.List)
                    {
                        continue;
                    }
                    else
                    {
                        // This is a list type wf, so the list is the associated list.
                        listId = options.AssociatedListId;
                    }
                }
                // unavailable lists
                if (options.UnavailableLists.Contains(listId))
                {
                    // this list has been checked already and not available.
                    continue;
                }

                // Set when either the list or the field had to be found through a fallback.
                bool listUpdateRequired = false; // if set to true, the list id and field name are replaced in the xoml
                string lookupListTitle = string.Empty;
                // Title of the source list, used for messages and the UnavailableList record.
                Item.LookupLists.TryGetListTitle(listId, out lookupListTitle);
                // get the list
                var list = tgtWeb.Lists.GetById(listId);

                // Do we have this list on the target web ?
                try
                {
                    // Same check as in UpdateLookupLists; a missing list raises ServerException.
                    tgt.Execute(
                        new Action(() =>
                        {
                            tgt.Load(list,
                                l => l.Title,
                                l => l.Id
                            );
                        }));
                }
                catch (ServerException ex)
                {
                    // not found by id, try to resolve the list by its title
                    if (lists.TryGetValue(listId, out list) || TryResolveList(Item, options, listId, out list))
                    {
                        // Only a list resolved by title needs to be cached; one taken from the
                        // cache is already stored.
                        if (!lists.ContainsKey(listId))
                        {
                            lists.Add(listId, list);

                        }
                        // Must replace list Id
                        listUpdateRequired = true;
                    }
                    else
                    {
                        // Lists recorded here are skipped by later fields in this loop and by
                        // UpdateLookupLists.
                        if (!options.UnavailableLists.Contains(listId))
                        {
                            options.UnavailableLists.Add(new WorkflowItemUploadOptions.UnavailableList(listId, lookupListTitle));
                        }
                        options.WriteLogError("Warning: could not find list '{0}' (id={1}) on the target site '{2}', {3}", lookupListTitle, listId.ToString(), tgtWeb.Title, ex.Message);
                        // Every field on this list is then skipped, and its reference in the
                        // document stays unchanged.
                        updateFailed = true;
                        continue;
                    }
                }


                #region Check fields by InternalName

                // Defaults to the internal name when the lookup below finds no title.
                string lookupColumnTitle = field.InternalName;
                // This key uses Item.AssociatedListId for an empty parent id, while the target
                // query uses options.AssociatedListId.
                Guid lookupFieldListId = field.ParentListId == Guid.Empty ? Item.AssociatedListId : field.ParentListId;

                // Looks up the field's source title by internal name and list; the out value
                // replaces the default above.
                Item.LookupFields.TryGetValue(new LookupField(field.InternalName, lookupFieldListId),
                    out lookupColumnTitle);

                // The first attempt uses the source internal name, which the target may also match
                // as a title.
                var targetField = list.Fields.GetByInternalNameOrTitle(field.InternalName);

                try
                {
                    // try to get and fail if it doesn't exist
                    tgt.Execute(
                        new Action(() =>
                        {
                            tgt.Load(targetField,
                                f => f.InternalName
                            );
                        }));
                }
                catch (ServerException)
                {
                    // A missing field surfaces as ServerException and is recorded as null, so the
                    // title retry can run.
                    targetField = null;
                }

                #endregion
                // Let's retry with the title
                if (targetField == null)
                {
                    // The retry is skipped when no title is known; for example, internal name
                    // "Status" not found with source title "Status" retries by "Status".
                    if (!string.IsNullOrEmpty(lookupColumnTitle))
                    {
                        targetField = list.Fields.GetByInternalNameOrTitle(lookupColumnTitle);
                        try
                        {
                            // try to get and fail if it doesn't exist
                            tgt.Execute(
                                new Action(() =>
                                {
                                    tgt.Load(targetField,
                                        f => f.InternalName);
                                }));

                            // if resolved, the field name must be replaced
                            listUpdateRequired = true;
                        }
                        catch (ServerException)
                        {
                            targetField = null;
                        }
                    }
                }

                if (targetField == null)
                {
                    // Title was loaded together with the list, by id or by title, so it can be
                    // read here.
                    string listTitle = list.Title;

                    // The message shows the source ParentListId, which may be empty for an
                    // associated-list field.
                    options.WriteLogError("Warning: could not find list column with internal name '{0}' in the list '{1}' (id={2}) on the target site '{3}'", field.InternalName, listTitle, field.ParentListId.ToString(), tgtWeb.Title);
                    updateFailed = true;

                    // Records the target list's id and title together with the source field names.
                    WorkflowItemUploadOptions.UnavailableField unavailableField = new WorkflowItemUploadOptions.UnavailableField()
                    {
                        InternalName = field.InternalName,
                        ParentListId = list.Id,
                        ParentListTitle = listTitle,
                        Title = lookupColumnTitle,                        
                    };

                    // Keeps each field only once in the shared collection, as far as its equality
                    // comparison allows.
                    if (!options.UnavailableFields.Contains(unavailableField))
                    {
                        options.UnavailableFields.Add(unavailableField);
                    }
                }
                else if (listUpdateRequired)
                {
                    // For example, a field with empty ParentListId in a list workflow whose target
                    // list is the associated list A keeps an empty id here, and only the field
                    // name changes.
                    Guid resolvedListId = list.Id;
                    if (options.AssociatedListId != Guid.Empty && options.AssociatedListId == list.Id)
                    {
                        // the associated list is referenced by an empty id
                        resolvedListId = Guid.Empty;
                    }

                    // The match uses the source id and internal name exactly as they appear in the
                    // document.
                    parser.ReplaceListIdAndFieldName(
                        field.ParentListId,
                        field.InternalName,
                        resolvedListId,
                        targetField.InternalName);

                    options.WriteLogFull(
                        ".xoml replacement: listId={0}, fieldName={1} with listId={2}, fieldName={3}",
                        listId,
                        field.InternalName,
                        list.Id,
                        targetField.InternalName);
                }

            }

            #endregion


            // Reports a combined result for all fields after the loop.
            if (updateFailed)
            {
                options.WriteLogFull("Workflow contains unavailable fields.");
            }
            else
            {
                options.WriteLogFull("Lookup field actions ok");
            }
        }

        /// <summary>
        /// Gets the workflow text.
        /// </summary>
        public string GetText()
        {
            // Returns the whole content as text, without parsing or changing it.
            using (Stream s = GetContentReadStream())
            {
                using (StreamReader sr = new StreamReader(s))
                {
                    string text = sr.ReadToEnd();
                    return text;
                }
            }
        }

        /// <summary>
        /// Resolves a list on the target site by the title of the source list.
        /// </summary>
        public static bool TryResolveList(WorkflowItemBase item, WorkflowItemUploadOptions options, Guid listId, out List targetList)
        {
            // targetList is null whenever the method returns false.
            targetList = null;
            string title = string.Empty;
            // Without a non-empty source title there is nothing to search for, so the target is
            // not queried.
            if (!(item.LookupLists.TryGetListTitle(listId, out title)
                && !string.IsNullOrEmpty(title)))
            {
                return false;
            }
            try
            {
                List resolved = null;

                ClientContextEx tgt = options.TargetSiteContext;

                // GetByTitle and Load run inside one Execute, so a missing title throws here and
                // skips the assignment below.
                tgt.Execute(
                    new Action(() =>
                    {
                        resolved = tgt.Web.Lists.GetByTitle(title);
                        tgt.Load(resolved, l => l.Title, l => l.Id);

                    }));

                targetList = resolved;

                // Only a ServerException counts as not found; any other exception reaches the
                // caller.
                return true;
            }
            catch (ServerException)
            {
            }

            return false;
        }

        #region Add author and modifier to file, timecreated
        /// <summary>
        /// Shared by all instances; it logs parsing errors and contributor lookup failures.
        /// </summary>
        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Builds a contributor from the loaded user when its Title is available; otherwise it
        /// reads the named user field from the file's list item and falls back to an empty
        /// contributor.
        /// </summary>
        private static WorkflowContributor GetContributor(
            ClientContextEx context, 
            File file, 
            User user, 
            string alternateFieldName)
        {
            // An available Title means the user object was loaded with the file, so no server call
            // is needed.
            if (user.IsPropertyAvailable("Title"))
            {
                return new WorkflowContributor(user);
            }
            // read the user from the list item fields instead
            try
            {
                // Loads every field of the file's list item so that alternateFieldName can be read
                // from FieldValues.
                context.Execute(new Action(() =>
                {
                    context.Load(file.ListItemAllFields);
                }));
                object value = null;

                if (file.ListItemAllFields.FieldValues.TryGetValue(alternateFieldName, out value))
                {

                    // Only a user value is accepted; other values, or a missing field, fall
                    // through to the empty contributor.
                    FieldUserValue uValue = value as FieldUserValue;
                    if (uValue != null)
                    {
                        // Only the display name is known from the field value, so the other
                        // arguments stay null.
                        return new WorkflowContributor(null, uValue.LookupValue, null);
                    }
                }

            } catch(Exception ex)
            {
                // Any failure is logged and swallowed, so contributor problems never stop
                // construction.
                logger.Error(ex, "Could not get workflow contributor.");
            }
            // All fields are null when no user could be found.
            return new WorkflowContributor(null, null, null);
        }

        #endregion
        #region Update Workflow Task Custom Action version
        /// <summary>
        /// Rewrites the Microsoft.SharePoint version in the Type attribute of each workflow data
        /// field so that it names the target's major version.
        /// </summary>
        private void ReplaceWorkflowDataFieldVersions(WorkflowItemUploadOptions options, WorkflowItemUploadVariables vars, XmlDocument doc)
        {

            // The major version, for example 15, is built into both the namespaces and the
            // replacement text.
            int targetServerVersion = options.TargetSiteContext.ServerVersion.Major;
            // Configure namespaces for XPATH
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(doc.NameTable);
            // The namespace URI carries the target version, so only elements already in that
            // version's namespace are selected.
            namespaceManager.AddNamespace("ns0", string.Format("clr-namespace:Microsoft.SharePoint.WorkflowActions;Assembly=Microsoft.SharePoint.WorkflowActions, Version={0}.0.0.0, Culture=neutral, PublicKeyToken=null", targetServerVersion));
            namespaceManager.AddNamespace("ns1", string.Format("clr-namespace:Microsoft.Office.Workflow.Actions;Assembly=Microsoft.Office.Workflow.Actions, Version={0}.0.0.0, Culture=neutral, PublicKeyToken=null", targetServerVersion));
            // Each pattern has one {0} slot for the version; new entries must follow the same
            // form.
            string[] regexPatterns =
            {
                "Microsoft.SharePoint, Version={0}.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c"
            };
            // Only WorkflowDataField elements directly under the root's WorkflowFields element are
            // selected.
            foreach (XmlNode workflowDataField in doc.SelectNodes("/ns0:RootWorkflowActivityWithData/ns0:RootWorkflowActivityWithData.WorkflowFields/ns0:WorkflowDataField", namespaceManager))
            {
                string fullType = workflowDataField.GetAttribute("Type");
                if (!string.IsNullOrEmpty(fullType))
                {
                    foreach (string regexPattern in regexPatterns)
                    {
                        fullType = Regex.Replace(
                            fullType,
                            string.Format(regexPattern, @"\d\d"),
                            string.Format(regexPattern, targetServerVersion)
                        );
                    }
                    // The rewritten type is written back even when no pattern matched.
                    workflowDataField.SetAttribute("Type", fullType);
                }
            }
        }
        #endregion Update Workflow Task Custom Action version
        #region ReplaceApprovalTaskSettings
        /// <summary>
        /// For each content type recorded in vars.ContentTypesEmbeddedToConfig, finds task
        /// activities that use its id and points them at the new task name, title and content type
        /// id.
        /// </summary>
        private static void ReplaceApprovalTaskSettings(WorkflowItemUploadOptions options, WorkflowItemUploadVariables vars, XmlDocument doc)
        {

            // The target's major version selects the namespaces that the XPath below matches.
            int targetServerVersion = options.TargetSiteContext.ServerVersion.Major;
            // Configure namespaces for XPATH
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(doc.NameTable);
            namespaceManager.AddNamespace("ns0", string.Format("clr-namespace:Microsoft.SharePoint.WorkflowActions;Assembly=Microsoft.SharePoint.WorkflowActions, Version={0}.0.0.0, Culture=neutral, PublicKeyToken=null", targetServerVersion));
            namespaceManager.AddNamespace("ns1", string.Format("clr-namespace:Microsoft.Office.Workflow.Actions;Assembly=Microsoft.Office.Workflow.Actions, Version={0}.0.0.0, Culture=neutral, PublicKeyToken=null", targetServerVersion));
            // ns0 and ns2 name the same assembly in different CLR namespaces, so both action
            // families are searched.
            namespaceManager.AddNamespace("ns2", string.Format("clr-namespace:Microsoft.SharePoint.WorkflowActions.WithKey;Assembly=Microsoft.SharePoint.WorkflowActions, Version={0}.0.0.0, Culture=neutral, PublicKeyToken=null", targetServerVersion));

            // Each key is a source content type id and each value holds the replacement name and
            // id.
            foreach (var item in vars.ContentTypesEmbeddedToConfig)
            {
                // The id is inserted into the XPath between single quotes and matched against
                // elements in any of the three namespaces.
                foreach (XmlNode node in doc.SelectNodes(string.Format("//ns0:*[@ContentTypeId='{0}'] | //ns1:*[@ContentTypeId='{0}'] | //ns2:*[@ContentTypeId='{0}']", item.Key), namespaceManager))
                {
                    WorkflowItemUploadVariables.ApprovalActivityInfo approval = item.Value;

                    // replace task names/id as well so that the next action (after completion) can pickup the next step
                    var oldName = node.GetAttribute("TaskProcessName");
                    // Only an existing, non-empty TaskProcessName is replaced, so activities
                    // without one stay unchanged.
                    if (!string.IsNullOrEmpty(oldName))
                    {
                        node.SetAttribute("TaskProcessName", approval.Name);
                        options.WriteLogFull("Content type name={0} was replaced with name={1}", oldName, approval.Name);
                    }
                    // Only these three task activity types also have their Title replaced by the
                    // new name.
                    if (node.LocalName == "CollectDataTask"
                        || node.LocalName == "GroupAssignedTask"
                        || node.LocalName == "TodoItemTask")
                    {
                        if (node.GetAttribute("Title") != null)
                        {
                            node.SetAttribute("Title", approval.Name);
                        }
                    }
                    // ContentTypeId is replaced last; if it were replaced earlier, a later key
                    // equal to the new id could select the same node again.
                    var oldContentTypeId = node.GetAttribute("ContentTypeId");
                    if (!string.IsNullOrEmpty(oldContentTypeId))
                    {
                        node.SetAttribute("ContentTypeId", approval.ContentTypeId);
                        options.WriteLogFull("Content type id={0} was replaced with id={1}", oldContentTypeId, approval.ContentTypeId);
                    }
                }
            }
        }
        #endregion
    }
}
