using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace HarePoint.WorkflowMigrator.FilesUploadWizard
{
    /// <summary>
    /// A local file or folder to upload, with the files that hold the earlier versions of the file.
    /// </summary>
    public class LocalFileOrFolder
    {
        public LocalFileOrFolder(string relativeFilename, DirectoryInfo folder)
        {
            RelativeFilename = relativeFilename;
            DirectoryInfo = folder;
            IsFolder = true;
            FileVersions = new FileInfo[0];
        }

        /// <param name="relativeFilename">The path relative to the uploaded folder, with slashes.</param>
        /// <param name="file">The current file.</param>
        /// <param name="versionFiles">The files of the earlier versions, oldest first.</param>
        public LocalFileOrFolder(string relativeFilename, FileInfo file, IEnumerable<FileInfo> versionFiles)
        {
            RelativeFilename = relativeFilename;
            FileInfo = file;
            IsFolder = false;
            var versions = versionFiles.ToList();
            HasFileVersions = versions.Count > 0;
            versions.Add(file);
            FileVersions = versions;
        }

        /// <summary>Gets the path relative to the uploaded folder, with slashes.</summary>
        public string RelativeFilename { get; private set; }

        public bool IsFolder { get; private set; }

        public FileInfo FileInfo { get; private set; }

        public DirectoryInfo DirectoryInfo { get; private set; }

        /// <summary>Gets whether there are files of earlier versions of this file.</summary>
        public bool HasFileVersions { get; private set; }

        /// <summary>Gets the version files, oldest first, ending with the current file.</summary>
        public IEnumerable<FileInfo> FileVersions { get; private set; }
    }
}
