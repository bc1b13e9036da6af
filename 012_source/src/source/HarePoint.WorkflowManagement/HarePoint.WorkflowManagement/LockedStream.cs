using System;
using System.IO;
using Ionic.Zip;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// Reads package entries from several threads: a <see cref="ZipFile"/> reads all entries through one archive
    /// stream, so an entry is read out while the package is locked.
    /// </summary>
    public static class LockedStream
    {
        /// <summary>
        /// Returns the content of an entry as a stream of its own (a temporary file deleted when the stream is closed),
        /// read while <paramref name="zip"/> is locked.
        /// </summary>
        public static Stream GetLocked(ZipEntry entry, ZipFile zip)
        {
            if (entry == null) throw new ArgumentNullException("entry");
            if (zip == null) throw new ArgumentNullException("zip");

            var copy = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None,
                4096, FileOptions.DeleteOnClose);
            lock (zip)
            {
                using (var reader = entry.OpenReader())
                {
                    reader.CopyTo(copy);
                }
            }

            copy.Position = 0;
            return copy;
        }
    }
}
