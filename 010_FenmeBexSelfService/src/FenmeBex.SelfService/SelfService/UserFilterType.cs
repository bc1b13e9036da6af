namespace FenmeBex.SelfService
{
  public enum UserFilterType
  {
    Include,
    Exclude
  }
}
