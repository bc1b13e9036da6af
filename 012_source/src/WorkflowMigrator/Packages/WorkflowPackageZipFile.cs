using System.IO;
using Ionic.Zip;

namespace HarePoint.WorkflowManagement.Legacy
{
    /// <summary>
    /// Represents a file inside of a zip-file migration package.
    /// </summary>
    /// <remarks>
    /// This class is not thread-safe.
    /// </remarks>
    internal class WorkflowPackageFileZip : WorkflowPackageFile
    {
        private ZipEntry _entry;

        internal WorkflowPackageFileZip(ZipEntry e)
            : base(e.FileName)
        {
            _entry = e;
        }

        public override Stream GetReadStream()
        {
            MemoryStream ms = new MemoryStream();
            _entry.Extract(ms);
            ms.Position = 0;
            return ms;
        }
    }
}
