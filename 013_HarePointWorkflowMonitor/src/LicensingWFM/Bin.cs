/*
 * Loads key lists from the assembly's embedded .bin resources. Each list is first checked against
 * the MD5 text in a matching .sign resource, then read as a list of 16-byte hashes. A key matches
 * when the MD5 of its ASCII bytes equals one stored hash. GetAllBins loads every .bin resource and
 * silently skips any that fail to load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Security;
using System.Security.Cryptography;

namespace HarePoint.WorkflowMonitor.LicensingWFM
{
    internal class Bin
    {

        public string KeysType { get; private set; }
        private List<byte[]> hashes;

        /// <summary>
        /// CheckBin runs first, so a resource that fails the check throws SecurityException before
        /// any hash is read. A final chunk shorter than 16 bytes is dropped.
        /// </summary>
        public Bin(Assembly asm, string resourceName)
        {
            CheckBin(asm, resourceName);
            KeysType = GetKeysType(asm, resourceName);
            hashes = new List<byte[]>();
            Stream s = asm.GetManifestResourceStream(resourceName);
            while (true)
            {
                var buffer = new byte[16];
                if (s.Read(buffer, 0, 16) != 16) break;
                hashes.Add(buffer);
            }
        }

        private void CheckBin(Assembly asm, string resourceName)
        {
            // For example, "X.Std.bin" becomes "X.Std.sign". The first line of the .sign resource
            // is compared with text such as "0x1a, 0x2b, …", ignoring case.
            string resourceSign = resourceName.Substring(0, resourceName.IndexOf(".bin")) + ".sign";
            Stream streamBin = asm.GetManifestResourceStream(resourceName);
            StreamReader signReader = new StreamReader(asm.GetManifestResourceStream(resourceSign));
            string sign = signReader.ReadLine();
            byte[] buffer;
            using (MD5 md5 = new MD5CryptoServiceProvider())
            {
                buffer = md5.ComputeHash(streamBin);
            }
            string res = "";
            for (int i = 0; i < buffer.Length; i++)
            {
                if (i != 0) res += ", ";
                res += string.Format("0x{0:x2}", buffer[i]);
            }
            if (!sign.Equals(res, StringComparison.InvariantCultureIgnoreCase))
                throw new SecurityException();
        }

        private string GetKeysType(Assembly asm, string resourceName)
        {
            var resourcesNames = asm.GetManifestResourceNames();
            // Strips the part every .bin name shares with this one. For example, with "A.Std.bin"
            // and "A.Pro.bin" the common prefix is "A." (length 2), which leaves "Std".
            int prefixLen = resourceName.Length;
            foreach (var rn in resourcesNames)
                if (rn.EndsWith(".bin"))
                    prefixLen = Math.Min(prefixLen, GreaterCommonPrefixLength(resourceName, rn));
            string keysType = resourceName.Substring(prefixLen);
            keysType = keysType.Substring(0, keysType.LastIndexOf(".bin"));
            return keysType;
        }

        private int GreaterCommonPrefixLength(string s, string t)
        {
            int res = 0;
            while (res < s.Length && res < t.Length && s[res] == t[res]) res++;
            return res;
        }

        public bool ContainsKey(string searchKey)
        {
            byte[] hash;
            using (MD5 md5 = new MD5CryptoServiceProvider())
            {
                // Encoding.ASCII turns non-ASCII characters into '?', so keys that differ only in
                // those characters hash the same.
                hash = md5.ComputeHash(Encoding.ASCII.GetBytes(searchKey));
            }
            foreach (var fromHashes in hashes)
                if (fromHashes.SequenceEqual(hash))
                    return true;
            return false;

        }

        public static List<Bin> GetAllBins(Assembly asm)
        {
            List<Bin> bins = new List<Bin>();

            var resourcesNames = asm.GetManifestResourceNames();
            foreach (var resourceName in resourcesNames)
            {
                if (!resourceName.EndsWith(".bin"))
                    continue;
                // An exception from one resource drops only that Bin, and loading goes on with the
                // next resource.
                try
                {
                    bins.Add(new Bin(asm, resourceName));
                }
                catch
                {
                };
            }
            return bins;
        }
    }
}
