namespace HarePoint.SelfService
{
    /// <summary>
    /// The log summary setting (<see cref="AppSettings.SendLogSummary" />) as the profile form names it.
    /// </summary>
    public static class LogSummary
    {
        /// <summary>The changes of each save are mailed on their own, at once: the settings page's Immediately.</summary>
        public const SendLogSummaryPeriod Individual = SendLogSummaryPeriod.Immediately;
    }
}
