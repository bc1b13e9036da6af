namespace FenmeBex.SelfService
{
  public enum PersonalActionUrlKind
  {
    Default = 0,
    Relative,
    Absolute
  }
}
