// Stand-in for SharePoint Server's User Profile Service (Microsoft.Office.Server.UserProfiles): the profile
// properties, their sections and the user profiles, kept in the farm. Called members only. Not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;

namespace Microsoft.SharePoint
{
    /// <summary>The service applications a site uses (here, the farm's one User Profile Service application).</summary>
    public class SPServiceContext
    {
        private SPServiceContext()
        {
        }

        public static SPServiceContext GetContext(SPSite site)
        {
            return new SPServiceContext();
        }
    }
}

namespace Microsoft.Office.Server.UserProfiles
{
    public enum ProfileType
    {
        User = 1
    }

    public enum PrivacyPolicy
    {
        Mandatory = 0,
        OptIn = 1,
        OptOut = 2,
        Disabled = 3
    }

    public enum Privacy
    {
        Public = 1,
        Contacts = 2,
        Organization = 4,
        Manager = 8,
        Private = 16
    }

    /// <summary>The User Profile Service application's property schema.</summary>
    public class UserProfileConfigManager
    {
        public UserProfileConfigManager(SPServiceContext serviceContext)
        {
        }

        public ProfilePropertyManager ProfilePropertyManager
        {
            get { return new ProfilePropertyManager(); }
        }

        /// <summary>The properties with the sections among them.</summary>
        public PropertyCollection GetPropertiesWithSection()
        {
            return new PropertyCollection();
        }

        internal static List<ProfilePropertyData> Schema
        {
            get { return FarmData.Current.UserProfiles.Properties; }
        }

