using System;

namespace HarePoint.SharePoint.HelpDesk.Licensing
{
    /// <summary>
    /// HelpDesk's licence state. No licence key is in this build, so it is never registered: the trial runs
    /// from the date the farm configuration records.
    /// </summary>
    public class MLLicenseStatus
    {
        private const int TrialDays = 30;

        public MLLicenseStatus(DateTime trialStartDate)
        {
            MaxTrialLeft = Math.Max(0, TrialDays - (DateTime.Now - trialStartDate).Days);
        }

        public bool Registered
        {
            get { return false; }
        }

        public bool TrialOrRegistered
        {
            get { return Registered || MaxTrialLeft > 0; }
        }

        /// <summary>
        /// Days of trial left.
        /// </summary>
        public int MaxTrialLeft { get; private set; }
    }
}
