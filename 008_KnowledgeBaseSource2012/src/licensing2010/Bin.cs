using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace HarePoint.Licensing
{
    internal sealed class Bin
    {
        private readonly List<byte[]> hashes;
        string keysType;
        public string KeysType
        {
            get { return keysType; }
            private set { keysType = value; }
        }

        private Bin(Assembly asm, string resourceName)
        {
            CheckBin(asm, resourceName);
            KeysType = GetKeysType(asm, resourceName);
            hashes = new List<byte[]>();
            using(var stream = asm.GetManifestResourceStream(resourceName))
                while(true)
                {
                    var hash = new byte[16];
                    if (stream.Read(hash, 0, 16) != 16)
                        break;
                    hashes.Add(hash);
                }
        }

        private static void CheckBin(Assembly asm, string resourceName)
        {
            if (!resourceName.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "{0} is wrong type of resource!", resourceName));
            using (var bin = asm.GetManifestResourceStream(resourceName))
            {
                using (var signer = new StreamReader(asm.GetManifestResourceStream(resourceName.Substring(0, resourceName.LastIndexOf('.') + 1) + "sign")))
                using (var signerHasher = new MD5CryptoServiceProvider())
                {
                    if (!string.Equals(signer.ReadLine(),
                                       string.Join(", ",
                                                   signerHasher.ComputeHash(bin).Select(b => string.Format(CultureInfo.InvariantCulture, "0x{0:x2}", b)).ToArray()),
                                       StringComparison.OrdinalIgnoreCase))
                        throw new SecurityException();
                }
            }
        }

        private static string GetKeysType(Assembly asm, string resourceName)
        {
            var min = Math.Min(resourceName.Length, asm.GetManifestResourceNames().Where(otherResourceName => otherResourceName.EndsWith(".bin", StringComparison.OrdinalIgnoreCase)).Select(otherResourceName => GreaterCommonPrefixLength(resourceName, otherResourceName)).Min());
            var sufix = resourceName.Substring(min);
            return sufix.Substring(0,sufix.LastIndexOf('.'));
        }

        static int GreaterCommonPrefixLength(string s, string t)
        {
            var length = 0;
            while(length < s.Length && length < t.Length && s[length] == t[length])
                length++;
            return length;
        }

        public bool ContainsKey(string searchKey)
        {
            byte[] searchHash;
            using (var md5 = new MD5CryptoServiceProvider())
                searchHash = md5.ComputeHash(Encoding.ASCII.GetBytes(searchKey));
            return hashes.Any(hash => hash.SequenceEqual(searchHash));
        }

        public static List<Bin> GetAllBins(Assembly asm)
        {
            return asm
                .GetManifestResourceNames()
                .Where(resourceName => resourceName.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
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
