/*
 * Loads sets of MD5 key digests embedded as ".bin" manifest resources and answers whether a given
 * key string is in a set. Each resource needs a matching ".sign" resource whose first line equals
 * the resource's own MD5, written as comma-separated hex bytes; otherwise construction throws.
 * GetAllBins builds one Bin for each ".bin" resource and drops any that fail. KeysType names each
 * set by the part of its resource name that differs from the other ".bin" resources.
 */
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System;
using System.Linq;
using System.Security;



namespace FenmeBex.Licensing
{
    class Bin
    {
        /// <summary>
        /// Each entry is one 16-byte MD5 digest read in order from the resource.
        /// </summary>
        private List<byte[]> hashes;

        public string KeysType { get; private set; }

        public Bin(Assembly asm, string resourceName)
        {
            // Runs before any digest is read, so a resource without a matching signature never
            // produces a Bin.
            CheckBin(asm, resourceName);

            KeysType = GetKeysType(asm, resourceName);

            hashes = new List<byte[]>();
            // A fresh stream is opened because CheckBin read its own stream to the end.
            Stream binStream = asm.GetManifestResourceStream(resourceName);

            byte[] hash = null;
            while (ReadNextHash(binStream, out hash))
                hashes.Add(hash);
        }

        private void CheckBin(Assembly asm, string resourceName)
        {
            // Pairs "X.Pro.bin" with "X.Pro.sign". A name without ".bin" makes IndexOf return -1,
            // and Substring then throws.
            string signResourceName = resourceName.Substring(0, resourceName.IndexOf(".bin")) + ".sign";

            Stream binStream = asm.GetManifestResourceStream(resourceName);
            StreamReader signStream = new StreamReader(asm.GetManifestResourceStream(signResourceName));

            string signHex = signStream.ReadLine();

            byte[] md5Hash;
            using (MD5 md5 = new MD5CryptoServiceProvider())
            {
                md5Hash = md5.ComputeHash(binStream);
            }

            string md5HexHash = "";

            for (int i = 0; i < md5Hash.Length; i++)
            {
                if (i != 0)
                    md5HexHash += ", ";
                // Builds text such as "0x0a, 0xff, ...", one lower-case two-digit entry for each
                // digest byte. The comparison below ignores case.
                md5HexHash += string.Format("0x{0:x2}", md5Hash[i]);
            }

            if (!signHex.Equals(md5HexHash, StringComparison.InvariantCultureIgnoreCase))
                throw new SecurityException();
        }

        private string GetKeysType(Assembly asm, string resourceName)
        {
            string[] resorceNames = asm.GetManifestResourceNames();
            // Starts at the full name length, which is what comparing the name with itself gives,
            // and shrinks to the shortest common prefix with any ".bin" resource. For example,
            // "A.Keys.Pro.bin" and "A.Keys.Std.bin" share "A.Keys.", so the type is "Pro".
            int minPrefix = resourceName.Length;

            foreach (string resName in resorceNames)
                if (resName.EndsWith(".bin"))
                    minPrefix = Math.Min(minPrefix, GreaterCommonPrefixLength(resourceName, resName));

            string keysType = resourceName.Substring(minPrefix);
            keysType = keysType.Substring(0, keysType.LastIndexOf(".bin"));

            return keysType;
        }

        private int GreaterCommonPrefixLength(string s, string t)
        {
            int n = 0;
            while (n < s.Length && n < t.Length && s[n] == t[n])
                n++;

            return n;
        }

        private bool ReadNextHash(Stream stream, out byte[] hash)
        {
            hash = new byte[16];
            // Stops at the first read that returns fewer than 16 bytes, so a trailing partial
            // digest is ignored.
            if (stream.Read(hash, 0, 16) != 16)
                return false;

            return true;
        }


        public bool ContainsKey(string searchKey)
        {
            byte[] searchHash;
            using (MD5 md5 = new MD5CryptoServiceProvider())
            {
                // The key is hashed as ASCII text and compared byte by byte with each stored
                // digest.
                searchHash = md5.ComputeHash(Encoding.ASCII.GetBytes(searchKey));
            }

            foreach (byte[] hash in hashes)
                if (hash.SequenceEqual(searchHash))
                    return true;

            return false;
        }


        public static List<Bin> GetAllBins(Assembly asm)
        {
            List<Bin> result = new List<Bin>();
            string[] resourceNames = asm.GetManifestResourceNames();

            foreach (string resourceName in resourceNames)
            {
                if (resourceName.EndsWith(".bin"))
                {
                    try
                    {
                        Bin bin = new Bin(asm, resourceName);
                        result.Add(bin);
                    }
                    catch { }
                }
            }

            return result;
        }
    }
}
