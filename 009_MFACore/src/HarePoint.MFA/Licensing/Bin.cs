/*
 * Loads embedded resources ending in ".bin", each a run of 16-byte MD5 hashes of license keys, and
 * lets callers test a key against them. Before a resource is read, CheckBin compares its MD5 with
 * the first line of a sibling ".sign" resource. GetKeysType takes the key type from the part of
 * the resource name that differs from the other ".bin" names. GetAllBins builds one Bin per
 * resource and keeps only those that load without error, and ContainsKey hashes a key and looks
 * for it in the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace HarePoint.MFA.Licensing {

    internal sealed class Bin {

        /// <summary>
        /// One 16-byte MD5 digest per entry, in the order stored in the resource.
        /// </summary>
        private List<byte[]> hashes;

        public string KeysType { get; private set; }

        private Bin(Assembly asm, string resourceName) {
            // Verification runs first, so a resource that fails the check throws before any hash
            // or type is read.
            CheckBin(asm, resourceName);
            KeysType = GetKeysType(asm, resourceName);
            hashes = new List<byte[]>();
            using (var resourceStream = asm.GetManifestResourceStream(resourceName)) {
                while (true) {
                    var hash = new byte[16];
                    // A trailing run shorter than 16 bytes is dropped, so a 40-byte resource
                    // yields two hashes.
                    if (resourceStream.Read(hash, 0, 16) != 16) {
                        break;
                    } else {
                        hashes.Add(hash);
                    }
                }
            }
        }

        private static void CheckBin(Assembly asm, string resourceName) {
            if (!resourceName.EndsWith(".bin")) {
                throw new ArgumentException(string.Format("{0} is wrong type of resource!", resourceName));
            }
            using (var resourceStream = asm.GetManifestResourceStream(resourceName)) {
                // The signature name swaps everything after the last dot for "sign", so
                // "A.Trial.bin" is checked against "A.Trial.sign".
                using (var referenceStreamReader = new StreamReader(
                    asm.GetManifestResourceStream(resourceName.Substring(0, resourceName.LastIndexOf('.') + 1) + "sign")
                )) {
                    using (var md5 = new MD5CryptoServiceProvider()) {
                        // The expected line has the form "0x1f, 0xa0, ...", and letter case is
                        // ignored when comparing.
                        if (!string.Equals(
                                referenceStreamReader.ReadLine(),
                                string.Join(", ", md5.ComputeHash(resourceStream).Select(b => string.Format("0x{0:x2}", b)).ToArray()),
                                StringComparison.InvariantCultureIgnoreCase
                            )) {
                            throw new SecurityException();
                        }
                    }
                }
            }
        }

        private static string GetKeysType(Assembly asm, string resourceName) {
            // This resource is among the ".bin" names, and against itself the shared prefix is its
            // full length. With "A.Trial.bin" and "A.Server.bin" the minimum prefix is "A.", so 2
            // characters are cut off and "Trial.bin" is left. If this is the only ".bin" resource,
            // nothing is left, Substring(0, -1) throws, and GetAllBins drops the resource.
            var keyTypeStartingIndex = Math.Min(
                resourceName.Length,
                asm.GetManifestResourceNames().Where(otherResourceName => otherResourceName.EndsWith(".bin")).Min(
                    otherResourceName => GreaterCommonPrefixLength(resourceName, otherResourceName)
                )
            );
            var keyTypeWithSufix = resourceName.Substring(keyTypeStartingIndex);
            // Strips the ".bin" suffix, turning "Trial.bin" into "Trial".
            return keyTypeWithSufix.Substring(0, keyTypeWithSufix.LastIndexOf('.'));
        }

        /// <summary>
        /// Counts the leading characters that s and t share, stopping at the first difference or at
        /// the end of the shorter string.
        /// </summary>
        private static int GreaterCommonPrefixLength(string s, string t) {
            int i;
            for (i = 0; i < s.Length && i < t.Length && s[i] == t[i]; i++) ;
            return i;
        }

        public bool ContainsKey(string searchKey) {
            byte[] searchHash;
            using (var md5 = new MD5CryptoServiceProvider()) {
                // Keys are hashed as ASCII bytes, so they must match the hashed text byte for
                // byte, case included.
                searchHash = md5.ComputeHash(Encoding.ASCII.GetBytes(searchKey));
            }
            return hashes.Any(hash => hash.SequenceEqual(searchHash));
        }

        /// <summary>
        /// Resources that fail the signature check or type extraction are dropped by the catch, so
        /// the list can be empty.
        /// </summary>
        public static List<Bin> GetAllBins(Assembly asm) {
            return asm.GetManifestResourceNames()
                .Where(resourceName => resourceName.EndsWith(".bin"))
                .Select(resourceName => {
                    try {
                        return new Bin(asm, resourceName);
                    } catch {
                        return null;
                    }
                })
                .Where(bin => bin != null)
                .ToList();
        }
    }
}
