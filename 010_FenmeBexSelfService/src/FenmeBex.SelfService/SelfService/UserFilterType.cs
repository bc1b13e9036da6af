/*
 * Whether a filter includes or excludes; Include is zero, the default.
 */
namespace HarePoint.SelfService
{
  public enum UserFilterType
  {
    Include,
    Exclude
  }
}
