using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Microsoft.SharePoint.Administration;
using System.Globalization;

namespace HarePoint.Licensing
{
    [Serializable]
    public sealed class LicenseInfo
    {
        [XmlIgnore]
        public LicenseType LicenseType
        {
            get
            {
                if (!counted) CountLicenses();
                return licenseType;
            }
        }
        [XmlIgnore]
        public int Count
        {
            get
            {
                if (!counted) CountLicenses();
                return count;
            }
        }
        [XmlArray]
        public string[] Keys
        {
            get
            {
                if (!counted) CountLicenses();
                return keys;
            }
            set
            {
                keys = value;
            }
        }
        [XmlArray]
        public string[] UsedTrialKeys { get; set; }
        [XmlAttribute]
        public DateTime InstallationTime { get; set; }
        [XmlIgnore]
        public bool Licensed
        {
            get
            {
                var type = LicenseType;
                if ((type == LicenseType.Limited || type == LicenseType.Server) &&
                    DeployedServersCount <= Count)
                {
                    return true;
                }
                return !TrialIsExpired;
            }
        }
        [XmlIgnore]
        public bool TrialCleared { get; private set; }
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
        [XmlIgnore]
        public static int DeployedServersCount
        {
            get
            {
                return SPFarm.Local.Solutions["HarePoint.SelfService.wsp"].DeployedServers.Count;
            }
        }

        private const int trialPeriodLength = 30;
        private LicenseType licenseType;
        private int count;
        private string[] keys;
        private bool counted;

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
        public LicenseInfo(string[] keys, DateTime installationTime, string[] usedTrialKeys)
            : this()
        {
            licenseType = LicenseType.None;
            count = 0;
            this.keys = keys;
            UsedTrialKeys = usedTrialKeys;
            InstallationTime = installationTime;
        }

        private void CountLicenses()
        {
            counted = true;
            if (!keys.Any())
            {
                licenseType = LicenseType.None;
                count = 0;
            }
            else
            {
                List<Bin> bins = Bin.GetAllBins(Assembly.GetExecutingAssembly());
                var keysWithTypes = keys
                    .Distinct()
                    .Select(key => new
                    {
                        key = key,
                        correctBin = bins.FirstOrDefault(bin => bin.ContainsKey(key))
                    })
                    .Where(a => a.correctBin != null)
                    .Select(a => new
                    {
                        key = a.key,
                        keyType = a.correctBin.KeysType,
                    });
                keys = keysWithTypes.Select(keyWithType => keyWithType.key).ToArray();

                var maxUsedLicenseType = keysWithTypes.Select(keyWithType => keyWithType.keyType);
                var distinctSymbolKeyTypes = maxUsedLicenseType
                    .Where(s => (s == LicenseType.Trial.ToString()) ||
                        (s == LicenseType.Limited.ToString()) ||
                        (s == LicenseType.Server.ToString())).Distinct();
                if ((distinctSymbolKeyTypes.Count() > 1) ||
                    ((distinctSymbolKeyTypes.Count() == 1) &&
                        maxUsedLicenseType.Any(type => type != distinctSymbolKeyTypes.First())))
                {
                    licenseType = LicenseType.Multiple;
                    count = 0;
                    return;
                }

                if (distinctSymbolKeyTypes.Any())
                {
                    licenseType = (LicenseType)Enum.Parse(typeof(LicenseType), distinctSymbolKeyTypes.First());
                    count = keys.Count();
                    if ((licenseType == LicenseType.Trial) && // trial key activation
                        keys.Except(UsedTrialKeys).Any())
                    {
                        InstallationTime = DateTime.Now;
                        UsedTrialKeys = UsedTrialKeys.Union(keys).ToArray();
                        TrialCleared = true;
                    }
                    return;
                }
                else
                {
                    licenseType = LicenseType.People;
                    count = maxUsedLicenseType.Aggregate<string, int>(0, (sum, keyType) =>
                            sum + int.Parse(keyType, CultureInfo.InvariantCulture));
                }
            }
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} {1}", LicenseType, Count);
        }
    }
}
