// Stand-in for WiX's DTF cabinet library (Microsoft.Deployment.Compression.Cab): the cabinet writer (one uncompressed folder). Not the real product.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.Deployment.Compression.Cab
{
    /// <summary>
    /// A cabinet archive file.
    /// </summary>
    public class CabInfo
    {
        private const ushort AttributeNameIsUtf = 0x80;
        private const ushort AttributeArchive = 0x20;
        private const int MaxBlockSize = 32768;

        private readonly string _path;

        public CabInfo(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Writes the cabinet of the files <paramref name="sourceFileNames"/> (in <paramref name="sourceDirectory"/>,
        /// when given), named <paramref name="fileNames"/> in it, stored uncompressed in one folder.
        /// </summary>
        public void PackFiles(string sourceDirectory, IList<string> sourceFileNames, IList<string> fileNames)
        {
            var sources = sourceFileNames
                .Select(f => sourceDirectory != null ? Path.Combine(sourceDirectory, f) : f)
                .ToList();
            var contents = sources.Select(File.ReadAllBytes).ToList();
            var data = new MemoryStream();
            foreach (var bytes in contents)
            {
                data.Write(bytes, 0, bytes.Length);
            }
            var content = data.ToArray();
            var blockCount = (content.Length + MaxBlockSize - 1) / MaxBlockSize;

            var names = fileNames.Select(f => Encoding.UTF8.GetBytes(f)).ToList();
            const int headerSize = 36;
            const int folderSize = 8;
            var filesOffset = headerSize + folderSize;
            var dataOffset = filesOffset + names.Sum(n => 16 + n.Length + 1);
            var totalSize = dataOffset + blockCount * 8 + content.Length;

            using (var writer = new BinaryWriter(File.Create(_path), Encoding.ASCII))
            {
                writer.Write(Encoding.ASCII.GetBytes("MSCF"));
                writer.Write(0u);
                writer.Write((uint)totalSize);
                writer.Write(0u);
                writer.Write((uint)filesOffset);
                writer.Write(0u);
                writer.Write((byte)3);
                writer.Write((byte)1);
                writer.Write((ushort)1);
                writer.Write((ushort)names.Count);
                writer.Write((ushort)0);
                writer.Write((ushort)0);
                writer.Write((ushort)0);

                writer.Write((uint)dataOffset);
                writer.Write((ushort)blockCount);
                writer.Write((ushort)0);

                uint offset = 0;
                for (int i = 0; i < names.Count; i++)
                {
                    var modified = File.GetLastWriteTime(sources[i]);
                    writer.Write((uint)contents[i].Length);
                    writer.Write(offset);
                    writer.Write((ushort)0);
                    writer.Write((ushort)(((modified.Year - 1980) << 9) | (modified.Month << 5) | modified.Day));
                    writer.Write((ushort)((modified.Hour << 11) | (modified.Minute << 5) | (modified.Second / 2)));
                    writer.Write((ushort)(AttributeArchive | AttributeNameIsUtf));
                    writer.Write(names[i]);
                    writer.Write((byte)0);
                    offset += (uint)contents[i].Length;
                }

                for (int position = 0; position < content.Length; position += MaxBlockSize)
                {
                    var length = Math.Min(MaxBlockSize, content.Length - position);
                    writer.Write(0u);
                    writer.Write((ushort)length);
                    writer.Write((ushort)length);
                    writer.Write(content, position, length);
                }
            }
        }
    }
}
