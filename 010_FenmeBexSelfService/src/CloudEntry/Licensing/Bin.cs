using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using System.IO;
using System.Security;

namespace HarePoint.Licensing
{
    internal sealed class Bin
    {
        public string KeysType
        {
            get;
            private set;
        }
        private List<byte[]> hashes;

        private Bin(Assembly asm, string resourceName)
        {
            CheckBin(asm, resourceName);
            KeysType = GetKeysType(asm, resourceName);
            hashes = new List<byte[]>();

            using (var stream = asm.GetManifestResourceStream(resourceName))
            {
                while (true)
                {
                    var hash = new byte[16];
                    if (stream.Read(hash, 0, 16) != 16)
                        break;
                    hashes.Add(hash);
                }
            }
        }
        private static void CheckBin(Assembly asm, string resourceName)
        {
            if (!resourceName.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    String.Format(CultureInfo.InvariantCulture,
                        "{0} is wrong type of resource!", resourceName));
            }
            using (var binStream = asm.GetManifestResourceStream(resourceName))
            using (var signStream = new StreamReader(
                asm.GetManifestResourceStream(resourceName.Substring(0,
                    resourceName.LastIndexOf('.') + 1) + "sign")))
            using (var provider = new MD5CryptoServiceProvider())
            {
                if (!String.Equals(signStream.ReadLine(), String.Join(", ",
                    provider.ComputeHash(binStream).Select(
                        b => String.Format(CultureInfo.InvariantCulture, "0x{0:x2}", b))
                    .ToArray()),
                    StringComparison.OrdinalIgnoreCase))
                {
                    throw new SecurityException();
                }
            }
        }
        private static string GetKeysType(Assembly asm, string resourceName)
        {
            var maxCommonPrefix = Math.Min(
                resourceName.Length,
                asm.GetManifestResourceNames()
                    .Where(otherResourceName => otherResourceName.EndsWith(
                        ".bin", StringComparison.OrdinalIgnoreCase))
                    .Select(otherResourceName =>
                        GreaterCommonPrefixLength(resourceName, otherResourceName))
                        .Min()
            );
            var remainder = resourceName.Substring(maxCommonPrefix);
            return remainder.Substring(0, remainder.LastIndexOf('.'));
        }
        private static int GreaterCommonPrefixLength(string s, string t)
        {
            int i = 0;
            while (i < s.Length && i < t.Length && s[i] == t[i]) i++;
            return i;
        }

        public bool ContainsKey(string searchKey)
        {
            byte[] searchHash;
            using (var provider = new MD5CryptoServiceProvider())
            {
                searchHash = provider.ComputeHash(Encoding.ASCII.GetBytes(searchKey));
            }

            return hashes.Any(hash => hash.SequenceEqual(searchHash));
        }

        public static List<Bin> GetAllBins(Assembly asm)
        {
            return asm.GetManifestResourceNames().Where(
                resourceName => resourceName.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
                .Select(resourceName =>
                {
                    try
                    {
                        return new Bin(asm, resourceName);
                    }
                    catch
                    {
                        return null;
                    }
                })
                .Where(bin => bin != null)
                .ToList();
        }
    }
}
