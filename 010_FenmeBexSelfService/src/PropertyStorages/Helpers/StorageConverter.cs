/*
 * Converts storage kinds to display names and back. The three constants below are shared by both
 * switches, so the two methods invert each other for the known kinds.
 */
namespace HarePoint.SelfService.PropertyStorages
{
    public static class StorageConverter
    {
        private const string ActiveDirectory = "Active Directory";
        private const string SharePoint = "SharePoint";
        private const string UserProfileService = "User Profile Service";

        public static string ToFriendlyName(this StorageType storage)
        {
            switch (storage)
            {
                case StorageType.ActiveDirectory:
                    return ActiveDirectory;
                case StorageType.SharePoint:
                    return SharePoint;
                case StorageType.UserProfileService:
                    return UserProfileService;
                default:
                    // Any other value, such as Unknown, falls back to its enum name, which
                    // ToStorageType does not match and turns into Unknown.
                    return storage.ToString();
            }
        }

        public static StorageType ToStorageType(string friendlyName)
        {
            // Matching is exact and case-sensitive, so a null or differently cased name reaches
            // the default.
            switch (friendlyName)
            {
                case ActiveDirectory:
                    return StorageType.ActiveDirectory;
                case SharePoint:
                    return StorageType.SharePoint;
                case UserProfileService:
                    return StorageType.UserProfileService;
                default:
                    return StorageType.Unknown;
            }
        }
    }
}
