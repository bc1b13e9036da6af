/*
 * Turns a local file source into a sequence of Items for upload. Each file or folder is mapped to
 * a URL under the target folder and wrapped in a FileItemInfo. Files that have version copies get
 * a version history whose numbers are encoded as major × 512 + minor.
 */
using HarePoint.WorkflowManagement.Base;
using HarePoint.WorkflowManagement.Enumerations;
using HarePoint.WorkflowManagement.Lists;
using HarePoint.WorkflowMigrator;
using HarePoint.WorkflowMigrator.FilesUploadWizard;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// Представляет источник документов для миграции,
    /// хранимый в локальной файловой системе Windows.
    /// </summary>
    public class FileItemSource : IDocumentItemSource
    {
        #region Fields

        /// <summary>
        /// Источник локальных файлов и папок.
        /// </summary>
        protected LocalFilesSource _filesSource;

        /// <summary>
        /// URL папки, в которую будут загружаться документы.
        /// </summary>
        protected string _targetFolderUrl;

        #endregion

        #region Constructors

        /// <summary>
        /// Rejects a null source and a null or empty target URL.
        /// </summary>
        public FileItemSource(LocalFilesSource filesSource, string targetFolderUrl)
        {
            if (filesSource == null)
            {
                throw new ArgumentNullException("filesSource");
            }
            if (string.IsNullOrEmpty(targetFolderUrl))
            {
                throw new ArgumentNullException("targetFolderUrl");
            }
            _filesSource = filesSource;
            _targetFolderUrl = targetFolderUrl;
        }

        #endregion

        #region IDocumentItemSource Members

        /// <see cref="IDocumentItemSource.ItemCount"/>
        public int? ItemCount
        {
            // Comes straight from the source and may be null.
            get { return _filesSource.FilesCount; }
        }

        /// <see cref="IEnumerable.GetEnumerator"/>
        public IEnumerator<Item> GetEnumerator()
        {
            foreach(var file in _filesSource)
            {
                // Slashes are trimmed so exactly one joins the parts: "/Docs" plus "/a/b.txt/"
                // gives "/Docs/a/b.txt".
                var url = _targetFolderUrl + "/" + file.RelativeFilename.Trim('/');
                var fi = file.IsFolder ? new FileItemInfo(file.DirectoryInfo) : new FileItemInfo(file.FileInfo);
                if (!file.IsFolder)
                    new FileItem(fi);

                Item resultItem = new Item(url, fi);
                // Only files that have version copies get a version history.
                if (file.HasFileVersions)
                {
                    CopyVersionHistoryFromFileToItem(file, resultItem);
                }
                yield return resultItem;
            }
        }

        private void CopyVersionHistoryFromFileToItem(LocalFileOrFolder file, Item item)
        {            
            var versionHistory = new List<ItemFileVersion>();
            var versionRenamingRule = this._filesSource.VersionRenamingRule;
            // Starts at 1.0, so when the last file has no version in its name and no earlier
            // copies exist, it becomes 1.1.
            int major = 1, minor = 0;
            var fileVersions = file.FileVersions.ToArray();
            for (int i = 0; i < fileVersions.Length; i++)
            {
                FileInfo fileVersion = fileVersions[i];
                var isLast = i == fileVersions.Length - 1;
                if (!isLast)
                {
                    // Earlier copies always take their number from the file name.
                    versionRenamingRule.ParseVersionFromFilename(fileVersion.Name, out major, out minor);
                }
                else
                {
                    //последняя версия файла
                    if (versionRenamingRule.HasVersion(fileVersion.Name))
                    {
                        versionRenamingRule.ParseVersionFromFilename(fileVersion.Name, out major, out minor);
                    }
                    else
                    {
                        // A last copy without a version in its name becomes the next minor after
                        // the previous copy.
                        minor++;
                        // Minor numbers stop at 511, so 2.511 rolls over to 3.0.
                        if (minor > 511)
                        {
                            major++;
                            minor = 0;
                        }
                    }
                }

                // Example: version 2.3 is stored as 2 × 512 + 3 = 1027. No author or comment is
                // set, and isLast marks the current version.
                var versionInfo = new ItemFileVersion(new FileItem(new FileItemInfo(fileVersion)),
                                                      major * 512 + minor, (Microsoft.SharePoint.Client.User)null, (string)null,
                                                      isLast);
                versionHistory.Add(versionInfo);
            }

            // Replaces any history the item already had.
            item.FileVersionHistory = versionHistory;
        }

        #endregion

        /// <see cref="IEnumerable.GetEnumerator"/>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
