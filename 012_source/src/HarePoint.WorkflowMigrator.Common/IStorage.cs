using System.IO;

namespace HarePoint.WorkflowMigrator.Common
{
    /// <summary>
    /// A package that migration items are saved into, file by file.
    /// </summary>
    public interface IStorage
    {
        /// <summary>
        /// Adds a file with the given path and content.
        /// </summary>
        void AddFile(string fileName, Stream fileContent);

        /// <summary>
        /// Returns whether a file with the given path has been added.
        /// </summary>
        bool HasFile(string filename);
    }
}
