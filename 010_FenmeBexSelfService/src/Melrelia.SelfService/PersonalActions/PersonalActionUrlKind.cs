/*
 * URL form choices; Default is zero, then Relative 1, Absolute 2.
 */
namespace HarePoint.SelfService
{
  public enum PersonalActionUrlKind
  {
    Default = 0,
    Relative,
    Absolute
  }
}
