using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using HarePoint.Monad;
using Microsoft.SharePoint.Administration;

namespace HarePoint.Licensing
{
    [Serializable]
    public sealed class LicenseInfo : IEquatable<LicenseInfo>
    {
        public static readonly char[] KeysSeparators = { ' ', '\n', '\t', '\r', ';', ',', '.' };
        private const int trialPeriodLength = 30;
        private LicenseType licenseType;
        private int count;
        private string[] keys;
        private bool counted;

        string[] usedTrialKeys;
        DateTime installationTime;
        bool trialCleared;

        [XmlIgnore]
        public LicenseType LicenseType
        {
            get
            {
                if (!counted)
                    CountLicenses();
                return licenseType;
            }
        }

        [XmlIgnore]
        public int Count
        {
            get
            {
                if (!counted)
                    CountLicenses();
                return count;
            }
        }

        [XmlArray]
        public string[] Keys
        {
            get
            {
                if (!counted)
                    CountLicenses();
                return keys;
            }
            set { keys = value; }
        }

        [XmlArray]
        public string[] UsedTrialKeys
        {
            get { return usedTrialKeys; }
            set { usedTrialKeys = value; }
        }

        [XmlAttribute]
        public DateTime InstallationTime
        {
            get { return installationTime; }
            set { installationTime = value; }
        }

        [XmlIgnore]
        public bool Licensed
        {
            get
            {
                switch (LicenseType)
                {
                    case LicenseType.Limited:
                    case LicenseType.Full:
                        if (DeployedServersCount <= Count)
                            return true;
                        break;
                }
                return !TrialIsExpired;
            }
        }

        [XmlIgnore]
        public bool TrialCleared
        {
            get { return trialCleared; }
            private set { trialCleared = value; }
        }

        [XmlIgnore]
        public int TrialDaysLeft
        {
            get
            {
                return Math.Max(0, trialPeriodLength - DateTime.Now.Subtract(InstallationTime).Days);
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


        #region Static Variables

        [XmlIgnore]
        public static int DeployedServersCount
        {
            get
            {
                return SPFarm
                    .Local
                    .Services
                    .Where(service => service.Name.Equals("spworkflowtimerv4", StringComparison.InvariantCultureIgnoreCase))
                    .Select(service => service.Instances.Where(inst => inst.Status != SPObjectStatus.Disabled && inst.Status != SPObjectStatus.Offline).Count())
                    .FirstOrDefault();
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Serialization constructor
        /// </summary>
        public LicenseInfo()
        {
            licenseType = LicenseType.None;
            count = 0;
            keys = new string[] { };
            UsedTrialKeys = new string[] { };
            TrialCleared = false;
            InstallationTime = DateTime.Now;
            counted = false;
        }

        /// <summary>
        /// Constructor to call at initialization
        /// </summary>
        /// <param name="ks">Array of license keys</param>
        public LicenseInfo(string[] ks, DateTime installationTime, string[] usedTrialKeys)
            : this()
        {
            licenseType = LicenseType.None;
            count = 0;
            keys = ks != null ? (string[])ks.Clone() : new string[] { };
            UsedTrialKeys = usedTrialKeys ?? new string[] { };
            InstallationTime = installationTime;
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Counts Type and sum of the licenses in KeysArray
        /// </summary>
        void CountLicenses()
        {
            counted = true;
            if (!keys.Any())
            {
                licenseType = LicenseType.None;
                count = 0;
                return;
            }
            var bins = Bin.GetAllBins(Assembly.GetExecutingAssembly());
            var distinctKeys =
                keys
                .Distinct()
                .Select(key => new { key, correctBin = bins.FirstOrDefault(bin => bin.ContainsKey(key)) })
                .Where(b => b.correctBin != null)
                .Select(b => new { key = b.key, keyType = b.correctBin.KeysType })
                .ToList();
            keys = distinctKeys.Select(keyWithType => keyWithType.key).ToArray();
            var keysTypes = distinctKeys.Select(keyWithType => keyWithType.keyType);
            var distinctSymbolKeyTypes = keysTypes.Where(s => Enum.GetNames(typeof(LicenseType)).Contains(s)).Distinct();
            if (distinctSymbolKeyTypes.Count() > 1 ||
                distinctSymbolKeyTypes.Count() == 1 && keysTypes.Any(type => type != distinctSymbolKeyTypes.First()))
            {
                licenseType = LicenseType.Multiple;
                count = 0;
            }
            else if (distinctSymbolKeyTypes.Any())
            {
                licenseType = (LicenseType)Enum.Parse(typeof(LicenseType), distinctSymbolKeyTypes.First());
                count = keys.Count();
                if (licenseType == LicenseType.Trial && Keys.Except(UsedTrialKeys).Any())
                {
                    InstallationTime = DateTime.Now;
                    UsedTrialKeys = UsedTrialKeys.Union(keys).ToArray();
                    TrialCleared = true;
                }
            }
            else
            {
                licenseType = LicenseType.People;
                count = keysTypes.Aggregate(0, (sum, keyType) => sum + int.Parse(keyType, CultureInfo.InvariantCulture));
            }
        }
        #endregion

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} {1}", LicenseType, Count);
        }

        public bool Equals(LicenseInfo other)
        {
            if (other == null)
                return false;
            return
                LicenseType == other.LicenseType &&
                !Keys.Except(other.Keys).Any() &&
                !other.Keys.Except(Keys).Any();
        }
    }
}
