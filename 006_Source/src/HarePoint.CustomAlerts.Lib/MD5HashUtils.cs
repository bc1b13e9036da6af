using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace HarePoint.Licensing
{
    /// <summary>
    /// This class contains static methods to compute a MD5 hash from input strings, input bytes or input streams.
    /// The hash is computed by using the class System.Security.Cryptography.MD5CryptoServiceProvider.
    /// If this class throws an exception (e.g. due to FIPS settings on the server) the internal MD5 safe class is used.
    /// </summary>
    public static class MD5HashUtils
    {
        /// <summary>
        /// Computes MD5 ASCII hash of the input string.
        /// </summary>
        /// <param name="str">String</param>
        /// <returns>Byte array</returns>
        public static byte[] ComputeHashForString(string str)
        {
            ASCIIEncoding asc = new ASCIIEncoding();
            return ComputeHashForBuffer(asc.GetBytes(str));
        }

        /// <summary>
        /// Computes the MD5 hash of an input byte array.
        /// </summary>
        /// <param name="bytes">Input bytes</param>
        /// <returns>Resulting hash</returns>
        public static byte[] ComputeHashForBuffer(byte[] bytes)
        {
            byte[] hash = null;
            try
            {
                using (MD5 md5 = new MD5CryptoServiceProvider())
                {
                    hash = md5.ComputeHash(bytes);
                }
            }
            catch (Exception)
            {
                MD5FipsSafe md5Plain = new MD5FipsSafe { ValueAsByte = bytes };
                hash = md5Plain.HashAsByteArray;
            }
            return hash;
        }

        /// <summary>
        /// Computes the MD5 hash of an input stream.
        /// </summary>
        /// <param name="stream">Input stream</param>
        /// <returns>Resulting hash</returns>
        public static byte[] ComputeHashForStream(Stream stream)
        {
            byte[] hash = null;
            try
            {
                using (MD5 md5 = new MD5CryptoServiceProvider())
                {
                    hash = md5.ComputeHash(stream);
                }
            }
            catch (Exception)
            {
                byte[] byteArray = new byte[4096];
                using (MemoryStream ms = new MemoryStream())
                {
                    int read;
                    while ((read = stream.Read(byteArray, 0, byteArray.Length)) > 0)
                    {
                        ms.Write(byteArray, 0, read);
                    }
                    MD5FipsSafe md5Plain = new MD5FipsSafe { ValueAsByte = ms.ToArray() };
                    hash = md5Plain.HashAsByteArray;
                }
            }
            return hash;
        }

    }
}
