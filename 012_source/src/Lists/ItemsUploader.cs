using System;
using System.Collections.Generic;
using System.Linq;
using HarePoint.WorkflowManagement.ContentTypes;
using HarePoint.WorkflowManagement.ListFieldValues;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using HarePoint.WorkflowMigrator.FilesUploadWizard;
using Microsoft.SharePoint.Client;
using NLog;

namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// Uploads items into the target list page by page: creates the folders, list items and (for libraries) documents
    /// with their field values, content types and permissions, remembers the new item ids for lookups into this list,
    /// then has <see cref="ItemPairUploader"/> upload the document contents with their versions, or the attachments.
    /// </summary>
    public class ItemsUploader
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>Read-only fields that are written all the same (SharePoint keeps the given values on item creation).</summary>
        private static readonly HashSet<string> SystemFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Created", KnownItemField.Modified, KnownItemField.CreatedBy, KnownItemField.ModifiedBy
        };

        /// <summary>Fields that are given by the item's place and content type, not by its values.</summary>
        private static readonly HashSet<string> SkippedFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ID", "ContentType", "ContentTypeId", "FileRef", "FileDirRef", "FileLeafRef", KnownItemField.Attachments
        };

        private readonly ListItem _sourceList;
        private readonly ListItemUploadOptions _options;
        private readonly ListItemUploadVariables _vars;
        private readonly List<string> _failedItems = new List<string>();
        private TargetSiteValueAdapter _valueAdapter;
        private Dictionary<string, Field> _targetFields;
        private int _itemsProcessed;

        public ItemsUploader(ListItem sourceList, ListItemUploadOptions options, ListItemUploadVariables vars)
        {
            _sourceList = sourceList ?? throw new ArgumentNullException(nameof(sourceList));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _vars = vars ?? throw new ArgumentNullException(nameof(vars));
        }

        /// <summary>Gets or sets the number of items to upload, if known (for the progress).</summary>
        public int? ItemsTotal { get; set; }

        /// <summary>Occurs when a document or attachment could not be uploaded; the handler decides how to go on.</summary>
        public event EventHandler<FileUploadFailedEventArgs> FileUploadFailed;

        /// <summary>Uploads the items of the source, <paramref name="rowLimit"/> items per request.</summary>
        public void Upload(IDocumentItemSource source, int rowLimit)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (rowLimit <= 0) rowLimit = Globals.RowLimit;

            var context = _options.TargetSiteContext;
            var targetList = _vars.TargetList;
            LoadTargetFields(context, targetList);

            _valueAdapter = new TargetSiteValueAdapter(_sourceList, targetList, _options);
            var pairUploader = new ItemPairUploader(_sourceList, _valueAdapter, _options, _vars);
            pairUploader.FileUploadFailed += (sender, args) => FileUploadFailed?.Invoke(this, args);
            pairUploader.ReportProgress += (sender, args) => ReportProgress();

            var idCache = GetItemIdCache();
            _itemsProcessed = 0;
            var batch = new List<Item>();
            foreach (var item in source)
            {
                batch.Add(item);
                if (batch.Count < rowLimit)
                    continue;

                var stop = UploadBatch(batch, pairUploader, idCache);
                batch.Clear();
                if (stop)
                    return;
            }

            if (batch.Count > 0)
                UploadBatch(batch, pairUploader, idCache);

            _options.OnUpdateProgress(100);
        }

        /// <summary>Writes the users that could not be found and the items that could not be created to the log and the report.</summary>
        public void WriteMessages()
        {
            if (_valueAdapter != null && _valueAdapter.UsersNotFound.Length > 0)
            {
                _options.WriteLogError(true, "The following users were not found on the target site: "
                    + string.Join(", ", _valueAdapter.UsersNotFound));
            }

            if (_failedItems.Count > 0)
            {
                _options.WriteLogError(true, "The following items could not be copied:" + Environment.NewLine
                    + string.Join(Environment.NewLine, _failedItems));
            }
        }

        /// <returns><c>true</c> if the processing should stop.</returns>
        private bool UploadBatch(List<Item> items, ItemPairUploader pairUploader, ItemIdCache idCache)
        {
            var context = _options.TargetSiteContext;
            var pairs = new List<ItemUploadPair>();
            var scopes = new List<ExceptionHandlingScope>();
            try
            {
                context.Execute(() =>
                {
                    pairs.Clear();
                    scopes.Clear();
                    foreach (var item in items)
                    {
                        // Each item in a scope of its own: the server goes on past one it refuses, so that the others
                        // are created once (a failed request keeps the items created before the failure).
                        var scope = new ExceptionHandlingScope(context);
                        Microsoft.SharePoint.Client.ListItem target;
                        using (scope.StartScope())
                        {
                            using (scope.StartTry())
                            {
                                target = CreateTargetItem(context, item);
                            }

                            using (scope.StartCatch())
                            {
                            }
                        }

                        scopes.Add(scope);
                        pairs.Add(new ItemUploadPair { Source = item, Target = target });
                    }
                });

                for (var i = 0; i < scopes.Count; i++)
                {
                    if (!scopes[i].HasException)
                        continue;

                    _options.WriteLogError("Could not create item {0} (SourceId={1}): {2}", items[i].FileRef, items[i].Id, scopes[i].ErrorMessage);
                    _failedItems.Add(items[i].FileRef);
                }

                pairs = pairs.Where((pair, i) => !scopes[i].HasException).ToList();
            }
            catch (ServerException ex)
            {
                _options.WriteLogFull("Could not create {0} items at once ({1}); creating them one by one.", items.Count, ex.Message);
                pairs.Clear();
                foreach (var item in items)
                {
                    Microsoft.SharePoint.Client.ListItem target = null;
                    try
                    {
                        context.Execute(() => target = CreateTargetItem(context, item));
                        pairs.Add(new ItemUploadPair { Source = item, Target = target });
                    }
                    catch (ServerException itemException)
                    {
                        _options.WriteLogError("Could not create item {0} (SourceId={1}): {2}", item.FileRef, item.Id, itemException.Message);
                        _failedItems.Add(item.FileRef);
                    }
                }
            }

            lock (idCache)
            {
                foreach (var pair in pairs)
                    idCache[pair.Source.Id] = pair.Target.Id;
            }

            UploadPermissions(pairs);
            pairUploader.UploadAttachments(pairs);

            _itemsProcessed += items.Count;
            ReportProgress();
            return _options.OnItemProcessed(_itemsProcessed);
        }

        /// <summary>Queues the creation of the target folder, document or list item with the source values.</summary>
        private Microsoft.SharePoint.Client.ListItem CreateTargetItem(ClientContextEx context, Item item)
        {
            var targetList = _vars.TargetList;
            var relativeUrl = _sourceList.GetListRelativeUrl(item.FileRef) ?? item.FileLeafRef;
            var separator = relativeUrl.LastIndexOf('/');
            var leafName = separator >= 0 ? relativeUrl.Substring(separator + 1) : relativeUrl;
            var rootUrl = targetList.RootFolder.ServerRelativeUrl.TrimEnd('/');
            var folderUrl = separator > 0 ? rootUrl + "/" + relativeUrl.Substring(0, separator) : rootUrl;

            Microsoft.SharePoint.Client.ListItem target;
            if (_sourceList.Type == ListItemType.DocumentLibrary && item.FileSystemObjectType == FileSystemObjectType.File)
            {
                // An empty document holds the item; ItemPairUploader writes the content and versions over it.
                var file = context.Web.GetFolderByServerRelativeUrl(folderUrl).Files.Add(new FileCreationInformation
                {
                    Url = leafName,
                    Content = new byte[0],
                    Overwrite = true
                });
                target = file.ListItemAllFields;
            }
            else
            {
                var isFolder = item.FileSystemObjectType == FileSystemObjectType.Folder;
                target = targetList.AddItem(new ListItemCreationInformation
                {
                    FolderUrl = separator > 0 ? folderUrl : null,
                    LeafName = isFolder ? leafName : null,
                    UnderlyingObjectType = isFolder ? FileSystemObjectType.Folder : FileSystemObjectType.File
                });
            }

            ContentTypeItem contentType = null;
            if (!string.IsNullOrEmpty(item.ContentTypeName) && _vars.ListContentTypes != null)
            {
                lock (_vars)
                    contentType = _vars.ListContentTypes.GetByName(item.ContentTypeName);
            }
            if (contentType != null)
                target["ContentTypeId"] = contentType.ContentTypeId;

            foreach (var fieldName in item.FieldValueKeys)
            {
                if (!IsWritable(fieldName))
                    continue;

                var value = item.GetValue(fieldName);
                target[fieldName] = value != null ? value.ToTargetListValue(_valueAdapter, fieldName) : null;
            }

            target.Update();
            context.Load(target, t => t.Id);
            return target;
        }

        private bool IsWritable(string fieldName)
        {
            if (SkippedFields.Contains(fieldName))
                return false;

            if (!_targetFields.TryGetValue(fieldName, out var field))
                return false;

            if (SystemFields.Contains(fieldName))
                return true;

            if (field.ReadOnlyField || field.FieldTypeKind == FieldType.Computed || field.FieldTypeKind == FieldType.Invalid)
                return false;

            var column = _sourceList.Columns.GetByName(fieldName);
            return column == null || (column.FieldTypeKind != (int)FieldType.Invalid && !column.ReadOnlyField);
        }

        private void UploadPermissions(IEnumerable<ItemUploadPair> pairs)
        {
            if (!_options.IsCopyPermissions || _vars.PermissionUploader == null)
                return;

            foreach (var pair in pairs.Where(p => p.Source.HasUniqueRoleAssignments))
            {
                try
                {
                    _options.TargetSiteContext.Execute(() =>
                        _vars.PermissionUploader.ReplaceRoleAssignments(pair.Target, pair.Source.RoleAssignments));
                }
                catch (ServerException ex)
                {
                    _options.WriteLogError("Could not copy permissions of item {0}: {1}", pair.Source.FileRef, ex.Message);
                }
            }
        }

        private void LoadTargetFields(ClientContextEx context, List targetList)
        {
            var fields = targetList.Fields;
            context.Execute(() => context.Load(fields, fs => fs.Include(
                f => f.InternalName, f => f.ReadOnlyField, f => f.FieldTypeKind)));
            _targetFields = new Dictionary<string, Field>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in fields.ToArray())
            {
                if (!_targetFields.ContainsKey(field.InternalName))
                    _targetFields.Add(field.InternalName, field);
            }
        }

        private ItemIdCache GetItemIdCache()
        {
            lock (_options.ItemIdCaches)
            {
                if (_options.ItemIdCaches.TryGetValue(_sourceList.Title, out var existing) && existing is ItemIdCache cache)
                    return cache;

                cache = new ItemIdCache();
                _options.ItemIdCaches[_sourceList.Title] = cache;
                return cache;
            }
        }

        private void ReportProgress()
        {
            if (ItemsTotal.HasValue && ItemsTotal.Value > 0)
                _options.OnUpdateProgress(Math.Min(99, _itemsProcessed * 100 / ItemsTotal.Value));
            logger.Info($"List '{_sourceList.Title}': {_itemsProcessed} items uploaded.");
        }

        /// <summary>A source item and the target list item created for it.</summary>
        public class ItemUploadPair
        {
            public Item Source { get; set; }

            public Microsoft.SharePoint.Client.ListItem Target { get; set; }
        }

        /// <summary>An item pair whose file or attachment failed to upload, with the target URL.</summary>
        public class ItemUploadPairAndUrl
        {
            public ItemUploadPair ItemPair { get; set; }

            public string Url { get; set; }
        }
    }
}
