// Stand-in for WiX's DTF cabinet library (Microsoft.Deployment.Compression.Cab): the cabinet reader (folders stored uncompressed or MSZIP-compressed). Not the real product.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Microsoft.Deployment.Compression.Cab
{
    /// <summary>
    /// Reads the files of a cabinet archive.
    /// </summary>
    public class CabEngine : IDisposable
    {
        private const ushort CompressionNone = 0;
        private const ushort CompressionMsZip = 1;
        private const ushort FlagPrevCabinet = 0x0001;
        private const ushort FlagNextCabinet = 0x0002;
        private const ushort FlagReservePresent = 0x0004;
        private const ushort AttributeNameIsUtf = 0x80;
        private const int MaxHistory = 32768;

        /// <summary>
        /// Returns the names of the files in the cabinet, in archive order.
        /// </summary>
        public IList<string> GetFiles(Stream stream)
        {
            return Read(stream).Select(f => f.Key).ToList();
        }

        /// <summary>
        /// Returns the content of the file <paramref name="path"/> of the cabinet, or null when it has none.
        /// </summary>
        public Stream Unpack(Stream stream, string path)
        {
            var file = Read(stream).FirstOrDefault(f => string.Equals(f.Key, path, StringComparison.OrdinalIgnoreCase));
            return file.Value != null ? new MemoryStream(file.Value, false) : null;
        }

        public void Dispose()
        {
        }

        private static List<KeyValuePair<string, byte[]>> Read(Stream stream)
        {
            stream.Position = 0;
            using (var reader = new BinaryReader(stream, Encoding.ASCII, true))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "MSCF")
                {
                    throw new InvalidDataException("The file is not a cabinet archive.");
                }

                reader.ReadBytes(12);
                var filesOffset = reader.ReadUInt32();
                reader.ReadBytes(6);
                var folderCount = reader.ReadUInt16();
                var fileCount = reader.ReadUInt16();
                var flags = reader.ReadUInt16();
                reader.ReadBytes(4);

                int folderReserve = 0, dataReserve = 0;
                if ((flags & FlagReservePresent) != 0)
                {
                    var headerReserve = reader.ReadUInt16();
                    folderReserve = reader.ReadByte();
                    dataReserve = reader.ReadByte();
                    reader.ReadBytes(headerReserve);
                }
                if ((flags & FlagPrevCabinet) != 0)
                {
                    ReadString(reader, false);
                    ReadString(reader, false);
                }
                if ((flags & FlagNextCabinet) != 0)
                {
                    ReadString(reader, false);
                    ReadString(reader, false);
                }

                var folderHeaders = new List<uint[]>();
                for (int i = 0; i < folderCount; i++)
                {
                    folderHeaders.Add(new uint[] { reader.ReadUInt32(), reader.ReadUInt16(), reader.ReadUInt16() });
                    reader.ReadBytes(folderReserve);
                }
                var folders = folderHeaders
                    .Select(h => ReadFolder(reader, h[0], (int)h[1], (ushort)h[2], dataReserve))
                    .ToList();

                stream.Position = filesOffset;
                var files = new List<KeyValuePair<string, byte[]>>();
                for (int i = 0; i < fileCount; i++)
                {
                    var size = reader.ReadUInt32();
                    var offset = reader.ReadUInt32();
                    var folderIndex = reader.ReadUInt16();
                    reader.ReadBytes(4);
                    var attributes = reader.ReadUInt16();
                    var name = ReadString(reader, (attributes & AttributeNameIsUtf) != 0);

                    var content = new byte[size];
                    Array.Copy(folders[folderIndex], offset, content, 0, size);
                    files.Add(new KeyValuePair<string, byte[]>(name, content));
                }
                return files;
            }
        }

        private static byte[] ReadFolder(BinaryReader reader, uint offset, int blockCount, ushort compression, int dataReserve)
        {
            var type = compression & 0x000F;
            if (type != CompressionNone && type != CompressionMsZip)
            {
                throw new NotSupportedException("Unsupported cabinet compression: " + type);
            }

            reader.BaseStream.Position = offset;
            var output = new MemoryStream();
            for (int i = 0; i < blockCount; i++)
            {
                reader.ReadUInt32();
                var compressedSize = reader.ReadUInt16();
                reader.ReadUInt16();
                reader.ReadBytes(dataReserve);
                var block = reader.ReadBytes(compressedSize);

                if (type == CompressionNone)
                {
                    output.Write(block, 0, block.Length);
                }
                else
                {
                    if (block.Length < 2 || block[0] != 'C' || block[1] != 'K')
                    {
                        throw new InvalidDataException("Invalid MSZIP block.");
                    }
                    Inflate(block, output);
                }
            }
            return output.ToArray();
        }

        /// <summary>
        /// Decodes an MSZIP block ("CK" and deflate data that may refer to the folder's previous 32 KB) onto the
        /// folder's output: the previous data goes first as a stored deflate block, so that the references reach it.
        /// </summary>
        private static void Inflate(byte[] block, MemoryStream output)
        {
            var history = (int)Math.Min(output.Length, MaxHistory);
            var input = new MemoryStream();
            input.WriteByte(0);
            input.Write(BitConverter.GetBytes((ushort)history), 0, 2);
            input.Write(BitConverter.GetBytes((ushort)~history), 0, 2);
            input.Write(output.GetBuffer(), (int)output.Length - history, history);
            input.Write(block, 2, block.Length - 2);
            input.Position = 0;

            var inflated = new MemoryStream();
            using (var deflate = new DeflateStream(input, CompressionMode.Decompress))
            {
                deflate.CopyTo(inflated);
            }
            output.Write(inflated.GetBuffer(), history, (int)inflated.Length - history);
        }

        private static string ReadString(BinaryReader reader, bool utf8)
        {
            var bytes = new List<byte>();
            byte b;
            while ((b = reader.ReadByte()) != 0)
            {
                bytes.Add(b);
            }
            return (utf8 ? Encoding.UTF8 : Encoding.GetEncoding(28591)).GetString(bytes.ToArray());
        }
    }
}
