using System;
using System.Linq;
using HarePoint.MFA.Licensing;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace HarePoint.MFA.Features.CA.Job
{
    /// <summary>
    /// The daily licence check (jalteren_checker): counts the users with MFA on and records the licence state.
    /// </summary>
    public class LicensingJob : SPJobDefinition
    {
        public const string JobName = "jalteren_checker";

        public LicensingJob()
        {
        }

        public LicensingJob(SPWebApplication webApplication)
            : base(JobName, webApplication, null, SPJobLockType.Job)
        {
            Schedule = new SPDailySchedule { BeginHour = 1 };
        }

        public override void Execute(Guid targetInstanceId)
        {
            using (SPSite site = WebApplication.Sites.First())
            {
                LicenseUtils.CheckLicense(site);
            }
        }
    }
}
