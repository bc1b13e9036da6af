using System;
using HarePoint.Licensing;
using HarePoint.Monad;
using Microsoft.SharePoint.Administration;

namespace HarePoint.KnowledgeBase
{
    static class Globals
    {
        public static readonly Version GeneratedVersion = new Version("1.0.937.1023");
        public static readonly Version Version = new Version(GeneratedVersion.Major, GeneratedVersion.Minor, GeneratedVersion.Build, GeneratedVersion.Revision);

        public const string SolutionName = "HarePointKnowledgeBase.wsp";

        /// <summary>The hive folder of SharePoint 2013 in _layouts URLs.</summary>
        public const string NewHivePrefix = "/15";

        public static LicenseInfo GetLicenseInfo()
        {
            return new LicenseInfo(
                Maybe<string>.ToMaybe(SPFarm.Local.GetProperty<string>("HarePointKnowledgeBaseKeys"))
                    .Apply(keys => keys.Split(LicenseInfo.KeysSeparators, StringSplitOptions.RemoveEmptyEntries)).ResultOrDefault,
                SPFarm.Local.GetProperty<DateTime>("HarePointKnowledgeBaseInstallTime"),
                SPFarm.Local.GetProperty<string[]>("HarePointKnowledgeBaseUsedTrialKeys"));
        }
    }
}
