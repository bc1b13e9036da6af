/*
 * Summary schedule, numbered 0 to 4 in order; Immediately is the default.
 */
namespace HarePoint.SelfService
{
  public enum SendLogSummaryPeriod
  {
    Immediately = 0,
    Daily,
    Weekly,
    Monthly,
    Never
  }
}
