/*
 * Where property values are stored; Unknown is zero, the default.
 */
namespace HarePoint.SelfService.PropertyStorages
{
  public enum StorageType
  {
    Unknown = 0,

    ActiveDirectory,
    SharePoint,
    UserProfileService
  }
}
