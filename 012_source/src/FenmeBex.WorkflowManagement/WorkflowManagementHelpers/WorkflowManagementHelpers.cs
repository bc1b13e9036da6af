/*
 * Adds a zip-stream extension that starts a named entry and copies a stream into it in chunks
 * until a read returns zero bytes.
 */
namespace FenmeBex.WorkflowManagement
{
    using System;
    using System.IO;
    using FenmeBex.WorkflowMigrator.Common.Storage;
    using Ionic.Zip;

    public static class ZipOutputStreamExtension
    {
        public static ZipEntry AddEntry(this ZipOutputStream zip, string filename, Stream contentStream)
        {
            ZipEntry entry = zip.PutNextEntry(filename);

            Int64 totalSize = 0;
            // The buffer is 32 KB, or smaller for a seekable stream with less remaining: 10,000
            // bytes left gives a 10,000-byte buffer.
            Byte[] buffer = new Byte[contentStream.CanSeek ? Math.Min((Int32)(contentStream.Length - contentStream.Position), 32 * 1024) : 32 * 1024];
            Int32 size;
            do
            {
                size = contentStream.Read(buffer, 0, buffer.Length);

                zip.Write(buffer, 0, size);
                totalSize = totalSize + size;

            } while (size != 0);
            return entry;
        }
    }
}
