/*
 * Writes named files into one shared zip output stream and checks whether a name has already been
 * written to it.
 */
namespace FenmeBex.WorkflowManagement.ZipPackage
{
    using System.IO;
    using HarePoint.WorkflowMigrator.Common;
    using Ionic.Zip;
    /// <summary>
    /// ZIP package file storage helper
    /// </summary>
    public class ZipFileStorage : IStorage
    {
        private ZipOutputStream _zipStream;

        public ZipFileStorage(ZipOutputStream zipStream)
        {
            _zipStream = zipStream;
        }

        public void AddFile(string fileName, Stream fileContent)
        {
            // This resolves to the AddEntry extension in the parent namespace, which starts a new
            // entry and copies the stream into it.
            this._zipStream.AddEntry(fileName, fileContent);
        }

        public bool HasFile(string filename)
        {
            return this._zipStream.ContainsEntry(filename);
        }
    }
}
