using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarePoint.WorkflowManagement.Lists;

namespace HarePoint.WorkflowMigrator.FilesUploadWizard
{
    /// <summary>
    /// The files and folders under a local folder, each folder before its content; files named as versions
    /// of another file (by the renaming rule) are given as that file's versions.
    /// </summary>
    public class LocalFilesSource : IEnumerable<LocalFileOrFolder>
    {
        private readonly DirectoryInfo _root;
        private List<LocalFileOrFolder> _items;

        public LocalFilesSource(string folder, VersionRenamingRule versionRenamingRule)
        {
            if (string.IsNullOrEmpty(folder)) throw new ArgumentNullException(nameof(folder));

            _root = new DirectoryInfo(folder);
            VersionRenamingRule = versionRenamingRule;
        }

        /// <summary>Gets the rule that recognizes version files.</summary>
        public VersionRenamingRule VersionRenamingRule { get; private set; }

        /// <summary>Gets the number of files and folders to upload.</summary>
        public int? FilesCount
        {
            get { return GetItems().Count; }
        }

        public IEnumerator<LocalFileOrFolder> GetEnumerator()
        {
            return GetItems().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private List<LocalFileOrFolder> GetItems()
        {
            if (_items == null)
            {
                var items = new List<LocalFileOrFolder>();
                AddFolder(_root, string.Empty, items);
                _items = items;
            }

            return _items;
        }

        private void AddFolder(DirectoryInfo folder, string relativeUrl, List<LocalFileOrFolder> items)
        {
            var files = folder.GetFiles().OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToArray();
            var names = new HashSet<string>(files.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
            var versions = new Dictionary<string, List<Tuple<int, int, FileInfo>>>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                if (VersionRenamingRule == null || !VersionRenamingRule.HasVersion(file.Name))
                    continue;

                VersionRenamingRule.ParseVersionFromFilename(file.Name, out string originalName, out int major, out int minor);
                if (!names.Contains(originalName))
                    continue;

                if (!versions.ContainsKey(originalName))
                    versions.Add(originalName, new List<Tuple<int, int, FileInfo>>());
                versions[originalName].Add(Tuple.Create(major, minor, file));
            }

            var versionFiles = new HashSet<string>(versions.Values.SelectMany(v => v).Select(v => v.Item3.Name), StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                if (versionFiles.Contains(file.Name))
                    continue;

                var fileVersions = versions.ContainsKey(file.Name)
                    ? versions[file.Name].OrderBy(v => v.Item1).ThenBy(v => v.Item2).Select(v => v.Item3)
                    : Enumerable.Empty<FileInfo>();
                items.Add(new LocalFileOrFolder(relativeUrl + file.Name, file, fileVersions));
            }

            foreach (var subFolder in folder.GetDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
            {
                var subFolderUrl = relativeUrl + subFolder.Name;
                items.Add(new LocalFileOrFolder(subFolderUrl, subFolder));
                AddFolder(subFolder, subFolderUrl + "/", items);
            }
        }
    }
}
