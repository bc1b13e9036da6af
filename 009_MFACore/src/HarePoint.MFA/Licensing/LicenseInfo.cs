/*
 * Holds serializable license state: keys, trial keys already used, installation and last-check
 * times, the last user count and a stored licensed flag. Type and Count are worked out lazily on
 * the first read of Type, Count or Keys. That pass matches each key against the embedded hash
 * lists, drops keys that are not recognized and can restart the trial. Licensed combines the
 * derived type with the farm's deployed server count, the stored flag and the remaining trial
 * days.
 */
using Microsoft.SharePoint;
using System.Linq;
using System;
using System.Xml.Serialization;
using System.Reflection;
using HarePoint.MFA.Settings;
using Microsoft.SharePoint.Administration;

namespace HarePoint.MFA.Licensing {
    [Serializable]
    public sealed class LicenseInfo {
        private const int trialPeriodLength = 30;

        [XmlIgnore]
        public LicenseType Type {
            get {
                // The first read of Type, Count or Keys runs CountLicenses once. That run can
                // rewrite keys, InstallationTime and UsedTrialKeys.
                if (!counted) CountLicenses();
                return type;
            }
        }

        [XmlIgnore]
        public int Count {
            get {
                if (!counted) CountLicenses();
                return count;
            }
        }

        private LicenseType type;
        private int count;

        [XmlArray]
        public string[] Keys {
            get {
                if (!counted) CountLicenses();
                // Because XML serialization reads this getter, only recognized, de-duplicated keys
                // are written out.
                return keys;
            }
            set { keys = value; }
        }
        private string[] keys;

        [XmlArray]
        public string[] UsedTrialKeys { get; set; }

        [XmlAttribute]
        public DateTime InstallationTime { get; set; }

        [XmlAttribute]
        public DateTime LastCheck { get; set; }

        [XmlAttribute]
        public long LastCount { get; set; }

        [XmlAttribute]
        public bool Licensed {
            // For People, a last check 7 or more days old gives false, and otherwise the stored
            // flag decides; a false flag falls through to the trial test. Limited and Server pass
            // when deployed servers do not exceed the key count, so 3 servers with 2 Server keys
            // fall through to the trial test.
            get {
                switch (Type) {
                    case LicenseType.People:
                        if (DateTime.Now.Subtract(LastCheck) >= TimeSpan.FromDays(7)) return false;
                        if (licensed) return true;
                        break;
                    case LicenseType.Limited:
                    case LicenseType.Server:
                        if (DeployedServersCount <= Count) return true;
                        break;
                }
                return !TrialIsExpired;
            }
            set { licensed = value; }
        }
        private bool licensed;

        [XmlIgnore]
        public bool TrialCleared { get; private set; }

        [XmlIgnore]
        public int TrialDaysLeft {
            // Whole days are used. Installed 12 days ago gives 30 - 12 = 18, and after 31 days it
            // gives Max(0, -1) = 0.
            get { return Math.Max(0, trialPeriodLength - DateTime.Now.Subtract(InstallationTime).Days); }
        }

        [XmlIgnore]
        public bool TrialIsExpired {
            get { return TrialDaysLeft <= 0; }
        }

        [XmlIgnore]
        public int DeployedServersCount {
            get { return SPFarm.Local.Solutions["HarePoint.MFA.wsp"].DeployedServers.Count; }
        }

        public LicenseInfo() {
            type = LicenseType.None;
            count = 0;
            keys = new string[] { };
            UsedTrialKeys = new string[] { };
            TrialCleared = false;
            InstallationTime = DateTime.UtcNow;
            // LastCheck starts at MinValue, so a People license counts as unlicensed until a check
            // stamps it.
            LastCheck = DateTime.MinValue;
            licensed = true;
            counted = false;
        }

        /// <summary>
        /// Chains to the default constructor for the remaining defaults, then replaces keys, trial
        /// history and installation time.
        /// </summary>
        public LicenseInfo(string[] keys, DateTime installationTime, string[] usedTrialKeys) : this() {
            this.type = LicenseType.None;
            this.count = 0;
            this.keys = keys;
            this.UsedTrialKeys = usedTrialKeys;
            this.InstallationTime = installationTime;
        }

        private bool counted = false;

        private void CountLicenses() {
            counted = true;

            // With no keys the type stays None, so Licensed depends only on the trial period.
            if (!keys.Any()) {
                type = LicenseType.None;
                count = 0;
                return;
            }

            var bins = Bin.GetAllBins(Assembly.GetExecutingAssembly());
            // Duplicate keys are collapsed. Each key takes the type of the first Bin that contains
            // its hash, and keys found in no Bin are discarded.
            var keyWithTypes = keys.Distinct().Select(key => new {
                key = key,
                correctBin = bins.FirstOrDefault(bin => bin.ContainsKey(key))
            }).Where(b => b.correctBin != null).Select(b => new {
                key = b.key,
                keyType = b.correctBin.KeysType
            }).ToArray();
            keys = keyWithTypes.Select(keyWithType => keyWithType.key).ToArray();

            var l = keyWithTypes.Select(keyWithType => keyWithType.keyType);

            // Trial, Limited and Server are named types, and any other Bin type is treated as a
            // numeric user count.
            var symbolKeys = l.Where(s => s == "Trial" || s == "Limited" || s == "Server");
            var distinctSymbolKeyTypes = symbolKeys.Distinct();
            // Mixed types give Multiple with count 0: for example Trial with Server, or Server
            // with a "50" key.
            if (distinctSymbolKeyTypes.Count() > 1 || distinctSymbolKeyTypes.Count() == 1 && l.Any(type => type != distinctSymbolKeyTypes.First())) {
                this.type = LicenseType.Multiple;
                count = 0;
                return;
            }
            if (distinctSymbolKeyTypes.Any()) {
                this.type = (LicenseType)Enum.Parse(typeof(LicenseType), distinctSymbolKeyTypes.First());
                // Count is the number of keys, so three Server keys give Server with a count of 3.
                count = keys.Count();
                // A Trial key not seen before restarts the trial from now and is recorded. Reusing
                // a recorded trial key does not reset anything.
                if (this.type == LicenseType.Trial && keys.Except(UsedTrialKeys).Any()) {
                    InstallationTime = DateTime.Now;
                    UsedTrialKeys = UsedTrialKeys.Union(keys).ToArray();
                    TrialCleared = true;
                }
            } else {
                this.type = LicenseType.People;
                // User counts are summed from the type names, so keys from "50" and "100" Bins
                // give People with a count of 150. A non-numeric type name makes int.Parse throw.
                count = l.Aggregate(0, (sum, keyType) => sum + int.Parse(keyType));
            }
        }

        public override string ToString() {
            // Reading Type and Count here also triggers the lazy license pass.
            return string.Format("{0} {1}", Type, Count);
        }
    }
}
