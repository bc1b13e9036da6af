/*
 * Uploads file content for source/target item pairs on a target list. For document libraries it
 * uploads the source file, and optionally its older versions, into the target file. For other
 * lists it uploads attachments into the target item's Attachments folder. UploadAttachments picks
 * the per-item action, starts one delegate per pair and waits for all of them, with a semaphore
 * from vars limiting how many run at once. When an upload fails, FileUploadFailed lets a handler
 * choose Retry, SkipAll or Cancel, and a per-call Monitor lets only one failing item prompt at a
 * time. Failed URLs travel in Exception.Data under FileUrlKey and are then logged, and for
 * document libraries the matching target items are deleted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Services.Protocols;
using HarePoint.SharePoint.Common;
using HarePoint.SharePoint.Exceptions;
using HarePoint.SharePoint.SharePointWebServices;
using HarePoint.WorkflowManagement.Base;
using HarePoint.WorkflowManagement.ContentTypes;
using HarePoint.WorkflowManagement.ListFieldValues;
using HarePoint.WorkflowManagement.WebServiceWrappers;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Microsoft.SharePoint.Client;
using NLog;
using Attachment = Microsoft.SharePoint.Client.Attachment;

namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// One instance serves one source list, and its fields are shared by all parallel workers of
    /// UploadAttachments; isSkipOnError is never reset, so once SkipAll is chosen it also holds for
    /// later calls on the same instance.
    /// </summary>
    internal sealed class ItemPairUploader
    {
        /// <summary>
        /// Milliseconds, multiplied by the attempt index from the third attempt on: attempt 2
        /// sleeps 10000 ms, attempt 3 sleeps 15000 ms.
        /// </summary>
        private const int MinPauseBeforeNextRetry = 5000;
        private const int AutoRetryInterval = 5000;
        /// <summary>
        /// ReportProgress fires at most once per this many milliseconds.
        /// </summary>
        private const int MinReportProgressInterval = 5000;

        private readonly ListItemUploadOptions options;
        private readonly ListItemUploadVariables vars;
        /// <summary>
        /// Its Type selects the document or attachment path, and its EnableVersioning and
        /// EnableMinorVersions flags decide version copying, check-in types and check-in locking.
        /// </summary>
        private readonly ListItem sourceList;
        private TargetSiteValueAdapter valueAdapter;

        private bool isCancelUpload;
        private bool enableVersioning;
        private bool isSkipOnError;

        /// <summary>
        /// Created for the target list; used after a check-in to rewrite the item's modified date
        /// and user.
        /// </summary>
        private readonly IUpdateModifiedBy modifiedMyUpdater;
        /// <summary>
        /// Static, so check-ins from every instance in the process are serialized when minor
        /// versions and modified-by updates are both on.
        /// </summary>
        private static object _syncRoot = new object();
        /// <summary>
        /// Starts at MinValue so the first progress report always fires.
        /// </summary>
        private DateTime lastReportProgressTime = DateTime.MinValue;
        /// <summary>
        /// Kept as an int so it can be read and written atomically; 1 means enabled, and it drops
        /// to 0 for good after the first failed modified-by update.
        /// </summary>
        private int isUpdateOverwriteVersionEnabled = 1;

        /// <summary>
        /// Reset at the start of UploadAttachments and incremented atomically by workers, only on
        /// success.
        /// </summary>
        private int itemsProcessedThisRound;
        /// <summary>
        /// Pool of cloned target contexts: each document upload takes one or clones a new one and
        /// returns it afterwards, so the pool grows to the peak number of concurrent document
        /// uploads.
        /// </summary>
        private readonly ConcurrentQueue<ClientContextEx> _connectionsCache = new ConcurrentQueue<ClientContextEx>();

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Exception.Data key that carries the failing URL from the upload methods to
        /// UploadAttachments.
        /// </summary>
        private static readonly string FileUrlKey = "MLFileUrlKey";

        /// <summary>
        /// The modified-by update starts enabled only for server major version 16 or higher; with
        /// 15 it is off from the start.
        /// </summary>
        public ItemPairUploader(ListItem sourceList, TargetSiteValueAdapter valueAdapter, ListItemUploadOptions options, ListItemUploadVariables vars)
        {
            this.sourceList = sourceList;
            this.options = options;
            this.vars = vars;
            this.valueAdapter = valueAdapter;

            enableVersioning = vars.TargetList.EnableVersioning;
            modifiedMyUpdater = UpdateModifiedByFactory.Create(options.TargetSiteContext, vars.TargetList.Id);

            IsUpdateOverwriteVersionEnabled = options.TargetSiteContext.ServerVersion.Major >= 16;
        }

        public int ItemsProcessedThisRound
        {
            get { return itemsProcessedThisRound; }
        }

        /// <summary>
        /// Volatile read and Interlocked write let workers see a false set by another thread.
        /// </summary>
        private bool IsUpdateOverwriteVersionEnabled
        {
            get { return Thread.VolatileRead(ref isUpdateOverwriteVersionEnabled) != 0; }
            set { Interlocked.Exchange(ref isUpdateOverwriteVersionEnabled, value ? 1 : 0); }
        }

        #region Event handlers

        public event EventHandler<FileUploadFailedEventArgs> FileUploadFailed;
        public event EventHandler<EventArgs> ReportProgress;

        private void RaiseFileUploadFailed(FileUploadFailedEventArgs args)
        {
            if (FileUploadFailed != null)
                FileUploadFailed(this, args);
        }

        /// <summary>
        /// The caller holds the per-call syncRoot, so the read and update of lastReportProgressTime
        /// do not race; e.g. with the last report at t=0, a call at 3 s is dropped and a call at 6
        /// s fires.
        /// </summary>
        private void RaiseReportProgress()
        {
            if (ReportProgress != null)
            {
                if (DateTime.UtcNow - lastReportProgressTime > TimeSpan.FromMilliseconds(MinReportProgressInterval))
                {
                    ReportProgress(this, new EventArgs());
                    lastReportProgressTime = DateTime.UtcNow;
                }
            }
        }

        #endregion

        /// <summary>
        /// Nothing happens for a non-library list when IsCopyAttachments is false; if any worker
        /// chose Cancel, this throws at the end, after logging and cleanup.
        /// </summary>
        public void UploadAttachments(IEnumerable<ItemsUploader.ItemUploadPair> items)
        {
            itemsProcessedThisRound = 0;

            IEnumerable<ItemsUploader.ItemUploadPair> coll = null;
            Action<ItemsUploader.ItemUploadPair> uploadFile = null;

            isCancelUpload = false;

            if (sourceList.Type == ListItemType.DocumentLibrary)
            {
                // Folders are skipped; only file entries have content to upload.
                coll = items.Where(i => i.Source.FileSystemObjectType == FileSystemObjectType.File);
                uploadFile = UploadDocumentAttachmentAsync;
            }
            else
            {
                if (!options.IsCopyAttachments)
                    return;

                coll = items.Where(i => i.Source.HasAttachments);
                uploadFile = UploadListItemAttachmentsAsync;
            }
            
            // Whoever holds this lock owns error handling for the call; other failing workers
            // block until it finishes its item, so only one dialog is open at a time.
            var syncRoot = new object();
            // Ids of items that failed while another worker held the lock; when such an item gets
            // the lock, it retries once without a dialog.
            var suppressNotificationForWaiting = new ConcurrentSet<int>();
            List<ItemsUploader.ItemUploadPairAndUrl> failedToUpload = new List<ItemsUploader.ItemUploadPairAndUrl>();
            // Shared through vars, so the limit may also cover other uploaders using the same
            // variables; it is acquired and released around each item.
            var threadLimit = vars.UploadAttachmentsSemaphore;

            // Every pair is queued at once; throttling happens inside the delegate through
            // threadLimit.
            var asyncResults = BeginAsync(coll, (pair) =>
            {
                // Stays true across retries, so a retrying worker keeps the lock until its item is
                // fully done.
                var lockTaken = false;
                try
                {
                    // Limit paralelism by threadLimit value
                    threadLimit.WaitOne();

                    // On cancel, simply skip upload step and add file to the list of failed to upload
                    if (isCancelUpload)
                    {
                        lock (failedToUpload)
                            failedToUpload.Add(new ItemsUploader.ItemUploadPairAndUrl() { ItemPair = pair, Url = string.Empty } );
                        return;
                    }

                    // Loops again only on a Retry result; success, skip and failure all return.
                    while (true)
                    {
                        try
                        {
                            uploadFile(pair);
                            Interlocked.Increment(ref itemsProcessedThisRound);
                            return;
                        }
                        catch (Exception ex)
                        {
                            /* Taking the lock first, so no notification dialog or return code for others could be shown
                               while the first item is still running and no one is in the queue.
                             */
                            if (!lockTaken)
                            {
                                var lockTaken0 = false;
                                // TryEnter without a timeout returns at once, telling whether
                                // another worker is already handling an error.
                                Monitor.TryEnter(syncRoot, ref lockTaken0);

                                // Trying to take the lock
                                if (!lockTaken0)
                                {
                                    /* Lock is already taken. We add the item to the Queue, block other requests from showing a dialog,
                                       wait for all other threads to finish, then retry the processing
                                     */
                                    suppressNotificationForWaiting.Add(pair.Source.Id);
                                    // Blocks until the holder's finally block exits the monitor
                                    // after its item succeeds, is skipped or fails for good.
                                    Monitor.Enter(syncRoot);
                                }
                            }

                            // The lock is held here either through TryEnter or through Enter.
                            lockTaken = true;

                            options.WriteLogError(ex.ToString());
                            options.WriteLogError("Error uploading file, item={0} (SourceId={1}, SourceUrl={2})", pair.Source.DisplayName, pair.Source.Id, pair.Source.FileRef);
                            // With SkipAll or Cancel already chosen, no dialog is shown and the
                            // item falls through to be recorded as failed.
                            if (!isSkipOnError && !isCancelUpload)
                            {
                                var args = new FileUploadFailedEventArgs(pair.Source.FileLeafRef, ex);
                                // Example: A fails, takes the lock and shows a dialog; B fails,
                                // finds the lock taken, adds its id and waits. When A finishes, B
                                // gets the lock, finds its id, removes it and retries with the
                                // lock held. If B fails again, its id is gone, so B now shows a
                                // dialog.
                                if (!suppressNotificationForWaiting.Contains(pair.Source.Id))
                                {
                                    options.WriteLogError("Displaying dialog to the user.");
                                    RaiseFileUploadFailed(args);
                                }
                                else
                                {
                                    options.WriteLogError("Dialog has been suppressed by the wait queue.");
                                    suppressNotificationForWaiting.Remove(pair.Source.Id);
                                    args.Result = FileCopyFailedDialogResult.Retry;
                                }

                                options.WriteLogError("DialogResult={0}", args.Result);

                                // On Cancel the exception leaves the delegate, but EndAsync never
                                // calls EndInvoke, so it reaches the caller only through
                                // isCancelUpload and the exception thrown at the end of
                                // UploadAttachments; this item is not added to failedToUpload.
                                switch (args.Result)
                                {
                                    case FileCopyFailedDialogResult.Cancel:
                                        isCancelUpload = true;
                                        throw;

                                    // SkipAll leaves the switch, like any result other than Retry
                                    // or Cancel, and the item is recorded as failed below.
                                    case FileCopyFailedDialogResult.SkipAll:
                                        isSkipOnError = true;
                                        break; // Skipping this very item here

                                    case FileCopyFailedDialogResult.Retry:
                                        continue;    // Retry without releasing the lock (so no other items will ask for a dialog)
                                }

                                // Once cleared, items already waiting on the lock show their own
                                // dialog instead of retrying silently, unless SkipAll set
                                // isSkipOnError.
                                suppressNotificationForWaiting.Clear();
                            }

                            string fileUrl = string.Empty;
                            // Only failures whose exception carries FileUrlKey are recorded; both
                            // upload methods attach it to exceptions thrown inside their upload
                            // steps.
                            if (ex.Data.Contains(FileUrlKey))
                            {
                                fileUrl = ex.Data[FileUrlKey] as string;

                                lock (failedToUpload)
                                    failedToUpload.Add(new ItemsUploader.ItemUploadPairAndUrl() { ItemPair = pair, Url = fileUrl });
                            }
                            // The worker ends normally after a failure; the item just is not
                            // counted as processed.
                            return;
                        }
                    }
                }
                finally
                {
                    // Displaying the fancy progress bar
                    lock (syncRoot)
                        RaiseReportProgress();

                    // Releasing the lock
                    if (lockTaken)
                        Monitor.Exit(syncRoot);

                    // Order matters: progress is reported first (Monitor is reentrant, so this
                    // works while holding syncRoot), then syncRoot is released for a waiting
                    // failed worker, then the semaphore slot frees for the next item.
                    threadLimit.Release();
                }
            });

            // Only waits on the handles; exceptions left in the delegates are not rethrown here.
            EndAsync(asyncResults);

            options.WriteLogFull("Connections cache size: {0}", _connectionsCache.Count);
            // coll is a deferred Where query, so Count re-enumerates items.
            options.WriteLogFull("Items queued={0}, processed={1}, failed={2}", coll.Count(), ItemsProcessedThisRound, failedToUpload.Count);

            // Entries added after cancellation have an empty Url and are left out of the message,
            // but they are still deleted below.
            if (failedToUpload.Count > 0)
            {
                var msg = new StringBuilder();
                msg.AppendLine(Resource.StrAttachmentsNotUploaded);
                foreach (var item in failedToUpload.Where(p => !string.IsNullOrEmpty(p.Url)))
                    msg.AppendLine(item.Url);

                // The URL list is logged only when the user did not cancel.
                if (!isCancelUpload)
                    options.WriteLogError(true, msg.ToString().Trim(Environment.NewLine.ToCharArray()));

                // Target items whose documents failed, or were never uploaded because of
                // cancellation, are deleted from the target library.
                if (sourceList.Type == ListItemType.DocumentLibrary)
                {
                    options.WriteLogFull("Deleting list items that were failed to upload.");
                    for (int i = 0; i < failedToUpload.Count; i++)
                    {
                        failedToUpload[i].ItemPair.Target.DeleteObject();
                        // Batches deletes: the query runs when i is a multiple of RowLimit (i=0,
                        // RowLimit, 2*RowLimit, ...), and the final ExecuteQuery sends the
                        // remainder.
                        if (i % Globals.RowLimit == 0)
                            options.TargetSiteContext.ExecuteQuery();
                    }

                    options.TargetSiteContext.ExecuteQuery();
                    options.WriteLogFull("Deleted list items that were failed to upload.");
                }
            }

            if (isCancelUpload)
                throw new Exception(Resource.StrCancelledByUser);
        }

        /// <summary>
        /// Loads the file on the shared target context so its ServerRelativeUrl can be read.
        /// </summary>
        private void LoadFile(File file)
        {
            options.TargetSiteContext.Execute(() =>
            {
                options.TargetSiteContext.Load(file);
            });
        }

        #region Document

        /// <summary>
        /// Resolves the target file URL, then retries upload up to Globals.MaxAttempts times for
        /// RetriableContextException and WebException; any other exception is rethrown at once.
        /// Every rethrown exception carries the URL under FileUrlKey.
        /// </summary>
        private void UploadDocumentAttachmentAsync(ItemsUploader.ItemUploadPair item)
        {
            // An unknown null state (no value) proceeds; only a confirmed null server object skips
            // the item.
            if (item.Target.ServerObjectIsNull.HasValue)
            {
                if (item.Target.ServerObjectIsNull.Value)
                    return;
            }

            // FileCheckout and the failure report both need the server-relative URL.
            if (!item.Target.File.IsPropertyAvailable("ServerRelativeUrl"))
                LoadFile(item.Target.File);

            var targetFileUrl = item.Target.File.ServerRelativeUrl;

            // With no source file there is nothing to upload and the item counts as processed.
            if (item.Source.File != null)
            {
                for (int attempt = 0; attempt < Globals.MaxAttempts; attempt++)
                {
                    try
                    {
                        ContentTypeItem ct = null;
                        // The content type collection in vars is shared by all workers, so the
                        // lookup is serialized on vars.
                        lock(vars)
                            ct = vars.ListContentTypes.GetByName(item.Source.ContentTypeName);

                        // These content types are uploaded through XsnUploader.UploadFormData with
                        // the content type, instead of the plain file path.
                        if (ct != null && ct.ContentTypeId.StartsWith("0x010101" /* Document Set */))
                        {
                            XsnUploader.UploadFormData(options, vars, item.Source.File, ct, targetFileUrl);
                        }
                        else
                        {
                            UploadDocumentFile(item, targetFileUrl);
                        }
                    }
                    catch (RetriableContextException ex)
                    {
                        // Attempts 0 and 1 log the error and retry at once; later attempts sleep
                        // without logging, and the last attempt rethrows with the URL attached.
                        if (attempt < Globals.MaxAttempts - 1)
                        {
                            if (attempt >= 2)
                                Thread.Sleep(MinPauseBeforeNextRetry * attempt);
                            else
                            {
                                options.WriteLogFull(ex.ToString());
                                options.WriteLogFull("Error uploading [{0}]: {1}", attempt + 1, targetFileUrl);
                            }

                            continue;
                        }

                        options.WriteLogFull("Error uploading [{0}, final]: {1}", attempt + 1, targetFileUrl);
                        ex.Data.Add(FileUrlKey, targetFileUrl);
                        throw;
                    }
                    catch (WebException ex)
                    {
                        if (attempt < Globals.MaxAttempts - 1)
                        {
                            if (attempt >= 2)
                                Thread.Sleep(MinPauseBeforeNextRetry * attempt);
                            else
                            {
                                options.WriteLogFull(ex.ToString());
                                options.WriteLogFull("Error uploading [{0}]: {1}", attempt + 1, targetFileUrl);
                            }

                            continue;
                        }

                        options.WriteLogFull("Error uploading [{0}, final]: {1}", attempt + 1, targetFileUrl);
                        ex.Data.Add(FileUrlKey, targetFileUrl);
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other error is not retried.
                        ex.Data.Add(FileUrlKey, targetFileUrl);
                        throw;
                    }

                    // Reached only after a successful upload, ending the retry loop.
                    break;
                }
            }
        }

        /// <summary>
        /// Runs only when the target library has versioning. The file is fetched again through the
        /// given context because the passed File may belong to another context. CheckOut sits in an
        /// ExceptionHandlingScope with an empty catch, so a server error from it is absorbed inside
        /// the same request.
        /// </summary>
        private void FileCheckout(ClientContextEx context, File file)
        {
            if (enableVersioning)
            {
                // Needs file.ServerRelativeUrl to be loaded already, which
                // UploadDocumentAttachmentAsync ensures.
                file = context.Web.GetFileByServerRelativeUrl(file.ServerRelativeUrl);
                context.Execute(() =>
                {
                    var scope = new ExceptionHandlingScope(context);
                    using (scope.StartScope())
                    {
                        using (scope.StartTry())
                        {
                            file.CheckOut();
                        }

                        using (scope.StartCatch())
                        {
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Uses a pooled context. When version copying applies, it replays each non-current source
        /// version as check-out, upload with metadata and check-in. Then it does the same for the
        /// current content with the item's own dates, authors and comment.
        /// </summary>
        private void UploadDocumentFile(ItemsUploader.ItemUploadPair item, string targetFileUrl)
        {
            var context = options.TargetSiteContext;
            // TryDequeue overwrites context, so the initial assignment is never used; on an empty
            // pool a fresh clone is made.
            if (!_connectionsCache.TryDequeue(out context))
                context = options.TargetSiteContext.Clone();

            // Passed as isOverwriteCheckin, so only the first check-in for this file can become an
            // OverwriteCheckIn, and then only when it is a minor check-in.
            var firstFileVersion = true;
            try
            {
                // Needs copying enabled by the options and versioning on both source and target
                // lists.
                if (options.IsCopyFileVersions && sourceList.EnableVersioning && enableVersioning)
                {
                    foreach (var fileVersion in item.Source.FileVersionHistory.Where(v => !v.IsCurrentVersion))
                    {
                        FileCheckout(context, item.Target.File);

                        var metaInfo = new MetaInfoDictionary();
                        // Both timestamps take the version's Created value.
                        metaInfo.Add(MetaInfoProperty.TimeCreated, MetaInfoProperty.FromString(MetaInfoProperty.FromDateTime(fileVersion.Created)));
                        metaInfo.Add(MetaInfoProperty.TimeLastModified, MetaInfoProperty.FromString(MetaInfoProperty.FromDateTime(fileVersion.Created)));
                        // Author and editor metadata are set only when the version has a creator
                        // with a login name.
                        if (fileVersion.CreatedBy != null && fileVersion.CreatedBy.LoginName != null)
                        {
                            metaInfo.Add(MetaInfoProperty.Author, MetaInfoProperty.FromString(fileVersion.CreatedBy.DisplayName));
                            metaInfo.Add(MetaInfoProperty.ModifiedBy, MetaInfoProperty.FromString(fileVersion.CreatedBy.DisplayName));
                        }

                        fileVersion.File.UploadTo(context, targetFileUrl, false, options.LogFile, true, fileVersion.Comments, metaInfo);

                        FieldUserValue createdBy = null;
                        if (fileVersion.CreatedBy != null && fileVersion.CreatedBy.DisplayName != null)
                        {
                            // The creator's display name is mapped to a user on the target site
                            // through valueAdapter.
                            createdBy = (FieldUserValue)new UserValue(FieldUserValue.FromUser(fileVersion.CreatedBy.DisplayName)).ToTargetListValue(valueAdapter, KnownItemField.CreatedBy);
                        }

                        // isMajor is true only for major source versions when the source list has
                        // minor versions; without minor versions every replayed version checks in
                        // as minor, or as an overwrite when it is first.
                        CheckInDocumentFile(context, item.Target, fileVersion.Created, fileVersion.Created, createdBy, createdBy, fileVersion.Comments, fileVersion.IsMajorVersion && sourceList.EnableMinorVersions, firstFileVersion);
                        firstFileVersion = false;
                    }
                }

                FileCheckout(context, item.Target.File);
                var currentFileMetaInfo = new MetaInfoDictionary();
                currentFileMetaInfo.Add(MetaInfoProperty.TimeCreated, MetaInfoProperty.FromString(MetaInfoProperty.FromDateTime(item.Source.Created)));
                currentFileMetaInfo.Add(MetaInfoProperty.TimeLastModified, MetaInfoProperty.FromString(MetaInfoProperty.FromDateTime(item.Source.Modified)));
                item.Source.File.UploadTo(context, targetFileUrl, false, options.LogFile, true, item.Source.CheckInComment, currentFileMetaInfo);

                FieldUserValue createdByValue = null;
                // The author is used only when the field holds a UserValue; otherwise null is
                // passed and no user mapping is done.
                var createdByUser = item.Source.HasValue(KnownItemField.CreatedBy) && item.Source.GetValue(KnownItemField.CreatedBy) is UserValue
                                ? item.Source.GetValue<UserValue>(KnownItemField.CreatedBy)
                                : null;

                if (createdByUser != null)
                {
                    createdByValue = (FieldUserValue)createdByUser.ToTargetListValue(valueAdapter, KnownItemField.CreatedBy);
                }

                FieldUserValue modifiedByValue = null;
                var modifiedByUser = item.Source.HasValue(KnownItemField.ModifiedBy) && item.Source.GetValue(KnownItemField.ModifiedBy) is UserValue
                                ? item.Source.GetValue<UserValue>(KnownItemField.ModifiedBy)
                                : null;

                if (modifiedByUser != null)
                {
                    modifiedByValue = (FieldUserValue)modifiedByUser.ToTargetListValue(valueAdapter, KnownItemField.ModifiedBy);
                }

                // isMajor example with minor versions on: FileVersion "3.0" or empty gives a major
                // check-in, and "3.2" gives a minor one; with minor versions off it is always
                // false.
                CheckInDocumentFile(context, item.Target, item.Source.Created, item.Source.Modified, createdByValue, modifiedByValue, item.Source.CheckInComment,
                    sourceList.EnableMinorVersions && (string.IsNullOrEmpty(item.Source.File.FileVersion) || item.Source.File.FileVersion.EndsWith(".0")),
                    firstFileVersion);

            }
            finally
            {
                // The context goes back to the pool even when the upload fails, so later uploads
                // reuse it.
                _connectionsCache.Enqueue(context);
            }

        }

        #endregion

        #region Attachments

        /// <summary>
        /// Builds the target folder path, e.g. root "/sites/a/Lists/Tasks" and item 12 give
        /// "/sites/a/Lists/Tasks/Attachments/12". It creates the folder on another thread while
        /// reading the source attachments, then uploads each attachment with up to
        /// Globals.MaxAttempts tries on WebException.
        /// </summary>
        private void UploadListItemAttachmentsAsync(ItemsUploader.ItemUploadPair item)
        {
            var folderPath = vars.TargetList.RootFolder.ServerRelativeUrl.TrimEnd('/') + "/Attachments/" + item.Target.Id;
            // CSOM is used for server major version 15 or higher, and the Lists web service below
            // that; both return their error instead of throwing.
            Func<Exception> action =
                () =>
                    (options.TargetSiteContext.ServerVersion.Major >= 15
                        ? CreateAttachmentFolderCsomAsync(item.Target)
                        : CreateAttachmentFolderAsync(item.Target));

            var ar = action.BeginInvoke(null, null);
            try
            {
                FileItem[] atts = item.Source.Attachments;

                // Wait for folder creation to complete
                ar.AsyncWaitHandle.WaitOne();
                // EndInvoke returns the delegate's Exception result; an exception thrown inside
                // the delegate is rethrown here instead.
                var error = action.EndInvoke(ar);

                // Cannot acquire a mutex here, as attachments upload removes all current items
                if (error != null)
                    throw error;

                foreach (var attachment in atts)
                {
                    // Checked only when the size is known; this exception gets the folder path
                    // from the outer catch.
                    if (attachment.IsSizeSet && attachment.Size > 262144000 /*250MB*/)
                        throw new InvalidOperationException("You cannot upload an attachment larger than 250MB.");


                    // WebException is retried at once without a pause, and the final attempt
                    // rethrows with the full attachment URL; other exceptions are not retried.
                    for (int attempt = 0; attempt < Globals.MaxAttempts; attempt++)
                    {
                        try
                        {
                            attachment.UploadTo(options.TargetSiteContext, folderPath, true);
                            break;
                        }
                        catch (WebException ex)
                        {
                            if (attempt == Globals.MaxAttempts - 1)
                            {
                                ex.Data.Add(FileUrlKey, folderPath.TrimEnd('/') + "/" + attachment.FileName);
                                throw;
                            }
                        }
                        catch (Exception ex)
                        {
                            ex.Data.Add(FileUrlKey, folderPath.TrimEnd('/') + "/" + attachment.FileName);
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Checking first avoids Data.Add throwing on a duplicate key; errors from folder
                // creation or the size check get the folder path.
                if (!ex.Data.Keys.OfType<string>().Any(k => k == FileUrlKey))
                    ex.Data.Add(FileUrlKey, folderPath);
                throw;
            }
        }

        /// <summary>
        /// For older servers: adding and then deleting a small placeholder attachment through the
        /// Lists web service makes the server create the item's attachment folder. Only
        /// SoapException is returned; any other exception propagates through EndInvoke into the
        /// caller's catch.
        /// </summary>
        private Exception CreateAttachmentFolderAsync(Microsoft.SharePoint.Client.ListItem targetItem)
        {
            // Create temporary attachment file to create attachment folder, and delete this file right after folder created
            using (var ws = new ListsWebService(options.TargetSiteContext))
            {
                const string filename = "fake_attachment.txt";
                try
                {
                    // Built from the web's server-relative URL and made absolute for
                    // DeleteAttachment.
                    var absoluteTargetListUrl = Helpers.GetAbsoluteUrlUsingContext(options.TargetSiteContext, options.TargetSiteContext.Web.ServerRelativeUrl);
                    var fullName = ws.AddAttachment(vars.TargetList.Title, targetItem.Id, filename, Encoding.ASCII.GetBytes("fake"));
                    // Joins the two parts with exactly one slash by trimming both sides.
                    fullName = absoluteTargetListUrl.TrimEnd('/') + '/' + fullName.TrimStart('/');
                    ws.DeleteAttachment(vars.TargetList.Title, targetItem.Id, fullName);
                }
                catch (SoapException ex)
                {
                    options.WriteLogError("Could not create attachments folder, " + ex.GetErrorText());
                    return ex;
                }
            }
            return null;
        }

        /// <summary>
        /// Reloads the item's attachments. The placeholder add and delete, sent in one batch, run
        /// only when the item has no attachments yet, since otherwise the folder already exists.
        /// Any exception is logged and returned.
        /// </summary>
        private Exception CreateAttachmentFolderCsomAsync(Microsoft.SharePoint.Client.ListItem targetItem)
        {
            Attachment attach = null;
            try
            {
                // Refresh targetItem attachments
                Microsoft.SharePoint.Client.ListItem returnItem = null;
                options.TargetSiteContext.Execute(() =>
                {
                    returnItem = targetItem.ParentList.GetItemById(targetItem.Id);
                    options.TargetSiteContext.Load(returnItem.AttachmentFiles);
                });

                // need to add at least one fake attachment for creating 'Attachments' folder
                if (returnItem.AttachmentFiles.Count == 0)
                {
                    using (var ms = new System.IO.MemoryStream(Encoding.UTF8.GetBytes("fake")))
                    {
                        options.TargetSiteContext.Execute(() =>
                        {
                            // Rewinds the stream so the content is read from its start every time
                            // this lambda runs.
                            ms.Position = 0;
                            returnItem = targetItem.ParentList.GetItemById(targetItem.Id);
                            var attCreationInfo = new AttachmentCreationInformation();
                            attCreationInfo.FileName = "fake_attachment.txt";
                            attCreationInfo.ContentStream = ms;
                            attach = returnItem.AttachmentFiles.Add(attCreationInfo);
                            returnItem.Update();

                            // The delete is queued in the same request right after the add, so the
                            // placeholder does not remain.
                            attach.DeleteObject();
                        });
                    }
                }
            }
            catch (Exception exc)
            {
                options.WriteLogFull(exc.ToString());
                return exc;
            }
            return null;
        }

        #endregion

        private void PublishDocumentFile(File file, string comment)
        {
            options.TargetSiteContext.Execute(() =>
            {
                file.Publish(comment);
            });
        }

        /// <summary>
        /// Reloads the item on the given context and checks the file in only if it is checked out.
        /// After that check-in it may rewrite the modified date and user, with the static lock
        /// taken when the comment below requires it.
        /// </summary>
        private void CheckInDocumentFile(ClientContextEx context, Microsoft.SharePoint.Client.ListItem item, DateTime dateCreated, DateTime dateModified, FieldUserValue createdBy, FieldUserValue modifiedBy, string comment, bool isMajor, bool isOverwriteCheckin)
        {
            bool lockTaken = false;
            try
            {
                /* Lock requirements:
                   1. modifiedMyUpdater.UpdateModifiedBy changes the item history -> cannot perform in parallel with anything changing the list item
                   2. When mimicing SPO versioning, "CheckIn" and "modifiedMyUpdater.UpdateModifiedBy" both require enableVersioning, otherwise we will encounter "version not found" exception. Needs to be guarded with lock
                 */

                if (sourceList.EnableMinorVersions && IsUpdateOverwriteVersionEnabled)
                {
                    Monitor.Enter(_syncRoot);
                    lockTaken = true;
                }

                List list = null;
                Microsoft.SharePoint.Client.ListItem listItem = null;
                context.Execute(() =>
                {
                    list = context.Web.Lists.GetById(vars.TargetList.Id);
                    listItem = list.GetItemById(item.Id);
                    context.Load(listItem, l => l.Id);

                    context.Load(listItem.File, f => f.CheckOutType);
                });

                bool wasCheckedIn = false;
                context.Execute(() =>
                {
                    if (listItem.File.CheckOutType != CheckOutType.None)
                    {
                        // Major gives MajorCheckIn, minor on the first check-in gives
                        // OverwriteCheckIn, and other minor check-ins give MinorCheckIn.
                        CheckinType checkInType = isMajor ? CheckinType.MajorCheckIn : CheckinType.MinorCheckIn;
                        if (!isMajor && isOverwriteCheckin)
                        {
                            checkInType = CheckinType.OverwriteCheckIn;
                        }
                        listItem.File.CheckIn(comment, checkInType);
                        wasCheckedIn = true;

                        // The item is queued for reloading in the same request as the check-in.
                        listItem = context.Web.Lists.GetById(vars.TargetList.Id).GetItemById(item.Id);
                        context.Load(listItem);
                    }
                });

                // Runs only when a user is given, this call performed a check-in and updates are
                // still enabled.
                if (modifiedBy != null & wasCheckedIn && IsUpdateOverwriteVersionEnabled)
                {
                    try
                    {
                        modifiedMyUpdater.UpdateModifiedBy(item.Id, dateModified, modifiedBy);
                    }
                    catch (Exception exc)
                    {
                        logger.Error(exc,"Could not update modified by");
                        // The first failure turns updates off for this instance, so later
                        // check-ins skip both the update and the static lock.
                        IsUpdateOverwriteVersionEnabled = false;
                    }
                }
            }
            catch (ServerException ex)
            {
                // Logs the server error code and type, then rethrows; the lock is still released
                // in finally.
                options.WriteLogFull("{0}, code={1}, exception={2}", ex.GetType().FullName, ex.ServerErrorCode, ex.ServerErrorTypeName);
                throw;
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_syncRoot);
            }
        }

        #region Async

        /// <summary>
        /// Enumerates coll once, eagerly, and queues each item through delegate BeginInvoke on the
        /// thread pool; no throttling is applied here.
        /// </summary>
        private IEnumerable<IAsyncResult> BeginAsync(IEnumerable<ItemsUploader.ItemUploadPair> coll, Action<ItemsUploader.ItemUploadPair> actionToDo)
        {
            var asyncResults = new List<IAsyncResult>();
            foreach (var item in coll)
                asyncResults.Add(actionToDo.BeginInvoke(item, null, null));
            return asyncResults;
        }

        /// <summary>
        /// Waits on each handle still running but never calls EndInvoke, so delegate exceptions are
        /// not observed here.
        /// </summary>
        private void EndAsync(IEnumerable<IAsyncResult> coll)
        {
            options.WriteLogFull("Waiting for async operation completion.");
            foreach (var ar in coll)
                if (!ar.IsCompleted)
                    ar.AsyncWaitHandle.WaitOne();
            options.WriteLogFull("Async operation has been completed.");
        }
    }

    #endregion
}