        internal static ProfilePropertyData Find(string name, Func<ProfilePropertyData, bool> where)
        {
            lock (FarmData.Current.SyncRoot)
            {
                return Schema.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) && where(p));
            }
        }

        /// <summary>Adds the property (a new one by its name, or marks the core property as in the profile type or subtype).</summary>
        internal static void Store(ProfilePropertyData data, Action<ProfilePropertyData> mark)
        {
            lock (FarmData.Current.SyncRoot)
            {
                ProfilePropertyData stored = Schema.FirstOrDefault(p => string.Equals(p.Name, data.Name, StringComparison.OrdinalIgnoreCase));
                if (stored == null)
                {
                    Schema.Add(stored = data.Copy());
                }

                mark(stored);
            }
        }
    }

    /// <summary>A property or section of the schema; Commit saves a new section.</summary>
    public class Property
    {
        internal Property(ProfilePropertyData data)
        {
            Data = data;
        }

        internal ProfilePropertyData Data { get; private set; }

        public string Name
        {
            get { return Data.Name; }
            set { Data.Name = value; }
        }

        public string DisplayName
        {
            get { return Data.DisplayName; }
            set { Data.DisplayName = value; }
        }

        public void Commit()
        {
            UserProfileConfigManager.Store(Data, stored => stored.DisplayName = Data.DisplayName);
        }
    }

    public class PropertyCollection
    {
        internal PropertyCollection()
        {
        }

        public Property GetSectionByName(string name)
        {
            ProfilePropertyData data = UserProfileConfigManager.Find(name, p => p.IsSection);
            return data == null ? null : new Property(data.Copy());
        }

        public Property Create(bool isSection)
        {
            return new Property(new ProfilePropertyData { IsSection = isSection });
        }
    }

    public class ProfilePropertyManager
    {
        internal ProfilePropertyManager()
        {
        }

        public CorePropertyManager GetCoreProperties()
        {
            return new CorePropertyManager();
        }

        public ProfileTypePropertyManager GetProfileTypeProperties(ProfileType type)
        {
            return new ProfileTypePropertyManager();
        }
    }

    public class CoreProperty : Property
    {
        internal CoreProperty(ProfilePropertyData data)
            : base(data)
        {
        }

        public string Type
        {
            get { return Data.Type; }
            set { Data.Type = value; }
        }

        public int Length
        {
            get { return Data.Length; }
            set { Data.Length = value; }
        }

        public string Description
        {
            get { return Data.Description; }
            set { Data.Description = value; }
        }
    }

    public class CorePropertyManager
    {
        internal CorePropertyManager()
        {
        }

        public CoreProperty Create(bool isSection)
        {
            return new CoreProperty(new ProfilePropertyData { IsSection = isSection });
        }

        public CoreProperty GetPropertyByName(string name)
        {
            ProfilePropertyData data = UserProfileConfigManager.Find(name, p => !p.IsSection);
            return data == null ? null : new CoreProperty(data.Copy());
        }

        public void Add(CoreProperty property)
        {
            UserProfileConfigManager.Store(property.Data, stored => { });
        }
    }

    /// <summary>A core property in the user profile type: where it shows.</summary>
    public class ProfileTypeProperty
    {
        internal ProfileTypeProperty(ProfilePropertyData data)
        {
            Data = data;
        }

        internal ProfilePropertyData Data { get; private set; }

        public bool IsVisibleOnEditor
        {
            get { return Data.IsVisibleOnEditor; }
            set { Data.IsVisibleOnEditor = value; }
        }

        public bool IsVisibleOnViewer
        {
            get { return Data.IsVisibleOnViewer; }
            set { Data.IsVisibleOnViewer = value; }
        }

        /// <summary>Saves the property's settings.</summary>
        public void Commit()
        {
            UserProfileConfigManager.Store(Data, stored => { stored.IsVisibleOnEditor = Data.IsVisibleOnEditor; stored.IsVisibleOnViewer = Data.IsVisibleOnViewer; });
        }
    }

    public class ProfileTypePropertyManager
    {
        internal ProfileTypePropertyManager()
        {
        }

        public ProfileTypeProperty Create(CoreProperty coreProperty)
        {
            return new ProfileTypeProperty(coreProperty.Data.Copy());
        }

        public ProfileTypeProperty GetPropertyByName(string name)
        {
            ProfilePropertyData data = UserProfileConfigManager.Find(name, p => p.InProfileType);
            return data == null ? null : new ProfileTypeProperty(data.Copy());
        }

        public void Add(ProfileTypeProperty property)
        {
            UserProfileConfigManager.Store(property.Data, stored => { stored.InProfileType = true; stored.IsVisibleOnEditor = property.IsVisibleOnEditor; stored.IsVisibleOnViewer = property.IsVisibleOnViewer; });
        }
    }

    public class ProfileSubtypeManager
    {
        private ProfileSubtypeManager()
        {
        }

        public static ProfileSubtypeManager Get(SPServiceContext serviceContext)
        {
            return new ProfileSubtypeManager();
        }

        public static string GetDefaultProfileName(ProfileType type)
        {
            return "UserProfile";
        }

        public ProfileSubtype GetProfileSubtype(string name)
        {
            return new ProfileSubtype();
        }
    }

    public class ProfileSubtype
    {
        internal ProfileSubtype()
        {
        }

        public ProfileSubtypePropertyManager Properties
        {
            get { return new ProfileSubtypePropertyManager(); }
        }
    }

    /// <summary>A property in the default user subtype: its privacy and whether users may edit it.</summary>
    public class ProfileSubtypeProperty
    {
        internal ProfileSubtypeProperty(ProfilePropertyData data)
        {
            Data = data;
        }

        internal ProfilePropertyData Data { get; private set; }

        public PrivacyPolicy PrivacyPolicy
        {
            get { return (PrivacyPolicy)Data.PrivacyPolicy; }
            set { Data.PrivacyPolicy = (int)value; }
        }

        public Privacy DefaultPrivacy
        {
            get { return (Privacy)Data.DefaultPrivacy; }
            set { Data.DefaultPrivacy = (int)value; }
        }

        public bool IsUserEditable
        {
            get { return Data.IsUserEditable; }
            set { Data.IsUserEditable = value; }
        }
    }

    public class ProfileSubtypePropertyManager
    {
        internal ProfileSubtypePropertyManager()
        {
        }

        public ProfileSubtypeProperty Create(ProfileTypeProperty property)
        {
            return new ProfileSubtypeProperty(property.Data.Copy());
        }

        public ProfileSubtypeProperty GetPropertyByName(string name)
        {
            ProfilePropertyData data = UserProfileConfigManager.Find(name, p => p.InSubtype);
            return data == null ? null : new ProfileSubtypeProperty(data.Copy());
        }

        public void Add(ProfileSubtypeProperty property)
        {
            UserProfileConfigManager.Store(property.Data, stored => { stored.InSubtype = true; stored.PrivacyPolicy = property.Data.PrivacyPolicy; stored.DefaultPrivacy = property.Data.DefaultPrivacy; stored.IsUserEditable = property.IsUserEditable; });
        }
    }

    /// <summary>The user profiles of the service application, by account name.</summary>
    public class UserProfileManager : IEnumerable
    {
        public UserProfileManager(SPServiceContext serviceContext)
        {
        }

        public bool UserExists(string accountName)
        {
            return Find(accountName) != null;
        }

        public UserProfile GetUserProfile(string accountName)
        {
            UserProfileData data = Find(accountName);
            if (data == null)
            {
                throw new UserNotFoundException(string.Format("User Not Found: Could not load profile data from the database for user {0}.", accountName));
            }

            return new UserProfile(data);
        }

        /// <summary>A new profile of the account, with its account and preferred name.</summary>
        public UserProfile CreateUserProfile(string accountName)
        {
            lock (FarmData.Current.SyncRoot)
            {
                UserProfileData data = new UserProfileData();
                data.Values["AccountName"] = accountName;
                data.Values["PreferredName"] = accountName.Split('|', '\\').Last();
                FarmData.Current.UserProfiles.Profiles.Add(data);
                return new UserProfile(data);
            }
        }

        public IEnumerator GetEnumerator()
        {
            lock (FarmData.Current.SyncRoot)
            {
                return FarmData.Current.UserProfiles.Profiles.Select(p => new UserProfile(p)).ToList().GetEnumerator();
            }
        }

        private static UserProfileData Find(string accountName)
        {
            lock (FarmData.Current.SyncRoot)
            {
                return FarmData.Current.UserProfiles.Profiles.FirstOrDefault(p => string.Equals(p.Values["AccountName"] as string, accountName, StringComparison.OrdinalIgnoreCase));
            }
        }
    }

    public class UserNotFoundException : Exception
    {
        public UserNotFoundException(string message)
            : base(message)
        {
        }
    }

    /// <summary>A user's profile: its property values, read when it is loaded and saved by Commit.</summary>
    public class UserProfile
    {
        private readonly UserProfileData data;
        private readonly Dictionary<string, object> values;

        internal UserProfile(UserProfileData data)
        {
            this.data = data;
            lock (FarmData.Current.SyncRoot)
            {
                values = new Dictionary<string, object>(data.Values, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>The values of a property of the schema.</summary>
        public UserProfileValueCollection this[string strPropName]
        {
            get { return GetProfileValueCollection(strPropName); }
        }

        public UserProfileValueCollection GetProfileValueCollection(string strPropName)
        {
            if (UserProfileConfigManager.Find(strPropName, p => !p.IsSection) == null)
            {
                throw new ArgumentException(string.Format("Property Not Defined: {0}", strPropName));
            }

            return new UserProfileValueCollection(values, strPropName);
        }

        public void Commit()
        {
            lock (FarmData.Current.SyncRoot)
            {
                data.Values = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>A property's values (one value here).</summary>
    public abstract class ProfileValueCollectionBase : IEnumerable
    {
        private readonly Dictionary<string, object> values;
        private readonly string name;

        internal ProfileValueCollectionBase(Dictionary<string, object> values, string name)
        {
            this.values = values;
            this.name = name;
        }

        public object Value
        {
            get
            {
                object value;
                return values.TryGetValue(name, out value) ? value : null;
            }

            set
            {
                values[name] = value;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return (Value == null ? new object[0] : new[] { Value }).GetEnumerator();
        }
    }

    public class UserProfileValueCollection : ProfileValueCollectionBase
    {
        internal UserProfileValueCollection(Dictionary<string, object> values, string name)
            : base(values, name)
        {
        }
    }
}
