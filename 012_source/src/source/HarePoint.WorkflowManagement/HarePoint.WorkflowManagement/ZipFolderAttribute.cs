using System;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// Names the package folder the files of a collection property are saved in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ZipFolderAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ZipFolderAttribute"/> class.
        /// </summary>
        /// <param name="folderName">The folder name.</param>
        public ZipFolderAttribute(string folderName)
        {
            FolderName = folderName;
        }

        /// <summary>
        /// Gets the folder name.
        /// </summary>
        public string FolderName { get; private set; }
    }
}
