using System;

namespace HarePoint.Licensing
{
    /// <summary>
    /// Managed MD5 (RFC 1321), for servers where FIPS policy disables MD5CryptoServiceProvider.
    /// </summary>
    internal sealed class MD5FipsSafe
    {
        private static readonly ushort[] Shifts =
        {
            7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22,
            5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20,
            4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23,
            6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21
        };

        private static readonly uint[] Constants = new uint[64];

        private byte[] value = new byte[0];

        static MD5FipsSafe()
        {
            for (int i = 0; i < 64; i++)
            {
                Constants[i] = (uint)(long)Math.Floor(Math.Abs(Math.Sin(i + 1)) * 4294967296.0);
            }
        }

        public byte[] ValueAsByte
        {
            set { this.value = value ?? new byte[0]; }
        }

        public byte[] HashAsByteArray
        {
            get
            {
                int length = ((value.Length + 8) / 64 + 1) * 64;
                byte[] message = new byte[length];
                Array.Copy(value, message, value.Length);
                message[value.Length] = 0x80;
                Array.Copy(BitConverter.GetBytes((ulong)value.Length * 8), 0, message, length - 8, 8);

                uint a0 = 0x67452301, b0 = 0xefcdab89, c0 = 0x98badcfe, d0 = 0x10325476;
                for (int chunk = 0; chunk < length; chunk += 64)
                {
                    uint a = a0, b = b0, c = c0, d = d0;
                    for (int i = 0; i < 64; i++)
                    {
                        uint f;
                        int g;
                        if (i < 16)
                        {
                            f = (b & c) | (~b & d);
                            g = i;
                        }
                        else if (i < 32)
                        {
                            f = (d & b) | (~d & c);
                            g = (5 * i + 1) % 16;
                        }
                        else if (i < 48)
                        {
                            f = b ^ c ^ d;
                            g = (3 * i + 5) % 16;
                        }
                        else
                        {
                            f = c ^ (b | ~d);
                            g = (7 * i) % 16;
                        }

                        uint next = d;
                        d = c;
                        c = b;
                        b = b + Md5Helper.RotateLeft(a + f + Constants[i] + BitConverter.ToUInt32(message, chunk + g * 4), Shifts[i]);
                        a = next;
                    }

                    a0 += a;
                    b0 += b;
                    c0 += c;
                    d0 += d;
                }

                byte[] hash = new byte[16];
                Array.Copy(BitConverter.GetBytes(a0), 0, hash, 0, 4);
                Array.Copy(BitConverter.GetBytes(b0), 0, hash, 4, 4);
                Array.Copy(BitConverter.GetBytes(c0), 0, hash, 8, 4);
                Array.Copy(BitConverter.GetBytes(d0), 0, hash, 12, 4);
                return hash;
            }
        }
    }
}
