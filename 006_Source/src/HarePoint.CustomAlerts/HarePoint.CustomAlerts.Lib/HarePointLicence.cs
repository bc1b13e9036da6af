/*
 * Validates license keys against hash tables stored as manifest resources of the executing
 * assembly and derives a license state from them. Bin loads one ".bin" resource into 16-byte
 * records, but only after its contents match the first line of a companion ".sign" resource. Its
 * key type is whatever follows the prefix that the resource's name shares with every other ".bin"
 * name. LicenseInfo holds the keys and the installation time for XML serialization. On the first
 * read of Type, Count or Keys it runs CountLicenses once, which looks up each key in the bins,
 * sums the counts, combines the type flags and drops keys that are unmatched or repeated. State
 * combines that type with a 30-day trial window and the number of farm servers the solution is
 * deployed to.
 */
namespace HarePoint.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security;
    using System.Security.Cryptography;
    using System.Xml.Serialization;
    using Microsoft.SharePoint.Administration;

    internal class Bin
    {
        /// <summary>
        /// Holds one entry per full 16-byte chunk of the resource, in order; a trailing partial
        /// chunk is dropped.
        /// </summary>
        private List<byte[]> hashes;
        public string KeysType { get; private set; }

        public Bin(Assembly asm, string resourceName)
        {
            // CheckBin runs first, so a resource that fails its check throws SecurityException
            // before any record is loaded; GetAllBins catches that and leaves the resource out.
            CheckBin(asm, resourceName);
            KeysType = GetKeysType(asm, resourceName);

            hashes = new List<byte[]>();
            Stream stream = asm.GetManifestResourceStream(resourceName);
            while (true)
            {
                // A fresh buffer is needed on every pass because the list keeps the array
                // reference; reusing one array would make every entry hold the last chunk read.
                byte[] buffer = new byte[16];
                int bytesRead = stream.Read(buffer, 0, 16);
                // A short read ends the loop. For example, a 40-byte resource gives two records
                // and its last 8 bytes are ignored.
                if (bytesRead != 16)
                {
                    break;
                }
                else
                {
                    hashes.Add(buffer);
                }
            }
        }

        private void CheckBin(Assembly asm, string resourceName)
        {
            // Builds the companion name by replacing everything from the first ".bin" with
            // ".sign", so "A.Keys.Server.bin" pairs with "A.Keys.Server.sign".
            string signName = resourceName.Substring(0, resourceName.IndexOf(".bin")) + ".sign";
            Stream resource = asm.GetManifestResourceStream(resourceName);
            StreamReader plainSignStream = new StreamReader(asm.GetManifestResourceStream(signName));
            // Only the first line of the companion resource is compared.
            string plainSign = plainSignStream.ReadLine();

            byte[] hash = MD5HashUtils.ComputeHashForStream(resource);
            string plainSignTemp = "";
            // Renders the hash as lowercase two-digit hex with a 0x prefix and ", " separators.
            // Bytes 0A and FF, for example, become "0x0a, 0xff". The check below ignores case.
            for (int i = 0; i < hash.Length; i++)
            {
                if (i != 0) plainSignTemp += ", ";
                plainSignTemp += String.Format("0x{0:x2}", hash[i]);
            }

            if (!plainSign.Equals(plainSignTemp, StringComparison.InvariantCultureIgnoreCase))
                throw new SecurityException();
        }

        /// <summary>
        /// Cuts off the shortest common prefix between this name and every ".bin" resource, then
        /// removes the ".bin" suffix. With "X.Trial.bin" and "X.Server.bin", the shared prefix is
        /// "X." (length 2), so the types are "Trial" and "Server".
        /// </summary>
        private string GetKeysType(Assembly asm, string resourceName)
        {
            string[] resources = asm.GetManifestResourceNames();
            int greaterCommonPrefixLength = resourceName.Length;
            foreach (string resource in resources)
            {
                if (resource.EndsWith(".bin"))
                {
                    greaterCommonPrefixLength = Math.Min(greaterCommonPrefixLength, GreaterCommonPrefixLength(resourceName, resource));
                }
            }
            string keysType = resourceName.Substring(greaterCommonPrefixLength);
            keysType = keysType.Substring(0, keysType.LastIndexOf(".bin"));
            return keysType;
        }

        /// <summary>
        /// Counts the leading characters the two strings share; "abc" and "abd" give 2.
        /// </summary>
        private int GreaterCommonPrefixLength(string s, string t)
        {
            int i = 0;
            while (i < s.Length && i < t.Length && s[i] == t[i])
            {
                i++;
            }
            return i;
        }

        /// <summary>
        /// Hashes the key with MD5HashUtils.ComputeHashForString and scans the records linearly for
        /// a byte-for-byte match.
        /// </summary>
        public bool ContainsKey(string searchKey)
        {
            byte[] searchHash = MD5HashUtils.ComputeHashForString(searchKey);
            foreach (byte[] hash in hashes)
            {
                if (hash.SequenceEqual(searchHash))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds one Bin per ".bin" resource and silently skips any that throw, so the result can
        /// be empty; every key then checks as "Incorrect".
        /// </summary>
        public static List<Bin> GetAllBins(Assembly asm)
        {
            List<Bin> result = new List<Bin>();
            string[] resources = asm.GetManifestResourceNames();
            foreach (string resource in resources)
            {
                if (resource.EndsWith(".bin"))
                {
                    try
                    {
                        result.Add(new Bin(asm, resource));
                    }
                    catch(Exception) { }
                }
            }
            return result;
        }
    }

    [Serializable]
    public class LicenseInfo
    {
        /// <summary>
        /// Length of the trial period in days.
        /// </summary>
        private const int trialPeriodLength = 30;
        private LicenseType type;
        private int count;
        private string[] keys;
        /// <summary>
        /// False until CountLicenses has run. Assigning Keys does not reset it, so keys set after
        /// the first read of Type, Count or Keys are never re-evaluated.
        /// </summary>
        private bool counted;

        [XmlIgnore]
        public LicenseType Type
        {
            get
            {
                if (!counted)
                {
                    CountLicenses();
                }
                return type;
            }
        }

        [XmlIgnore]
        public int Count
        {
            get
            {
                if (!counted)
                {
                    CountLicenses();
                }
                return count;
            }
        }

        /// <summary>
        /// The getter counts first, so serializing writes only the validated, de-duplicated keys;
        /// Type and Count are ignored by XML and are rebuilt from these keys.
        /// </summary>
        [XmlArray]
        public string[] Keys
        {
            get
            {
                if (!counted)
                {
                    CountLicenses();
                }
                return keys;
            }
            set
            {
                keys = value;
            }
        }

        [XmlAttribute]
        public DateTime InstallationTime { get; set; }

        [XmlAttribute]
        public DateTime LastCheck { get; set; }

        [XmlIgnore]
        public State State
        {
            get
            {
                // None and Trial follow the trial window. Server is Licensed while the deployed
                // server count does not exceed Count, and otherwise falls back to the trial
                // window. Every other type, such as Limited, People or Multiple, reaches default
                // and is Expired.
                switch (Type)
                {
                    case LicenseType.None:
                    case LicenseType.Trial:
                        if (!TrialIsExpired)
                            return Licensing.State.Trial;
                        else
                            return Licensing.State.Expired;

                    case LicenseType.Server:
                        if (DeployedServersCount > Count)
                            if (!TrialIsExpired)
                                return State.Trial;
                            else
                                return State.Expired;
                        else
                            return State.Licensed;

                    default:
                        return State.Expired;
                }
            }
        }

        [XmlIgnore]
        public int TrialDaysLeft
        {
            get
            {
                // TimeSpan.Days truncates to whole days, so an install 10.5 days old leaves 20
                // days. A negative result is clamped to 0, which makes TrialIsExpired true from
                // day 30 onward.
                int daysLeft = trialPeriodLength - DateTime.Now.Subtract(InstallationTime).Days;
                if (daysLeft >= 0)
                    return daysLeft;
                else
                    return 0;
            }
        }

        [XmlIgnore]
        public bool TrialIsExpired
        {
            get
            {
                return TrialDaysLeft <= 0;
            }
        }

        [XmlIgnore]
        public int DeployedServersCount
        {
            get
            {
                // Reads the deployment count of the named solution in the local farm each time, so
                // it needs a farm context.
                return SPFarm.Local.Solutions["HarePointCustomAlerts.wsp"].DeployedServers.Count;
            }
        }

        /// <summary>
        /// Parameterless constructor used by XmlSerializer; InstallationTime defaults to now and
        /// LastCheck to DateTime.MinValue.
        /// </summary>
        public LicenseInfo()
        {
            type = LicenseType.None;
            count = 0;
            keys = new string[0];
            InstallationTime = DateTime.Now;
            LastCheck = DateTime.MinValue;
            counted = false;
        }

        public LicenseInfo(string[] keys, DateTime installationTime)
            : this()
        {
            type = LicenseType.None;
            count = 0;
            this.keys = keys;
            InstallationTime = installationTime;
        }

        /// <summary>
        /// siteUrl is not used.
        /// </summary>
        public LicenseInfo(string[] keys, string siteUrl, DateTime installationTime)
            : this(keys, installationTime)
        {
        }

        /// <summary>
        /// Example: keys A, B, A, C, where A is in a "Server" bin, B is in a "5" bin and C matches
        /// nothing. A adds 1 and Server; B adds 5 and People; the repeated A and the incorrect C
        /// are skipped. That gives count 6 with two flags, which collapses below to Multiple with
        /// count 0, and Keys becomes A, B.
        /// </summary>
        private void CountLicenses()
        {
            type = LicenseType.None;
            count = 0;
            List<string> rightKeys = new List<string>();
            string[] types;

            // Fills types in step with keys, one bin key type or "Incorrect" per key.
            CheckLicenseKeys(keys, out types);

            for (int i = 0; i < keys.Length; i++)
            {
                if (types[i] != "Incorrect" && !rightKeys.Contains(keys[i]))
                {
                    int tempCount;
                    // A numeric key type is the license count the key grants; any other type
                    // counts as 1.
                    bool amtKey = Int32.TryParse(types[i], out tempCount);
                    if (!amtKey)
                        tempCount = 1;
                    count += tempCount;
                    rightKeys.Add(keys[i]);
                    switch (types[i])
                    {
                        case "Trial":
                            type |= LicenseType.Trial;
                            break;
                        case "Limited":
                            type |= LicenseType.Limited;
                            break;
                        case "Server":
                            type |= LicenseType.Server;
                            break;
                        default:
                            // A non-numeric type other than the three named ones adds to count but
                            // sets no flag.
                            if (amtKey) type |= LicenseType.People;
                            break;
                    }
                }
            }

            if (type != LicenseType.None)
            {
                type ^= LicenseType.None;
                // More than one flag set collapses to Multiple, and its count is reset to 0.
                if (type != LicenseType.Trial && type != LicenseType.Limited && type != LicenseType.People && type != LicenseType.Server)
                {
                    type = LicenseType.Multiple;
                    count = 0;
                }
            }
            // Keeps only keys that matched a bin, each once, in first-seen order.
            keys = rightKeys.ToArray();
            counted = true;
        }

        private static void CheckLicenseKeys(string[] keys, out string[] types)
        {
            // Bins are reloaded and rechecked on every call.
            List<Bin> bins = Bin.GetAllBins(Assembly.GetExecutingAssembly());
            types = new string[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                // Defaults to "Incorrect"; the first bin containing the key decides its type.
                types[i] = "Incorrect";
                foreach (Bin bin in bins)
                {
                    if (bin.ContainsKey(keys[i]))
                    {
                        types[i] = bin.KeysType;
                        break;
                    }
                }
            }
        }

        public override string ToString()
        {
            // Reading Type triggers counting, giving text such as "Server 3".
            return String.Format("{0} {1}", Type, Count);
        }
    }
}
