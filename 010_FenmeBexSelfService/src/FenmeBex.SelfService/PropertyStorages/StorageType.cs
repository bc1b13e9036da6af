namespace FenmeBex.SelfService.PropertyStorages
{
  public enum StorageType
  {
    Unknown = 0,

    ActiveDirectory,
    SfenmeBex,
    UserProfileService
  }
}
