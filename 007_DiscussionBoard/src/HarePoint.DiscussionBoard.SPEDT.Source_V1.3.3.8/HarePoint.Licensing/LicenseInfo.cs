/*
 * Derives a license state from a set of key strings plus an installation time, and is serialized
 * as part of AppProperties. The first read of Type, Count or Keys runs CountLicenses.
 * CountLicenses classifies each key against the embedded hash lists, drops unrecognized and
 * duplicate keys, and combines the kinds it finds into one LicenseType and a count. Later reads
 * reuse that result. LicenseSummary, Violation and TrialDaysLeft compare the result with the days
 * elapsed since installation, or with the number of farm servers the solution is deployed to.
 * GetStatus turns the summary into a localized message.
 */
#region usings

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using HarePoint.DiscussionBoard;

#endregion

namespace HarePoint.Licensing
{
    [Serializable]
    public class LicenseInfo
    {
        protected static bool _testMode = false;

        /// <summary>
        /// The number of days granted for the base period and again for each counted license.
        /// </summary>
        private const int trialPeriodLength = 30;
        private LicenseType type;
        private int count;
        private string[] keys;
        private bool violation;
        private bool counted;

        [XmlIgnore]
        public LicenseType Type
        {
            get
            {
                if (!counted) CountLicenses();
                return type;
            }
        }

        [XmlIgnore]
        public LicenseSummary LicenseSummary
        {
            get
            {
                switch (Type)
                {
                    case LicenseType.Trial:
                    case LicenseType.Limited:
                        {
                            // Trial and limited licenses stay valid for 30 days per counted key
                            // plus one base period. For example, Count 2 allows 90 days after
                            // installation, and day 91 is a violation.
                            if (DateTime.Now.Subtract(InstallationTime).Days <= trialPeriodLength * (Count + 1))
                                return LicenseSummary.Trial;
                            return LicenseSummary.Violation;
                        }
                    case LicenseType.Server:
                        {
                            // A server license needs at least as many counted keys as farm servers
                            // the solution is deployed to. For example, 3 servers with Count 2 is
                            // a violation.
                            if (DeployedServersCount <= Count)
                                return LicenseSummary.Licensed;
                            return LicenseSummary.Violation;
                        }
                    // Every other type, including None, People and Multiple, counts as a
                    // violation.
                    default: return LicenseSummary.Violation;
                }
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

        /// <summary>
        /// This property is serialized. Reading it triggers CountLicenses, so after the first read
        /// it holds only the recognized, distinct keys.
        /// </summary>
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

        [XmlAttribute]
        public DateTime InstallationTime { get; set; }

        [XmlAttribute]
        public DateTime LastCheck { get; set; }

        [XmlAttribute]
        public bool Violation
        {
            get
            {
                // The getter recomputes the answer from the license state, using the same limits
                // as LicenseSummary.
                switch (Type)
                {
                    case LicenseType.Trial:
                    case LicenseType.Limited:
                        return DateTime.Now.Subtract(InstallationTime).Days > trialPeriodLength * (Count + 1);
                    case LicenseType.Server:
                        return DeployedServersCount > Count;
                    default: return false;
                }
            }

            set
            {
                violation = value;
            }
        }

        [XmlIgnore]
        public int TrialDaysLeft
        {
            get
            {
                // Computes the days left in the base period; only for the Trial type it adds 30
                // days per counted key, and it clamps the result at zero. For example, a Trial
                // with Count 1 installed 10 days ago gives 30 - 10 + 30 = 50.
                int result = trialPeriodLength - DateTime.Now.Subtract(InstallationTime).Days;
                if (Type == LicenseType.Trial)
                    result += trialPeriodLength * Count;

                return result < 0 ? 0 : result;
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
                // Looks up the solution package named Globals.SolutionName + ".wsp" in the local
                // farm and counts the servers it is deployed to.
                return SPFarm.Local.Solutions[Globals.SolutionName + ".wsp"].DeployedServers.Count;
            }
        }

        /// <summary>
        /// A new object has no keys, has not been counted yet, and records the current time as its
        /// installation time. Restoring from XML then overwrites these with the stored values.
        /// </summary>
        public LicenseInfo()
        {
            type = LicenseType.None;
            count = 0;
            keys = new string[0];

            InstallationTime = DateTime.Now;
            LastCheck = DateTime.MinValue;
            violation = false;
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
        /// Each recognized key contributes its kind. A numeric kind adds that number to count and
        /// sets People; any other kind adds 1 and sets its named flag, if there is one. For
        /// example, two different keys of kind "Trial" give Trial with count 2. A repeated key
        /// string or an "Incorrect" key is skipped.
        /// </summary>
        private void CountLicenses()
        {
            type = LicenseType.None;
            count = 0;
            List<string> checkedKeys = new List<string>();
            string[] types;

            CheckLicenseKeys(keys, out types);

            for (int i = 0; i < keys.Length; i++)
            {
                if (types[i] == "Incorrect" || checkedKeys.Contains(keys[i])) continue;

                int num;
                bool isNumber = int.TryParse(types[i], out num);
                if (!isNumber) num = 1;

                count += num;
                checkedKeys.Add(keys[i]);
                switch (types[i])
                {
                    case "Trial": type |= LicenseType.Trial; break;
                    case "Limited": type |= LicenseType.Limited; break;
                    case "Server": type |= LicenseType.Server; break;
                    default:
                        if (isNumber) type |= LicenseType.People;
                        break;
                }
            }

            // When the combined flags match none of the four single kinds, the type becomes
            // Multiple and the count is reset to zero.
            if (type != LicenseType.None)
            {
                type ^= LicenseType.None;
                if (type != LicenseType.Trial &&
                    type != LicenseType.Limited &&
                    type != LicenseType.People &&
                    type != LicenseType.Server)
                {
                    type = LicenseType.Multiple;
                    count = 0;
                }
            }
            // Keys is replaced by the accepted keys alone, in their original order.
            keys = checkedKeys.ToArray();
            counted = true;
        }

        /// <summary>
        /// Each key gets the KeysType of the first Bin whose list contains it, or "Incorrect" if no
        /// Bin does. The Bins are loaded again from the assembly's resources on every call.
        /// </summary>
        private static void CheckLicenseKeys(string[] keys, out string[] types)
        {
            List<Bin> bins = Bin.GetAllBins(Assembly.GetExecutingAssembly());

            types = new string[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                types[i] = "Incorrect";
                foreach (Bin bin in bins)
                    if (bin.ContainsKey(keys[i]))
                    {
                        types[i] = bin.KeysType;
                        break;
                    }
            }
        }

        public override string ToString()
        {
            return string.Format("{0} {1}", Type, Count);
        }

        public string GetStatus()
        {
            uint langId = SPContext.Current.Web.Language;
            string status = string.Empty;
            switch (LicenseSummary)
            {
                case LicenseSummary.Trial:
                    status = Globals.GetLocalizedStringFormat("TrialModeDaysLeftSatus", langId, TrialDaysLeft);
                    break;
                case LicenseSummary.Violation:
                    status = Globals.GetLocalizedString("TrialModeExpiredStatus", langId);
                    break;
                case LicenseSummary.Licensed:
                    // In the licensed state a message is shown only when _testMode is set;
                    // otherwise the status is empty.
                    status = _testMode ? Globals.GetLocalizedString("ProductIsLicensedStatus", langId) : string.Empty;
                    break;
            }
            return status;
        }
    }
}
