using System;
using System.IO;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement.Base
{
    /// <summary>
    /// A local file or folder to be uploaded into a library.
    /// </summary>
    public class FileItemInfo
    {
        public FileItemInfo(FileInfo file)
        {
            if (file == null) throw new ArgumentNullException(nameof(file));

            FileLeafRef = file.Name;
            DisplayName = Path.GetFileNameWithoutExtension(file.Name);
            FullPath = file.FullName;
            IsFolder = false;
            Size = file.Length;
            TimeCreated = file.CreationTime;
            TimeLastModified = file.LastWriteTime;
            Type = FileSystemObjectType.File;
        }

        public FileItemInfo(DirectoryInfo folder)
        {
            if (folder == null) throw new ArgumentNullException(nameof(folder));

            FileLeafRef = folder.Name;
            DisplayName = folder.Name;
            FullPath = folder.FullName;
            IsFolder = true;
            Size = 0;
            TimeCreated = folder.CreationTime;
            TimeLastModified = folder.LastWriteTime;
            Type = FileSystemObjectType.Folder;
        }

        public string DisplayName { get; private set; }

        public string FileLeafRef { get; private set; }

        public string FullPath { get; private set; }

        public bool IsFolder { get; private set; }

        public long Size { get; private set; }

        public DateTime TimeCreated { get; private set; }

        public DateTime TimeLastModified { get; private set; }

        public FileSystemObjectType Type { get; private set; }
    }
}
