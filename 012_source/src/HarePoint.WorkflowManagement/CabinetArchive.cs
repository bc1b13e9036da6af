using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// Reads and writes Microsoft cabinet (CAB) archives, the container of InfoPath form templates (*.xsn):
    /// reads folders stored uncompressed or MSZIP-compressed, writes one uncompressed folder.
    /// </summary>
    internal static class CabinetArchive
    {
        private const ushort CompressionNone = 0;
        private const ushort CompressionMsZip = 1;
        private const ushort FlagPrevCabinet = 0x0001;
        private const ushort FlagNextCabinet = 0x0002;
        private const ushort FlagReservePresent = 0x0004;
        private const ushort AttributeNameIsUtf = 0x80;
        private const ushort AttributeArchive = 0x20;
        private const int MaxBlockSize = 32768;

        /// <summary>
        /// Returns the files of the cabinet (name and content), in archive order.
        /// </summary>
        public static List<KeyValuePair<string, byte[]>> Extract(byte[] cabinet)
        {
            using (var reader = new BinaryReader(new MemoryStream(cabinet)))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "MSCF")
                {
                    throw new InvalidDataException("The file is not a cabinet archive.");
                }

                reader.ReadUInt32();
                reader.ReadUInt32();
                reader.ReadUInt32();
                var filesOffset = reader.ReadUInt32();
                reader.ReadUInt32();
                reader.ReadUInt16();
                var folderCount = reader.ReadUInt16();
                var fileCount = reader.ReadUInt16();
                var flags = reader.ReadUInt16();
                reader.ReadUInt16();
                reader.ReadUInt16();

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
                    ReadString(reader);
                    ReadString(reader);
                }
                if ((flags & FlagNextCabinet) != 0)
                {
                    ReadString(reader);
                    ReadString(reader);
                }

                var folders = new List<byte[]>();
                var folderHeaders = new List<uint[]>();
                for (int i = 0; i < folderCount; i++)
                {
                    folderHeaders.Add(new uint[] { reader.ReadUInt32(), reader.ReadUInt16(), reader.ReadUInt16() });
                    reader.ReadBytes(folderReserve);
                }
                foreach (var header in folderHeaders)
                {
                    folders.Add(ReadFolder(reader, header[0], (int)header[1], (ushort)header[2], dataReserve));
                }

                reader.BaseStream.Position = filesOffset;
                var files = new List<KeyValuePair<string, byte[]>>();
                for (int i = 0; i < fileCount; i++)
                {
                    var size = reader.ReadUInt32();
                    var offset = reader.ReadUInt32();
                    var folderIndex = reader.ReadUInt16();
                    reader.ReadUInt16();
                    reader.ReadUInt16();
                    var attributes = reader.ReadUInt16();
                    var name = ReadString(reader, (attributes & AttributeNameIsUtf) != 0);

                    var content = new byte[size];
                    Buffer.BlockCopy(folders[folderIndex], (int)offset, content, 0, (int)size);
                    files.Add(new KeyValuePair<string, byte[]>(name, content));
                }
                return files;
            }
        }

        /// <summary>
        /// Builds a cabinet of the files, stored uncompressed in one folder.
        /// </summary>
        public static byte[] Create(IList<KeyValuePair<string, byte[]>> files)
        {
            var data = new MemoryStream();
            foreach (var file in files)
            {
                data.Write(file.Value, 0, file.Value.Length);
            }
            var content = data.ToArray();
            var blockCount = (content.Length + MaxBlockSize - 1) / MaxBlockSize;

            var names = new List<byte[]>();
            var fileEntriesSize = 0;
            foreach (var file in files)
            {
                var name = Encoding.UTF8.GetBytes(file.Key);
                names.Add(name);
                fileEntriesSize += 16 + name.Length + 1;
            }

            const int headerSize = 36;
            const int folderSize = 8;
            var filesOffset = headerSize + folderSize;
            var dataOffset = filesOffset + fileEntriesSize;
            var totalSize = dataOffset + blockCount * 8 + content.Length;

            var now = DateTime.Now;
            var date = (ushort)(((now.Year - 1980) << 9) | (now.Month << 5) | now.Day);
            var time = (ushort)((now.Hour << 11) | (now.Minute << 5) | (now.Second / 2));

            var output = new MemoryStream(totalSize);
            using (var writer = new BinaryWriter(output, Encoding.ASCII, true))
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
                writer.Write((ushort)files.Count);
                writer.Write((ushort)0);
                writer.Write((ushort)0);
                writer.Write((ushort)0);

                writer.Write((uint)dataOffset);
                writer.Write((ushort)blockCount);
                writer.Write(CompressionNone);

                uint offset = 0;
                for (int i = 0; i < files.Count; i++)
                {
                    writer.Write((uint)files[i].Value.Length);
                    writer.Write(offset);
                    writer.Write((ushort)0);
                    writer.Write(date);
                    writer.Write(time);
                    writer.Write((ushort)(AttributeArchive | AttributeNameIsUtf));
                    writer.Write(names[i]);
                    writer.Write((byte)0);
                    offset += (uint)files[i].Value.Length;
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
            return output.ToArray();
        }

        private static byte[] ReadFolder(BinaryReader reader, uint offset, int blockCount, ushort compression, int dataReserve)
        {
            var type = compression & 0x000F;
            if (type != CompressionNone && type != CompressionMsZip)
            {
                throw new NotSupportedException("Unsupported cabinet compression: " + type);
            }

            reader.BaseStream.Position = offset;
            var output = new List<byte>();
            for (int i = 0; i < blockCount; i++)
            {
                reader.ReadUInt32();
                var compressedSize = reader.ReadUInt16();
                reader.ReadUInt16();
                reader.ReadBytes(dataReserve);
                var block = reader.ReadBytes(compressedSize);

                if (type == CompressionNone)
                {
                    output.AddRange(block);
                }
                else
                {
                    if (block.Length < 2 || block[0] != 'C' || block[1] != 'K')
                    {
                        throw new InvalidDataException("Invalid MSZIP block.");
                    }
                    new Inflater(block, 2, output).Inflate();
                }
            }
            return output.ToArray();
        }

        private static string ReadString(BinaryReader reader, bool utf8 = false)
        {
            var bytes = new List<byte>();
            byte b;
            while ((b = reader.ReadByte()) != 0)
            {
                bytes.Add(b);
            }
            return (utf8 ? Encoding.UTF8 : Encoding.GetEncoding(28591)).GetString(bytes.ToArray());
        }

        /// <summary>
        /// Deflate decoder (RFC 1951) writing into a shared output, so that MSZIP blocks can refer to the data of
        /// the previous blocks of their folder.
        /// </summary>
        private class Inflater
        {
            private static readonly int[] LengthBase = { 3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31, 35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 258 };
            private static readonly int[] LengthExtra = { 0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5, 0 };
            private static readonly int[] DistanceBase = { 1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193, 257, 385, 513, 769, 1025, 1537, 2049, 3073, 4097, 6145, 8193, 12289, 16385, 24577 };
            private static readonly int[] DistanceExtra = { 0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 8, 9, 9, 10, 10, 11, 11, 12, 12, 13, 13 };
            private static readonly int[] CodeLengthOrder = { 16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15 };

            private readonly byte[] _input;
            private readonly List<byte> _output;
            private int _position;
            private int _bitBuffer;
            private int _bitCount;

            public Inflater(byte[] input, int position, List<byte> output)
            {
                _input = input;
                _position = position;
                _output = output;
            }

            public void Inflate()
            {
                bool last;
                do
                {
                    last = Bits(1) == 1;
                    switch (Bits(2))
                    {
                        case 0:
                            Stored();
                            break;
                        case 1:
                            Codes(FixedLengths(), FixedDistances());
                            break;
                        case 2:
                            Dynamic();
                            break;
                        default:
                            throw new InvalidDataException("Invalid deflate block type.");
                    }
                }
                while (!last);
            }

            private int Bits(int count)
            {
                while (_bitCount < count)
                {
                    if (_position >= _input.Length)
                    {
                        throw new InvalidDataException("Unexpected end of deflate data.");
                    }
                    _bitBuffer |= _input[_position++] << _bitCount;
                    _bitCount += 8;
                }
                var value = _bitBuffer & ((1 << count) - 1);
                _bitBuffer >>= count;
                _bitCount -= count;
                return value;
            }

            private void Stored()
            {
                _bitBuffer = 0;
                _bitCount = 0;
                var length = _input[_position] | (_input[_position + 1] << 8);
                _position += 4;
                for (int i = 0; i < length; i++)
                {
                    _output.Add(_input[_position++]);
                }
            }

            private void Codes(Huffman lengths, Huffman distances)
            {
                while (true)
                {
                    var symbol = Decode(lengths);
                    if (symbol < 256)
                    {
                        _output.Add((byte)symbol);
                        continue;
                    }
                    if (symbol == 256)
                    {
                        return;
                    }

                    symbol -= 257;
                    var length = LengthBase[symbol] + Bits(LengthExtra[symbol]);
                    var distanceSymbol = Decode(distances);
                    var distance = DistanceBase[distanceSymbol] + Bits(DistanceExtra[distanceSymbol]);
                    var from = _output.Count - distance;
                    if (from < 0)
                    {
                        throw new InvalidDataException("Invalid deflate distance.");
                    }
                    for (int i = 0; i < length; i++)
                    {
                        _output.Add(_output[from + i]);
                    }
                }
            }

            private void Dynamic()
            {
                var literalCount = Bits(5) + 257;
                var distanceCount = Bits(5) + 1;
                var codeCount = Bits(4) + 4;

                var codeLengths = new int[19];
                for (int i = 0; i < codeCount; i++)
                {
                    codeLengths[CodeLengthOrder[i]] = Bits(3);
                }
                var codeLengthCode = new Huffman(codeLengths, 19);

                var lengths = new int[literalCount + distanceCount];
                for (int i = 0; i < lengths.Length;)
                {
                    var symbol = Decode(codeLengthCode);
                    if (symbol < 16)
                    {
                        lengths[i++] = symbol;
                        continue;
                    }

                    int repeat, value = 0;
                    if (symbol == 16)
                    {
                        value = lengths[i - 1];
                        repeat = 3 + Bits(2);
                    }
                    else if (symbol == 17)
                    {
                        repeat = 3 + Bits(3);
                    }
                    else
                    {
                        repeat = 11 + Bits(7);
                    }
                    while (repeat-- > 0)
                    {
                        lengths[i++] = value;
                    }
                }

                var distanceLengths = new int[distanceCount];
                Array.Copy(lengths, literalCount, distanceLengths, 0, distanceCount);
                Codes(new Huffman(lengths, literalCount), new Huffman(distanceLengths, distanceCount));
            }

            private int Decode(Huffman huffman)
            {
                int code = 0, first = 0, index = 0;
                for (int length = 1; length < 16; length++)
                {
                    code |= Bits(1);
                    var count = huffman.Counts[length];
                    if (code - count < first)
                    {
                        return huffman.Symbols[index + (code - first)];
                    }
                    index += count;
                    first += count;
                    first <<= 1;
                    code <<= 1;
                }
                throw new InvalidDataException("Invalid deflate code.");
            }

            private static Huffman FixedLengths()
            {
                var lengths = new int[288];
                for (int i = 0; i < 288; i++)
                {
                    lengths[i] = i < 144 ? 8 : i < 256 ? 9 : i < 280 ? 7 : 8;
                }
                return new Huffman(lengths, 288);
            }

            private static Huffman FixedDistances()
            {
                var lengths = new int[30];
                for (int i = 0; i < 30; i++)
                {
                    lengths[i] = 5;
                }
                return new Huffman(lengths, 30);
            }

            private class Huffman
            {
                public Huffman(int[] lengths, int count)
                {
                    Counts = new int[16];
                    Symbols = new int[count];
                    for (int i = 0; i < count; i++)
                    {
                        Counts[lengths[i]]++;
                    }
                    Counts[0] = 0;

                    var offsets = new int[16];
                    for (int length = 1; length < 16; length++)
                    {
                        offsets[length] = offsets[length - 1] + Counts[length - 1];
                    }
                    for (int i = 0; i < count; i++)
                    {
                        if (lengths[i] != 0)
                        {
                            Symbols[offsets[lengths[i]]++] = i;
                        }
                    }
                }

                public int[] Counts { get; private set; }

                public int[] Symbols { get; private set; }
            }
        }
    }
}
