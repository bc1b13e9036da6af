/*
 * Keeps a serializable license record of keys, used trial keys and an installation time, and works
 * out its license type and count lazily, the first time LicenseType, Count or Keys is read.
 * CountLicenses matches each distinct key against bins found in the executing assembly, drops keys
 * no bin holds, and sorts the rest into one named type, a mixed Multiple, or People with a summed
 * count. Licensed and LicenseSummary compare Count with the farm's deployed server count and
 * otherwise fall back to a trial window measured from InstallationTime. XmlSerializer reads Keys,
 * so serializing runs the count first and writes only matched keys; the count may also reset
 * InstallationTime and extend UsedTrialKeys.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Globalization;
using System.Xml.Serialization;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;

namespace HarePoint.WorkflowMonitor.LicensingWFM
{
    [Serializable]
    public sealed class LicenseInfo
    {
        public LicenseInfo()
        {
            this.licenseType = LicenseType.None;
            this.count = 0;
            this.keys = new string[0];
            this.UsedTrialKeys = new string[0];
            this.TrialCleared = false;
            this.InstallationTime = DateTime.Now;
            this.counted = false;
        }

        /// <summary>
        /// Chaining to the parameterless constructor leaves counted and TrialCleared false, so the
        /// given keys are classified on first read.
        /// </summary>
        public LicenseInfo(string[] keys, DateTime installationTime, string[] usedTrialKeys)
            : this()
        {
            this.licenseType = LicenseType.None;
            this.count = 0;
            this.keys = keys;
            this.UsedTrialKeys = usedTrialKeys;
            this.InstallationTime = installationTime;
        }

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
            set
            {
                this.keys = value;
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
                // Limited or Server keys license the farm only while deployed servers do not
                // outnumber Count; for example 2 Server keys with 3 servers fall through to the
                // trial check, as do all other types.
                var lType = LicenseType;
                if ((lType == LicenseType.Limited || lType == LicenseType.Server) &&
                    (DeployedServersCount <= Count))
                {
                    return true;
                }
                return !TrialIsExpired;
            }
        }

        [XmlIgnore]
        public LicenseSummary LicenseSummary
        {
            get
            {
                switch (LicenseType)
                {
                    case LicenseType.Server:
                        if (DeployedServersCount <= Count)
                        {
                            return LicenseSummary.Licensed;
                        }
                        break;
                    case LicenseType.Trial:
                    case LicenseType.None:
                        // The trial window grows with Count: 2 Trial keys give 30 × 3 = 90 days,
                        // while None (Count 0) gives 30. Limited, People, Multiple and a Server
                        // count below the deployed servers all end as Violation.
                        if ((DateTime.Now.Subtract(InstallationTime).Days <= (trialPeriodLength * (Count + 1))))
                        {
                            return LicenseSummary.Trial;
                        }
                        break;
                }

                return LicenseSummary.Violation;
            }
        }

        [XmlIgnore]
        public bool TrialCleared { get; private set; }

        [XmlIgnore]
        public int TrialDaysLeft
        {
            get
            {
                // Uses the fixed 30 days, not the Count-scaled window in LicenseSummary: installed
                // 10 days ago gives 20, and 45 days ago gives 0 rather than a negative number.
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
        public int DeployedServersCount
        {
            get
            {
                return SPFarm.Local.Solutions[Globals.solutionName].DeployedServers.Count;
            }
        }

        private void CountLicenses()
        {
            // Set before any work, so later reads never re-run the count, even if this run throws
            // partway.
            counted = true;

            if (!keys.Any())
            {
                this.licenseType = LicenseType.None;
                this.count = 0;
                return;
            }

            var bins = Bin.GetAllBins(Assembly.GetExecutingAssembly());

            // Each distinct key is paired with the first bin that contains it; keys no bin
            // contains are dropped, and the rest carry that bin's KeysType string.
            var symbolKeysWithTypes = (from key in keys.Distinct()
                                       select
                                       new { key, correctBin = bins.FirstOrDefault(bin => bin.ContainsKey(key)) } into kv
                                       where kv.correctBin != null
                                       let keyType = kv.correctBin.KeysType
                                       select
                                       new { key = kv.key, keyType }).ToList();

            // Replacing the field means Keys and Count from now on reflect only recognised,
            // de-duplicated keys.
            this.keys = symbolKeysWithTypes.Select(keyWithType => keyWithType.key).ToArray();

            var  symbolKeyTypes = symbolKeysWithTypes
                    .Select(keyWithType => keyWithType.keyType);

            // Only these three strings name a type; any other KeysType is read below as a number
            // to add to the count.
            var distinctSymbolKeyTypes = symbolKeyTypes
                .Where(s => s == "Trial" || s == "Limited" || s == "Server")
                .Distinct();

            // Multiple when two named types appear, or one named type mixes with numeric ones:
            // {Server, Server} passes this test, {Server, 5} does not.
            if (distinctSymbolKeyTypes.Count() > 1 ||
                distinctSymbolKeyTypes.Count() == 1 && symbolKeyTypes.Any(type => type != distinctSymbolKeyTypes.First()))
            {
                this.licenseType = LicenseType.Multiple;
                this.count = 0;
                return;
            }

            if (distinctSymbolKeyTypes.Any())
            {
                this.licenseType = (LicenseType) Enum.Parse(typeof(LicenseType), distinctSymbolKeyTypes.First());
                this.count = this.keys.Count();

                // A Trial key not yet in UsedTrialKeys restarts the trial from now and is added to
                // UsedTrialKeys, which stops that key from restarting it again; TrialCleared tells
                // the caller this happened.
                if ((licenseType == LicenseType.Trial) && keys.Except(UsedTrialKeys).Any())
                {
                    InstallationTime = DateTime.Now;
                    UsedTrialKeys = UsedTrialKeys.Union(keys).ToArray();
                    this.TrialCleared = true;
                }
            }
            else
            {
                // Reached when no key has a named type, including when no key matched any bin,
                // which yields People with count 0; numeric types add up, so "10" and "25" give
                // 35.
                this.licenseType = LicenseType.People;
                this.count = symbolKeyTypes.Aggregate(0, (sum, keyType) => 
                    sum + Int32.Parse(keyType, CultureInfo.InvariantCulture));

            }
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} {1}", LicenseType, Count);
        }

        private const int trialPeriodLength = 30; 

        private LicenseType licenseType;

        private int count;

        private string[] keys;

        private bool counted;
    }
}
