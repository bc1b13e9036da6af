using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using HarePoint.WorkflowManagement.Base;
using HarePoint.WorkflowManagement.Output;
using HarePoint.WorkflowMigrator.Common;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// Provides tools for saving document files to disk.
    /// </summary>
    public class ItemFilesDownloader
    {
        /// <summary>The semaphore.</summary>
        protected SemaphoreSlim _semaphore = new SemaphoreSlim(Globals.MaxThreads, Globals.MaxThreads);

        /// <summary>The async exception.</summary>
        protected Exception _asyncException;

        /// <summary>The synchronization root.</summary>
        protected object _syncRoot = new object();

        /// <summary>A value indicating whether download errors should be skipped.</summary>
        protected bool _isSkipDownloadErrors;

        /// <summary>The search pattern.</summary>
        private PatternSet _searchPattern;

        /// <summary>The document files processed.</summary>
        protected int _documentFilesProcessed;

        /// <summary>
        /// Occurs when download of a file failed.
        /// </summary>
        public event EventHandler<FileUploadFailedEventArgs> FileDownloadFailed;

        /// <summary>
        /// Occurs when progress should be reported.
        /// </summary>
        public event EventHandler<UpdateProgressEventArgs> ReportProgress;

        /// <summary>
        /// Occurs when an item is ready for processing.
        /// </summary>
        public event EventHandler<ItemProcessedEventArgs> ItemProcessed;

        /// <summary>
        /// Gets or sets an option to make this item save all document versions along with current version.
        /// </summary>
        public SaveDocumentHistoryOption SaveHistory { get; set; }

        /// <summary>
        /// Gets or sets a value indicating what to do when a file in target folder already exists.
        /// Default value is <see cref="MigrationItemAlreadyExists.Cancel"/>.
        /// </summary>
        public MigrationItemAlreadyExists ExistingAction { get; set; } = MigrationItemAlreadyExists.Cancel;

        /// <summary>
        /// Gets or sets an object that generates suffixes for older versions when they are saved to disk.
        /// Default value is <see cref="CommonVersionRenamingRule"/>.
        /// </summary>
        public VersionRenamingRule VersionRenamingRule { get; set; } = new CommonVersionRenamingRule();

        /// <summary>
        /// Gets or sets a value indicating whether downloading should be cancelled.
        /// </summary>
        protected bool IsCancelled { get; set; }

        /// <summary>
        /// Gets or sets a search pattern that identifies files to save. Only source item files that match the search pattern will be saved.
        /// E.g. *.pdf;*.tif
        /// </summary>
        public string SearchPattern
        {
            get
            {
                if (this._searchPattern == null)
                {
                    return string.Empty;
                }

                return this._searchPattern.ToString();
            }

            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    this._searchPattern = null;
                    return;
                }

                this._searchPattern = new PatternSet();

                var patterns = value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var pattern in patterns)
                {
                    this._searchPattern.Add(pattern.Trim(), false);
                }
            }
        }

        /// <summary>
        /// Saves document library items to disk.
        /// </summary>
        /// <param name="list">A list that serves as a document library.</param>
        /// <param name="sourceFolder">
        /// A relative URL of the folder to save. Root folder is assumed if this parameter is empty.
        /// </param>
        /// <param name="targetFolder">A full path on the disk to save files in.</param>
        public void SaveItems(ListItem list, string sourceFolder, string targetFolder)
        {
            if (list == null)
            {
                throw new ArgumentNullException(nameof(list));
            }

            if (string.IsNullOrWhiteSpace(targetFolder))
            {
                throw new ArgumentNullException(nameof(targetFolder));
            }

            if (this.VersionRenamingRule == null)
            {
                throw new InvalidOperationException("VersionRenamingRule cannot be null.");
            }

            if (!Directory.Exists(targetFolder))
            {
                Directory.CreateDirectory(targetFolder);
            }

            if (this.IsCancelled)
            {
                return;
            }

            this._isSkipDownloadErrors = false;

            DateTime lastReportTime = DateTime.UtcNow;

            // Processed files
            int filesDone = 0;

            this._asyncException = null;

            string listRelativeUrl = HttpUtility.UrlDecode(list.ServerRelativeUrl);
            if (!listRelativeUrl.EndsWith("/"))
            {
                listRelativeUrl += "/";
            }

            string relativeFolderPath = sourceFolder;
            string folderCaml = string.Empty;
            if (!string.IsNullOrEmpty(relativeFolderPath))
            {
                relativeFolderPath = HttpUtility.UrlDecode(relativeFolderPath);
                relativeFolderPath = relativeFolderPath.Trim('/', '\\');
                relativeFolderPath = relativeFolderPath.Replace('\\', '/');

                relativeFolderPath += "/";
                
                folderCaml = listRelativeUrl + relativeFolderPath.TrimStart('/');
            }

            foreach (Item item in list.GetItemsFromFolderList(new[] { folderCaml }))
            {
                if (this.IsCancelled)
                {
                    break;
                }

                string realtiveFilePath = item.FileRef;
                if (realtiveFilePath.StartsWith(listRelativeUrl, StringComparison.OrdinalIgnoreCase) && realtiveFilePath.Length > listRelativeUrl.Length)
                {
                    realtiveFilePath = realtiveFilePath.Substring(listRelativeUrl.Length);
                }

                // These paths have slashes while the OS uses backslashes.
                realtiveFilePath = realtiveFilePath.Replace('/', Path.DirectorySeparatorChar);

                string localFile = StringUtils.CombinePath(targetFolder, realtiveFilePath);
                if (!Directory.Exists(Path.GetDirectoryName(localFile)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(localFile));
                }

                if (item.File != null)
                {
                    // Checking file extension
                    if (this._searchPattern != null && !this._searchPattern.Satisfied(localFile))
                    {
                        continue;
                    }

                    this._documentFilesProcessed++;
                    if (this.RaiseItemProcessed(this._documentFilesProcessed))
                    {
                        this.IsCancelled = true;
                    }

                    // Document is saved like a conventional file
                    this.WriteToFileAsync(new FileStreamSource(item.File), localFile);

                    // Now history: if enabled, each version is also saved with additional name
                    if (this.SaveHistory >= SaveDocumentHistoryOption.SaveMajorVersions)
                    {
                        foreach (ItemFileVersion version in item.FileVersionHistory)
                        {
                            if (version.IsMajorVersion || this.SaveHistory == SaveDocumentHistoryOption.SaveMajorAndMinorVersions)
                            {
                                string historyFileName = Path.GetFileNameWithoutExtension(localFile) + this.VersionRenamingRule.GetString(version) + Path.GetExtension(localFile);
                                string historyFile = Path.GetDirectoryName(localFile).TrimEnd('/') + "/" + historyFileName;
                                this.WriteToFileAsync(new VersionStreamSource(version), historyFile);
                            }
                        }
                    }
                }
                else if (item.FileSystemObjectType == FileSystemObjectType.Folder && !Directory.Exists(localFile))
                {
                    Directory.CreateDirectory(localFile);
                }

                if ((DateTime.UtcNow - lastReportTime).TotalSeconds > 2)
                {
                    int pct;
                    if (list.ItemCount == 0)
                    {
                        pct = 100;
                    }
                    else
                    {
                        pct = filesDone * 100 / list.ItemCount;
                    }

                    if (pct >= 100)
                    {
                        pct = 99;
                    }

                    this.RaiseReportProgress(pct);
                }

                filesDone++;
            }

            while (this._semaphore.CurrentCount != Globals.MaxThreads)
            {
                Thread.Sleep(1000);
            }

            this.RaiseReportProgress(100);
        }

        /// <summary>
        /// Raises FileDownloadFailed event.
        /// </summary>
        /// <param name="args">Event parameters.</param>
        protected void RaiseFileDownloadFailed(FileUploadFailedEventArgs args)
        {
            if (this.FileDownloadFailed != null)
            {
                this.FileDownloadFailed(this, args);
            }
        }

        /// <summary>
        /// Raises ReportProgress event.
        /// </summary>
        /// <param name="percentDone">Percent done to report.</param>
        protected void RaiseReportProgress(int percentDone)
        {
            if (percentDone < 0)
            {
                percentDone = 0;
            }

            if (percentDone > 100)
            {
                percentDone = 100;
            }

            if (this.ReportProgress != null)
            {
                this.ReportProgress(this, new UpdateProgressEventArgs(percentDone));
            }
        }

        private static void WriteToFile(IFileStreamSource file, string filename, ManualResetEventSlim fileCreatedEvent)
        {
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }

            if (string.IsNullOrWhiteSpace(filename))
            {
                throw new ArgumentNullException(nameof(filename));
            }

            if (fileCreatedEvent == null)
            {
                throw new ArgumentNullException(nameof(fileCreatedEvent));
            }

            using (FileStream fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fileCreatedEvent.Set();

                using (Stream sourceStream = file.GetStream())
                {
                    sourceStream.CopyTo(fileStream);
                }
            }
        }

        private static void WriteToFileRetriable(IFileStreamSource file, string filename, ManualResetEventSlim evt)
        {
            for (int attempt = 0; attempt < Globals.MaxAttempts; attempt++)
            {
                try
                {
                    WriteToFile(file, filename, evt);
                }
                catch (System.Net.WebException)
                {
                    if (attempt == Globals.MaxAttempts - 1)
                    {
                        // unable to retry any longer
                        throw;
                    }

                    // ongoing download error, sleep for a moment
                    Thread.Sleep(attempt * 3000);

                    // and retry after sleep
                    continue;
                }
                catch (IOException)
                {
                    if (attempt == Globals.MaxAttempts - 1)
                    {
                        // unable to retry any longer
                        throw;
                    }

                    // ongoing download error, sleep for a moment
                    Thread.Sleep(attempt * 3000);

                    // and retry after sleep
                    continue;
                }

                // if we are still here then the download is complete, break loop
                break;
            }
        }

        private string Rename(string filename)
        {
            string folder = StringUtils.GetFolderName(filename);
            string noext = Path.GetFileNameWithoutExtension(filename);

            // What files exist?
            var files = new HashSet<string>();
            foreach (string sourceFile in Directory.GetFiles(folder, noext + "*"))
            {
                files.Add(Path.GetFileNameWithoutExtension(sourceFile));
            }

            string folder2 = folder.TrimEnd(Path.DirectorySeparatorChar);
            char sep = Path.DirectorySeparatorChar;
            string newName = StringUtils.AppendNumericSuffix(noext, files);
            string result = folder2 + sep + newName + Path.GetExtension(filename);

            return result;
        }

        private void WriteToFileAsync(IFileStreamSource file, string filename)
        {
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }

            if (string.IsNullOrWhiteSpace(filename))
            {
                throw new ArgumentNullException(nameof(filename));
            }

            if (System.IO.File.Exists(filename))
            {
                switch (this.ExistingAction)
                {
                    case MigrationItemAlreadyExists.Overwrite:
                        break;

                    case MigrationItemAlreadyExists.Cancel:
                        return;

                    case MigrationItemAlreadyExists.OverwriteIfNewer:
                        FileInfo dest = new FileInfo(filename);
                        if (dest.LastWriteTime >= file.Modified)
                        {
                            return;
                        }

                        break;

                    case MigrationItemAlreadyExists.Rename:
                        filename = this.Rename(filename);
                        break;
                }
            }

            this._semaphore.Wait();
            if (this._asyncException != null)
            {
                this._semaphore.Release();
                throw this._asyncException;
            }

            ManualResetEventSlim fileCreatedEvent = new ManualResetEventSlim(initialState: false);

            Task task = new Task(() =>
            {
                bool isLocked = false;
                try
                {
                    while (true)
                    {
                        try
                        {
                            WriteToFileRetriable(file, filename, fileCreatedEvent);
                            return;
                        }
                        catch (Exception exception)
                        {
                            // Locking to assure mutual exclusion between threads while
                            // handling an error; otherwise two different file errors might
                            // lead to a mess.
                            if (!isLocked)
                            {
                                Monitor.Enter(this._syncRoot);
                                isLocked = true;
                            }

                            // One of other threads might have already encountered an unhandled error
                            if (this._asyncException != null)
                            {
                                return;
                            }

                            if (!this._isSkipDownloadErrors)
                            {
                                FileUploadFailedEventArgs failedArgs = new FileUploadFailedEventArgs(filename, exception);
                                this.RaiseFileDownloadFailed(failedArgs);
                                switch (failedArgs.Result)
                                {
                                    case FileCopyFailedDialogResult.Retry:
                                        // try again
                                        continue;

                                    case FileCopyFailedDialogResult.SkipAll:
                                        this._isSkipDownloadErrors = true;
                                        break;

                                    case FileCopyFailedDialogResult.Cancel:
                                        // atomic copy, in order to have only one error
                                        Interlocked.CompareExchange(ref this._asyncException, exception, null);
                                        break;
                                }
                            }

                            // Returning in the end of catch block to assure Monitor.Exit()
                            // in finally block
                            return;
                        }
                    }
                }
                finally
                {
                    if (isLocked)
                    {
                        Monitor.Exit(this._syncRoot);
                    }

                    // Release the caller even when the file could not be created.
                    fileCreatedEvent.Set();

                    this._semaphore.Release();
                }
            });

            task.Start();

            // Waiting for an indication that the stream has been captured by a task
            // so we can dispose it safely in the calling code.
            fileCreatedEvent.Wait();
        }

        /// <summary>
        /// Raises ItemProcessed event.
        /// </summary>
        /// <param name="filesSaved">How many files were saved so far.</param>
        /// <returns><c>True</c> if the operation should be cancelled.</returns>
        private bool RaiseItemProcessed(int filesSaved)
        {
            ItemProcessedEventArgs args = new ItemProcessedEventArgs(filesSaved);
            if (this.ItemProcessed != null)
            {
                this.ItemProcessed(this, args);
            }

            return args.StopProcessing;
        }

        /// <summary>
        /// Helper class, encapsulates a stream to be written to a local file.
        /// </summary>
        protected class FileStreamSource : IFileStreamSource
        {
            /// <summary>A file item over SharePoint API.</summary>
            protected readonly FileItem _file;

            public FileStreamSource(FileItem file)
            {
                if (file == null)
                {
                    throw new ArgumentNullException(nameof(file));
                }

                this._file = file;
            }

            public DateTime Modified => this._file.TimeLastModified;

            public Stream GetStream()
            {
                return this._file.GetContentReadStream();
            }
        }

        /// <summary>
        /// Helper class, encapsulates a stream to be written to a local file.
        /// </summary>
        protected class VersionStreamSource : IFileStreamSource
        {
            /// <summary>A file item over SharePoint API.</summary>
            protected readonly ItemFileVersion _file;

            public VersionStreamSource(ItemFileVersion file)
            {
                this._file = file;
            }

            public DateTime Modified => this._file.Created;

            public Stream GetStream()
            {
                return this._file.File.GetContentReadStream();
            }
        }

        /// <summary>
        /// An object hat encapsulates a stream to be written to a local file.
        /// </summary>
        protected interface IFileStreamSource
        {
            Stream GetStream();

            DateTime Modified { get; }
        }
    }
}
