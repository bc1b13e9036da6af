/*
 * Loads embedded ".bin" resources, each holding a list of 16-byte MD5 hashes, and answers whether
 * a given key's MD5 appears in a list. Each resource needs a matching ".sign" resource whose first
 * line equals the resource's MD5 written as "0x.." bytes separated by ", "; if it does not match,
 * construction throws. GetAllBins builds one Bin per ".bin" resource and leaves out any that fail
 * to load. KeysType names the kind of key a Bin holds and is taken from its resource name.
 */
#region usings

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;

#endregion

namespace HarePoint.Licensing
{
    internal class Bin
    {
        private List<byte[]> hashes;
        public string KeysType { get; private set; }

        public Bin(Assembly asm, string resourceName)
        {
            CheckBin(asm, resourceName);

            KeysType = GetKeysType(asm, resourceName);
            hashes = new List<byte[]>();

            Stream stream = asm.GetManifestResourceStream(resourceName);
            // The stream is read in whole 16-byte records. A short read ends the loop, so a
            // trailing partial record is dropped.
            while (true)
            {
                byte[] buf = new byte[16];
                if (stream.Read(buf, 0, 16) != 16) break;
                hashes.Add(buf);
            }
        }

        private void CheckBin(Assembly asm, string resourceName)
        {
            // The signature name replaces everything from the first ".bin" onward with ".sign";
            // for example "a.Trial.bin" becomes "a.Trial.sign".
            string signatureResourceName =
                resourceName.Substring(0, resourceName.IndexOf(".bin")) + ".sign";
            Stream binaryStream = asm.GetManifestResourceStream(resourceName);
            StreamReader signatureStream = new StreamReader(asm.GetManifestResourceStream(signatureResourceName));

            string signature = signatureStream.ReadLine();
            byte[] hash;
            using (MD5 md5 = new MD5CryptoServiceProvider())
            {
                hash = md5.ComputeHash(binaryStream);
            }

            string hashString = "";
            // Formats the digest as "0x0a, 0xff, ..." over all 16 bytes, which the comparison
            // below then matches against the signature line, ignoring case.
            for (int i = 0; i < hash.Length; i++)
            {
                if (i != 0) hashString += ", ";
                hashString += string.Format("0x{0:x2}", hash[i]);
            }
            if (!signature.Equals(hashString, System.StringComparison.InvariantCultureIgnoreCase))
                throw new SecurityException();
        }

        /// <summary>
        /// KeysType is whatever follows the longest prefix shared with every ".bin" resource name,
        /// with the ".bin" suffix cut off. For example, with resources "A.Trial.bin" and
        /// "A.Server.bin" the shared prefix is "A.", so the types are "Trial" and "Server".
        /// </summary>
        private string GetKeysType(Assembly asm, string resourceName)
        {
            string[] resourceNames = asm.GetManifestResourceNames();
            int len = resourceName.Length;
            foreach (string rn in resourceNames)
                if (rn.EndsWith(".bin"))
                    len = System.Math.Min(len, GreaterCommonPrefixLength(resourceName, rn));

            string result = resourceName.Substring(len);
            result = result.Substring(0, result.LastIndexOf(".bin"));

            return result;
        }

        private int GreaterCommonPrefixLength(string s, string t)
        {
            int result = 0;
            while (result < s.Length && result < t.Length && s[result] == t[result])
                result++;
            return result;
        }

        /// <summary>
        /// Hashes the key's ASCII bytes with MD5 and compares the result byte by byte against each
        /// stored record.
        /// </summary>
        public bool ContainsKey(string searchKey)
        {
            byte[] hash;
            using (MD5 md5 = new MD5CryptoServiceProvider())
            {
                hash = md5.ComputeHash(Encoding.ASCII.GetBytes(searchKey));
            }

            foreach (byte[] b in hashes)
                if (b.SequenceEqual(hash))
                    return true;
            return false;
        }

        public static List<Bin> GetAllBins(Assembly asm)
        {
            List<Bin> result = new List<Bin>();

            string[] resourceNames = asm.GetManifestResourceNames();
            foreach (string rn in resourceNames)
                if (rn.EndsWith(".bin"))
                {
                    // A resource that fails to load, or fails its signature check, is skipped so
                    // the remaining resources still load.
                    try
                    {
                        result.Add(new Bin(asm, rn));
                    }
                    catch
                    {
                    }
                }

            return result;
        }
    }
}
