/*
 * Routes per-user property reads and writes to a storage picked by the property's storage type,
 * either Active Directory or the SharePoint site user information list. An unregistered type falls
 * back to a stub storage that does nothing. The static constructor registers both storages in one
 * shared dictionary. GetPropertyValue and StorePropertyValue switch on the property syntax to call
 * the matching typed method of that storage. The abstract base class turns typed values into raw
 * single or multi values and hands them to two per-storage helpers. Each concrete storage caches
 * per-user directory entries or list items by user ID, which Unregister drops.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Microsoft.SharePoint;
using System.DirectoryServices;
using HarePoint.SelfService.PropertyTypes;
using HarePoint.SelfService.PropertyValueTypes;
using HarePoint.Diagnostics;
using HarePoint.Extensions;
using HarePoint.Monad;
using System.Globalization;
using System.DirectoryServices.ActiveDirectory;

#endregion

namespace HarePoint.SelfService.PropertyStorages
{
    /// <summary>
    /// Provides method for work with properties.
    /// </summary>
    internal static class PropertyStorageManager
    {
        #region Static fields

        /// <summary>
        /// Collection of all storages.
        /// </summary>
        private static Dictionary<StorageType, PropertyStorage> _storages;

        #endregion

        #region Constructors

        /// <summary>
        /// Static constructor.
        /// </summary>
        static PropertyStorageManager()
        {
            // The dictionary has to exist before the two Initialize calls below, because each one
            // calls AddStorage, which writes into it. With the order reversed, the first
            // registration would throw a NullReferenceException.
            _storages = new Dictionary<StorageType, PropertyStorage>();
            // Only these two registrations are made, so AvailableStorageTypes and every loop over
            // _storages see exactly the Active Directory and SharePoint storages.
            ActiveDirectoryPropertyStorage.Initialize();
            SharePointPropertyStorage.Initialize();
        }

        #endregion

        #region Static properties

        /// <summary>
        /// Gets available storage types.
        /// </summary>
        public static IEnumerable<StorageType> AvailableStorageTypes
        {
            // Returns the dictionary's key collection itself, not a copied list, so it reflects
            // the registrations as they stand when it is enumerated.
            get { return _storages.Keys; }
        }

        #endregion

        #region Static private properties

        /// <summary>
        /// Gets storage by storage type.
        /// </summary>
        /// <param name="type">Storage type.</param>
        /// <returns>Property storage.</returns>
        private static PropertyStorage GetStorage(StorageType type)
        {
            // An unregistered type gets a new NullStorage on every call instead of null. Its
            // overridden getters return null and every store call ends in empty methods, so
            // callers never need a null check on the storage.
            if (!_storages.ContainsKey(type))
                return new NullStorage();

            return _storages[type];
        }

        #endregion

        #region Static methods
        
        /// <summary>
        /// Registers one storage.
        /// </summary>
        /// <param name="type">Storage type.</param>
        /// <param name="storage">Storage.</param>
        private static void AddStorage(StorageType type, PropertyStorage storage)
        {
            // The indexer assignment replaces an earlier registration for the same type, where
            // Dictionary.Add would throw on a duplicate key.
            _storages[type] = storage;
        }

        /// <summary>
        /// Unregister all storages.
        /// </summary>
        /// <param name="user">User.</param>
        public static void Unregister(User user)
        {
            // Lets every storage drop its cached objects for this user, so the next read or write
            // for the user builds a fresh directory entry or list item.
            foreach (PropertyStorage storage in _storages.Values)
                storage.Unregister(user);
        }
        #region GetPropertyValue

        /// <summary>
        /// Gets property value from suitable storage.
        /// </summary>
        /// <param name="user">User.</param>
        /// <param name="property">Property.</param>
        /// <returns>Property value.</returns>
        public static IPropertyValue GetPropertyValue(User user, Property property)
        {
            // The read goes through two private layers; the second one does the storage choice and
            // the syntax switch.
            return GetPropertyValueInternal(user, property);
        }

        /// <summary>
        /// Gets property from specified storage.
        /// </summary>
        /// <param name="user">User.</param>
        /// <param name="property">Property.</param>
        /// <returns>Property value.</returns>
        private static IPropertyValue GetPropertyValueInternal(User user, Property property)
        {
            // The callee does the actual read by dispatching on the property syntax, despite its
            // name.
            return SavePropertyValeuInternal(user, property);
        }

        /// <summary>
        /// Several syntaxes share one reader. Date and DateNoYear both read a date, DateTime and
        /// Time both read a date-time, and Choice, RichText and Text all read plain text. Any
        /// syntax not listed, such as Unknown, returns null without touching the storage.
        /// </summary>
        private static IPropertyValue SavePropertyValeuInternal(User user, Property property)
        {
            // A property whose storage type is not registered reaches NullStorage here.
            PropertyStorage storage = GetStorage(property.Storage);

            // The returned object's concrete type follows the syntax. For example, an Integer
            // property gives an IntegerPropertyValue, or null when the storage has no readable
            // value.
            switch (property.Syntax)
            {
                case PropertySyntax.Boolean:
                    return storage.GetBooleanPropertyValue(user, property);
                case PropertySyntax.Integer:
                    return storage.GetIntegerPropertyValue(user, property);
                case PropertySyntax.Number:
                    return storage.GetNumberPropertyValue(user, property);
                case PropertySyntax.Date:
                case PropertySyntax.DateNoYear:
                    return storage.GetDatePropertyValue(user, property);
                case PropertySyntax.DateTime:
                case PropertySyntax.Time:
                    return storage.GetDateTimePropertyValue(user, property);
                case PropertySyntax.Choice:
                case PropertySyntax.RichText:
                case PropertySyntax.Text:
                    return storage.GetTextPropertyValue(user, property);
                case PropertySyntax.Taxonomic:
                    return storage.GetTaxonomicPropertyValue(user, property);
                case PropertySyntax.MultiChoice:
                    return storage.GetMultiChoicePropertyValue(user, property);
                case PropertySyntax.User:
                    return storage.GetUserPropertyValue(user, property);
                case PropertySyntax.Url:
                    return storage.GetUrlPropertyValue(user, property);
                case PropertySyntax.Photo:
                    return storage.GetPhotoPropertyValue(user, property);
                case PropertySyntax.DN:
                    return storage.GetDNPropertyValue(user, property);
                case PropertySyntax.Country:
                    return storage.GetCountryPropertyValue(user, property);
                default:
                    return null;
            }
        }

        #endregion

        #region StorePropertyValue

        /// <summary>
        /// Stores property value to suitable storage.
        /// </summary>
        /// <param name="user">User.</param>
        /// <param name="property">Property.</param>
        /// <param name="value">Property value to store.</param>
        public static void StorePropertyValue(User user, Property property, IPropertyValue value)
        {
            // The same storage choice as for reads, so a property of an unregistered storage type
            // is silently not written.
            PropertyStorage storage = GetStorage(property.Storage);

            // The caller's value is wrapped so that each case casts it to the expected value class
            // through Apply and reads the outcome with ResultOrDefault. Every store method of the
            // storages accepts null and then writes null or an empty value set.
            Maybe<IPropertyValue> idValue = Maybe<IPropertyValue>.ToMaybe(value);

            // There is no default branch, so a syntax not listed here, such as Unknown, is neither
            // stored nor reported.
            switch (property.Syntax)
            {
                case PropertySyntax.Boolean:
                    
                    // The grouping of syntaxes matches the read switch above, so a value read for
                    // a property can be handed back here unchanged.
                    storage.StoreBooleanPropertyValue(user, property, idValue.Apply(v => v.DoCastToBooleanPropertyValue()).ResultOrDefault);
                    break;

                case PropertySyntax.Integer:
                    
                    storage.StoreIntegerPropertyValue(user, property, idValue.Apply(v => v.DoCastToIntegerPropertyValue()).ResultOrDefault);
                    break;

                case PropertySyntax.Number:

                    storage.StoreNumberPropertyValue(user, property, idValue.Apply(v => v.DoCastToNumberPropertyValue()).ResultOrDefault);
                    break;

                case PropertySyntax.Date:
                case PropertySyntax.DateNoYear:

                    storage.StoreDatePropertyValue(user, property, idValue.Apply(v => v.DoCastToDatePropertyValue()).ResultOrDefault);
                    break;

                case PropertySyntax.DateTime:
                case PropertySyntax.Time:

                    storage.StoreDateTimePropertyValue(user, property, idValue.Apply(v => v.DoCastToDateTimePropertyValue()).ResultOrDefault);
                    break;

                case PropertySyntax.Choice:
                case PropertySyntax.RichText:
                case PropertySyntax.Text:

                    storage.StoreTextPropertyValue(user, property, idValue.Apply(v => v.DoCastToTextPropertyValue()).ResultOrDefault);
                    break;

                case PropertySyntax.Taxonomic:

                    // Taxonomic values are cast at two levels: the whole value to a multi-valued
                    // container, then each element to a text value. This matches the element type
                    // that GetTaxonomicPropertyValue produces.
                    storage.StoreTaxonomicPropertyValue(user, property, idValue.Apply(vs => vs.DoCastToMultiValuedPropertyValue(v => v.DoCastToTextPropertyValue())).ResultOrDefault);
                    break;

                case PropertySyntax.MultiChoice:

                    storage.StoreMultiChoicePropertyValue(user, property, idValue.Apply(v => v.DoCastToMultiChoicePropertyValue()).ResultOrDefault);
                    break;

                case PropertySyntax.User:

                    storage.StoreUserPropertyValue(user, property, idValue.Apply(v => v.DoCastToUserPropertyValue()).ResultOrDefault);
                    break;

                case PropertySyntax.Url:

                    storage.StoreUrlPropertyValue(user, property, idValue.Apply(v => v.DoCastToUrlPropertyValue()).ResultOrDefault);
                    break;

                case PropertySyntax.Photo:

                    storage.StorePhotoPropertyValue(user, property, idValue.Apply(v => v.DoCastToPhotoPropertyValue()).ResultOrDefault);
                    break;

                case PropertySyntax.DN:

                    storage.StoreDNPropertyValue(user, property, idValue.Apply(v => v.DoCastToDNPropertyValue()).ResultOrDefault);
                    break;

                case PropertySyntax.Country:

                    storage.StoreCountryPropertyValue(user, property, idValue.Apply(v => v.DoCastToCountryPropertyValue()).ResultOrDefault);
                    break;
            }
        }

        #endregion

        #region GetAvailableProperties

        /// <summary>
        /// Gets dictionary of all available properties in all available storages.
        /// </summary>
        /// <returns>Dictionary of properties.</returns>
        public static Dictionary<StorageType, IEnumerable<PropertyDescription>> GetAvailableProperties()
        {
            // A new dictionary is built on each call, so callers can change the result without
            // touching the registered storages.
            Dictionary<StorageType, IEnumerable<PropertyDescription>> availableProperties = new Dictionary<StorageType, IEnumerable<PropertyDescription>>();

            foreach (StorageType storageType in _storages.Keys)
            {
                // Both registered storages read SPContext.Current while listing properties, so
                // this needs a SharePoint request context. For Active Directory it may also fill
                // the settings list on first use.
                availableProperties[storageType] = _storages[storageType].GetAvailableProperties();
            }

            return availableProperties;
        }

        /// <summary>
        /// Gets available properties for specified storage.
        /// </summary>
        /// <param name="storageType">Storage type.</param>
        /// <returns>Collection of properties.</returns>
        public static IEnumerable<PropertyDescription> GetAvailableProperties(StorageType storageType)
        {
            // An unregistered storage type yields the empty array from NullStorage rather than
            // null.
            return GetStorage(storageType).GetAvailableProperties();
        }

        #endregion

        #region CacheAvailableProperties

        /// <summary>
        /// Caches list of availabe properties.
        /// </summary>
        public static void CacheAvailableProperties()
        {
            // The lists each storage returns are discarded here. Active Directory rewrites its
            // settings list from the schema, while the SharePoint storage returns an empty array
            // and stores nothing.
            foreach (PropertyStorage storage in _storages.Values)
            {
                storage.CacheAvailableProperties();
            }
        }

        /// <summary>
        /// Caches list of availabe properties for specified storage.
        /// </summary>
        public static void CacheAvailableProperties(StorageType storageType)
        {
            // An unregistered type ends at NullStorage, so the call has no effect.
            GetStorage(storageType).CacheAvailableProperties();
        }

        #endregion

        #region GetAdditionalPropertyName

        /// <summary>
        /// Gets additional property name (if any), associated with specified one.
        /// </summary>
        /// <param name="storage">Storage.</param>
        /// <param name="propertyName">Name of a property to ge returned.</param>
        /// <returns>Additional property name (if any), associated with specified one.</returns>
        public static string GetAdditionalPropertyName(StorageType storage, string propertyName)
        {
            // The lookup uses the common property set that the factory defines for the storage,
            // not the storage's live attribute list.
            PropertyCollection commonProeprties = PropertyFactories.PropertyFactory.GetCommonProperties(storage);

            // The name match ignores case, so "Mail" and "mail" find the same common property.
            Property property = commonProeprties.FirstOrDefault(p => string.Equals(p.PropertyName, propertyName, StringComparison.OrdinalIgnoreCase));

            // Returns null both when no common property has this name and when the match has no
            // additional property set.
            return property == null ? null : property.AdditionalProperty;
        }

        #endregion

        /// <summary>
        /// Obtains the name of a file from an account name by replacing any unsupported character(s).
        /// </summary>
        /// <param name="accountName">The account name of user.</param>
        /// <returns>A file name.</returns>
        public static string GetFileNameFromAccountName(string accountName)
        {
            // Each listed string is replaced with "_" in turn. For example, "DOMAIN\a b:c" becomes
            // "DOMAIN_a_b_c". accountName must not be null, because the first Replace call would
            // throw.
            string[] charsToReplace = { " ", "<", ">", "{", "}", @"\", "/", "#", "%", "&", ":", "*", "?", "\"", "<", ">", "|" };
            // Aggregate feeds the result of each Replace into the next, starting from the account
            // name, so the replacements run in array order.
            return charsToReplace.Aggregate(accountName, (fileName, charToReplace) => fileName.Replace(charToReplace, "_"));
        }

        #endregion

        #region Classes

        /// <summary>
        /// Provides the base class for all property storages.
        /// </summary>
        private abstract class PropertyStorage
        {
            #region Abstract methods

            #region Cache managing

            /// <summary>
            /// Unregisters user.
            /// </summary>
            /// <param name="user">User.</param>
            public abstract void Unregister(User user);

            /// <summary>
            /// Implementations return the property list they cached. The Active Directory storage
            /// also writes that list into its settings list.
            /// </summary>
            public abstract IEnumerable<PropertyDescription> CacheAvailableProperties();

            #endregion

            #region Load/save methods

            /// <summary>
            /// Returns descriptions of the properties this storage can read and write for a user.
            /// </summary>
            public abstract IEnumerable<PropertyDescription> GetAvailableProperties();

            /// <summary>
            /// The core read primitive every storage supplies. It returns the raw values of the
            /// named attribute or field, and null when the user cannot be resolved.
            /// </summary>
            protected abstract IEnumerable<object> GetPropertyMultiValueHelper(User user, string propertyName);

            /// <summary>
            /// The core write primitive. It replaces all values of the named attribute with the
            /// given ones, and a null sequence leaves the attribute empty.
            /// </summary>
            protected abstract void StorePropertyMultiValueHelper<T>(User user, string propertyName, IEnumerable<T> values);

            #endregion

            #endregion

            #region Virtual methods

            #region Load methods

            /// <summary>
            /// Each single-valued getter works the same way. It reads the first raw value through
            /// GetPropertyValueHelper, keeps null as null, and turns any exception, including a
            /// failed cast, into null. For example, a stored string "true" fails the bool unboxing
            /// and gives null.
            /// </summary>
            public virtual BooleanPropertyValue GetBooleanPropertyValue(User user, Property property)
            {
                try
                {
                    object value = GetPropertyValueHelper(user, property.PropertyName);

                    return value == null ? null : new BooleanPropertyValue((bool)value);
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// The stored value is taken as a country name and resolved through
            /// CountryProperty.GetCountryByName, so whatever that lookup returns for an unknown
            /// name is passed through.
            /// </summary>
            public virtual CountryPropertyValue GetCountryPropertyValue(User user, Property property)
            {
                try
                {
                    object value = GetPropertyValueHelper(user, property.PropertyName);

                    return value == null ? null : CountryProperty.GetCountryByName((string)value);
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// The distinguished name is wrapped with the user's own credentials, so later
            /// resolution of the name can bind as that user.
            /// </summary>
            public virtual DNPropertyValue GetDNPropertyValue(User user, Property property)
            {
                try
                {
                    object value = GetPropertyValueHelper(user, property.PropertyName);

                    return value == null ? null : new DNPropertyValue((string)value, null, user.Credentials);
                }
                catch
                {
                    return null;
                }
            }

            public virtual DatePropertyValue GetDatePropertyValue(User user, Property property)
            {
                // The same read written as a wrapper chain: the first raw value is cast to
                // DateTime and wrapped, and ResultOrDefault yields null when any step of the chain
                // produced no value.
                return Maybe<User>.ToMaybe(user).TryApply(u => GetPropertyValueHelper(u, property.PropertyName)).Cast<DateTime>().Apply(date => new DatePropertyValue(date)).ResultOrDefault;
            }

            public virtual DateTimePropertyValue GetDateTimePropertyValue(User user, Property property)
            {
                try
                {
                    object value = GetPropertyValueHelper(user, property.PropertyName);

                    return value == null ? null : new DateTimePropertyValue((DateTime)value);
                }
                catch
                {
                    return null;
                }
            }

            public virtual IntegerPropertyValue GetIntegerPropertyValue(User user, Property property)
            {
                try
                {
                    object value = GetPropertyValueHelper(user, property.PropertyName);

                    // Unboxing needs the boxed type to be exactly int. A value boxed as long, for
                    // example, throws InvalidCastException and gives null.
                    return value == null ? null : new IntegerPropertyValue((int)value);
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// A multi-valued read that takes every raw value as a choice string. A null sequence
            /// from the helper gives null instead of an empty value.
            /// </summary>
            public virtual MultiChoicePropertyValue GetMultiChoicePropertyValue(User user, Property property)
            {
                try
                {
                    IEnumerable<object> value = GetPropertyMultiValueHelper(user, property.PropertyName);

                    return value == null ? null : new MultiChoicePropertyValue(value.Cast<string>());
                }
                catch
                {
                    return null;
                }
            }

            public virtual NumberPropertyValue GetNumberPropertyValue(User user, Property property)
            {
                try
                {
                    object value = GetPropertyValueHelper(user, property.PropertyName);

                    // The stored object must be a boxed double. A boxed int or a decimal fails the
                    // unboxing and gives null.
                    return value == null ? null : new NumberPropertyValue((double)value);
                }
                catch
                {
                    return null;
                }
            }

            public virtual PhotoPropertyValue GetPhotoPropertyValue(User user, Property property)
            {
                try
                {
                    object value = GetPropertyValueHelper(user, property.PropertyName);

                    // The raw value must already be a byte array, such as the content of a binary
                    // attribute.
                    return value == null ? null : new PhotoPropertyValue((byte[])value);
                }
                catch
                {
                    return null;
                }
            }

            public virtual MultiValuedPropertyValue<TextPropertyValue> GetTaxonomicPropertyValue(User user, Property property)
            {
                // The raw values are cast to strings and each becomes a TextPropertyValue. They
                // are then gathered into a multi-valued container that also receives the element
                // cast used when values are later converted back.
                return Maybe<User>.ToMaybe(user).TryApply(u => GetPropertyMultiValueHelper(u, property.PropertyName)).Apply(objs => objs.Cast<string>()).Apply(ss => ss.Select(s => new TextPropertyValue(s))).Apply(vs => new MultiValuedPropertyValue<TextPropertyValue>(vs, v => v.DoCastToTextPropertyValue())).ResultOrDefault;
            }

            public virtual TextPropertyValue GetTextPropertyValue(User user, Property property)
            {
                try
                {
                    object value = GetPropertyValueHelper(user, property.PropertyName);

                    return value == null ? null : new TextPropertyValue((string)value);
                }
                catch
                {
                    return null;
                }
            }

            public virtual UrlPropertyValue GetUrlPropertyValue(User user, Property property)
            {
                try
                {
                    object value = GetPropertyValueHelper(user, property.PropertyName);

                    // The stored value holds only the address, so the description is set to an
                    // empty string.
                    return value == null ? null : new UrlPropertyValue((string)value, string.Empty);
                }
                catch
                {
                    return null;
                }
            }

            public virtual UserPropertyValue GetUserPropertyValue(User user, Property property)
            {
                try
                {
                    IEnumerable<object> value = GetPropertyMultiValueHelper(user, property.PropertyName);
                    // Each raw value must be a SharePoint principal, a user or a group, for the
                    // result to be built.
                    return value == null ? null : new UserPropertyValue(value.Cast<SPPrincipal>());
                }
                catch
                {
                    return null;
                }
            }

            #endregion

            #region Save methods

            /// <summary>
            /// Each store method unwraps its typed value to a raw value, or to null, and passes it
            /// on. Value types are cast to object so that the conditional has one type shared with
            /// null.
            /// </summary>
            public virtual void StoreBooleanPropertyValue(User user, Property property, BooleanPropertyValue value)
            {
                StorePropertyValueHelper(user, property.PropertyName, value == null ? null : (object)value.Value);
            }

            public virtual void StoreCountryPropertyValue(User user, Property property, CountryPropertyValue value)
            {
                StorePropertyValueHelper(user, property.PropertyName, value == null ? null : value.Name);
            }

            public virtual void StoreDNPropertyValue(User user, Property property, DNPropertyValue value)
            {
                StorePropertyValueHelper(user, property.PropertyName, value == null ? null : value.DN);
            }

            public virtual void StoreDatePropertyValue(User user, Property property, DatePropertyValue value)
            {
                // The same unwrapping written as a wrapper chain; a null value ends as null.
                StorePropertyValueHelper(user, property.PropertyName, Maybe<DatePropertyValue>.ToMaybe(value).Apply(v => v.Date).Cast<object>().ResultOrDefault);
            }

            public virtual void StoreDateTimePropertyValue(User user, Property property, DateTimePropertyValue value)
            {
                StorePropertyValueHelper(user, property.PropertyName, value == null ? null : (object)value.DateTime);
            }

            public virtual void StoreIntegerPropertyValue(User user, Property property, IntegerPropertyValue value)
            {
                StorePropertyValueHelper(user, property.PropertyName, value == null ? null : (object)value.Value);
            }

            public virtual void StoreMultiChoicePropertyValue(User user, Property property, MultiChoicePropertyValue value)
            {
                // Multi-valued writes go straight to the multi-value helper, and a null value
                // passes a null sequence, which clears the attribute.
                StorePropertyMultiValueHelper(user, property.PropertyName, value == null ? null : value.Values);
            }

            public virtual void StoreNumberPropertyValue(User user, Property property, NumberPropertyValue value)
            {
                StorePropertyValueHelper(user, property.PropertyName, value == null ? null : (object)value.Value);
            }

            public virtual void StorePhotoPropertyValue(User user, Property property, PhotoPropertyValue value)
            {
                StorePropertyValueHelper(user, property.PropertyName, value == null ? null : value.Value);
            }

            public virtual void StoreTaxonomicPropertyValue(User user, Property property, MultiValuedPropertyValue<TextPropertyValue> values)
            {
                // Only the text of each taxonomic element is written.
                StorePropertyMultiValueHelper(user, property.PropertyName, values == null ? null : values.Select(value => value.Text));
            }

            public virtual void StoreTextPropertyValue(User user, Property property, TextPropertyValue value)
            {
                StorePropertyValueHelper(user, property.PropertyName, value == null ? null : value.Text);
            }

            public virtual void StoreUrlPropertyValue(User user, Property property, UrlPropertyValue value)
            {
                StorePropertyValueHelper(user, property.PropertyName, value == null ? null : value.Url);
            }

            public virtual void StoreUserPropertyValue(User user, Property property, UserPropertyValue value)
            {
                // Principals are cast to object so the generic helper receives one element type
                // whatever the principal class.
                StorePropertyMultiValueHelper(user, property.PropertyName, value == null ? null : value.Principals.Cast<object>());
            }
            #endregion

            #region Helpers

            #region Load helpers

            protected virtual object GetPropertyValueHelper(User user, string propertyName)
            {
                // The default single read takes the first raw value, and FirstOrDefault gives null
                // for an attribute with no values. A null sequence from the multi helper makes
                // FirstOrDefault throw ArgumentNullException, which the calling getters turn into
                // null.
                return GetPropertyMultiValueHelper(user, propertyName).FirstOrDefault();
            }

            #endregion

            #region Save helpers

            protected virtual void StorePropertyValueHelper<T>(User user, string propertyName, T value)
            {
                // The default single write sends a one-element array. A null value becomes an
                // array holding only null, which the Active Directory helper skips, so the
                // attribute is cleared.
                StorePropertyMultiValueHelper(user, propertyName, new[] { value });
            }

            #endregion

            #endregion

            #endregion

        }

        /// <summary>
        /// Reads and writes user attributes through directory entries. A domain entry and a user
        /// entry are cached per user ID, and both caches are guarded by locking _userEntries.
        /// </summary>
        private sealed class ActiveDirectoryPropertyStorage : PropertyStorage
        {
            #region Static methods

            /// <summary>
            /// Initializes Active Directory storage.
            /// </summary>
            public static void Initialize()
            {
                // The private constructor leaves this method as the only way to create the
                // storage, so one instance is registered.
                AddStorage(StorageType.ActiveDirectory, new ActiveDirectoryPropertyStorage());
            }

            #endregion

            #region Fields

            /// <summary>
            /// Maps a user ID to its directory entry. A stored null marks a failed lookup, and the
            /// next access retries it because the lookups treat null like a missing key.
            /// </summary>
            private readonly Dictionary<Guid, DirectoryEntry> _userEntries = new Dictionary<Guid, DirectoryEntry>();
            /// <summary>
            /// Maps a user ID to the bound domain root used as the search base for that user.
            /// </summary>
            private readonly Dictionary<Guid, DirectoryEntry> _domainEntries = new Dictionary<Guid, DirectoryEntry>();

            #endregion

            #region Constructors

            /// <summary>
            /// Private constructor for singleton pattern.
            /// </summary>
            private ActiveDirectoryPropertyStorage()
            {
            }

            #endregion

            #region Methods

            /// <summary>
            /// Unregisters user.
            /// </summary>
            /// <param name="user">User.</param>
            public override void Unregister(User user)
            {
                // The same lock object guards both dictionaries, here and in both lookups, so
                // clearing a user cannot interleave with a lookup that fills them.
                lock (_userEntries)
                {
                // Both cached entries are disposed and removed, so the next access binds again.
                ClearUserCache(_userEntries, user);
                ClearUserCache(_domainEntries, user);
                }
            }

            /// <summary>
            /// Gets user domain entry.
            /// </summary>
            /// <param name="user">User.</param>
            /// <returns>Domain entry.</returns>
            private DirectoryEntry GetDomainEntry(User user)
            {
                lock (_userEntries)
                {
                // A missing key or a stored null both lead to a fresh bind attempt.
                if (!_domainEntries.ContainsKey(user.ID) || _domainEntries[user.ID] == null)
                {
                    DirectoryEntry entry = null;
                    try
                    {
                        entry = Credentials.IsNullOrEmpty(user.Credentials)
                                    ? new DirectoryEntry(string.Format(CultureInfo.InvariantCulture, "LDAP://{0}", user.Domain))
                                    : new DirectoryEntry(string.Format(CultureInfo.InvariantCulture, "LDAP://{0}", user.Domain), user.Credentials.Login, user.Credentials.Password);

                        // Reading NativeObject forces the actual bind. A failed bind throws, and
                        // the catch below then records null.
                        if (entry.NativeObject != null)
                        {
                            _domainEntries[user.ID] = entry;
                            // Clearing the local reference hands ownership of the entry to the
                            // cache, so the finally block will not dispose it.
                            entry = null;
                        }
                    }
                    catch
                    {
                        // The failure is recorded as null, and the null check above makes the next
                        // call try again.
                        _domainEntries[user.ID] = null;
                    }
                    finally
                    {
                        // Disposes only an entry that was created but not cached.
                        if (entry != null)
                            entry.Dispose();
                    }
                }

                // Can be null after a failed bind, and the user lookup then falls back to the
                // global catalog.
                return _domainEntries[user.ID];
                }
            }

            /// <summary>
            /// Gets user entry.
            /// </summary>
            /// <param name="user">User.</param>
            /// <returns>User entry.</returns>
            private DirectoryEntry GetUserEntry(User user)
            {
                // GetDomainEntry takes the same lock again on this thread. C# lock is reentrant,
                // so the nested acquire does not deadlock.
                lock (_userEntries)
                {
                if (!_userEntries.ContainsKey(user.ID) || _userEntries[user.ID] == null)
                {
                    // The domain entry is fetched before checking for a preset user entry, so a
                    // domain bind may happen even when the user already carries its entry.
                    DirectoryEntry domainEntry = GetDomainEntry(user);
                    // An entry already attached to the user is cached as is, and no directory
                    // search is made.
                    if (user.UserEntry == null)
                    {
                        if (domainEntry != null)
                        {
                            try
                            {
                                using (DirectorySearcher searcher = new DirectorySearcher(domainEntry))
                                {
                                    // Matches person objects of class user whose sAMAccountName
                                    // equals the escaped user name, so characters such as "*" in
                                    // the name cannot widen the match.
                                    searcher.Filter = string.Format(CultureInfo.InvariantCulture, "(&(objectCategory=person)(objectClass=user)(sAMAccountName={0}))", EscapeLdapFilterValue(user.Name));
                                    // At most one result is requested, because only the first
                                    // match is used.
                                    searcher.SizeLimit = 1;
                                    searcher.SearchScope = SearchScope.Subtree;

                                    SearchResult result = searcher.FindOne();
                                    // The found entry is cached. Any exception from the search
                                    // caches null for a later retry.
                                    if (result != null)
                                        _userEntries[user.ID] = result.GetDirectoryEntry();
                                }
                            }
                            catch
                            {
                                _userEntries[user.ID] = null;
                            }
                        }
                        else
                        {
                            // With no domain entry, the search runs against a global catalog of
                            // the current forest. This branch has no try block, so its failures
                            // reach the caller.
                            DirectorySearcher searcher = Domain.GetCurrentDomain().Forest.FindGlobalCatalog().GetDirectorySearcher();
                            searcher.Filter = string.Format(CultureInfo.InvariantCulture, "(&(objectCategory=person)(objectClass=user)(sAMAccountName={0}))", EscapeLdapFilterValue(user.Name));
                            searcher.SizeLimit = 1;
                            searcher.SearchScope = SearchScope.Subtree;

                            SearchResult result = searcher.FindOne();
                            if (result != null)
                                _userEntries[user.ID] = result.GetDirectoryEntry();
                        }
                    }
                    else
                        _userEntries[user.ID] = user.UserEntry;
                }
                // The cached entry is returned, which may be null after a failed search.
                return _userEntries[user.ID];
                }
            }

            /// <summary>
            /// Escapes special characters of a value used in an LDAP search filter.
            /// </summary>
            /// <param name="value">Value.</param>
            /// <returns>Escaped value.</returns>
            private static string EscapeLdapFilterValue(string value)
            {
                // Null or empty input is returned unchanged.
                if (string.IsNullOrEmpty(value))
                    return value;

                StringBuilder escaped = new StringBuilder(value.Length);
                foreach (char c in value)
                {
                    // Each special filter character becomes a backslash and its two hex digits, as
                    // LDAP filter syntax needs. For example, "a*b(c)" becomes "a\2ab\28c\29".
                    switch (c)
                    {
                        case '\\':
                            escaped.Append("\\5c");
                            break;
                        case '*':
                            escaped.Append("\\2a");
                            break;
                        case '(':
                            escaped.Append("\\28");
                            break;
                        case ')':
                            escaped.Append("\\29");
                            break;
                        case '\0':
                            escaped.Append("\\00");
                            break;
                        default:
                            escaped.Append(c);
                            break;
                    }
                }

                return escaped.ToString();
            }

            /// <summary>
            /// Removes the user from the cache.
            /// </summary>
            /// <typeparam name="T">Element type.</typeparam>
            /// <param name="cache">The cache collection.</param>
            /// <param name="user">The user to be removed from the collection.</param>
            private static void ClearUserCache<T>(Dictionary<Guid, T> cache, User user)
            {
                // A cached value that is IDisposable, such as a DirectoryEntry, is disposed before
                // removal. A null value fails the "as" cast and is skipped.
                if (cache.ContainsKey(user.ID))
                {
                    IDisposable disposable = cache[user.ID] as IDisposable;
                    if (disposable != null)
                        disposable.Dispose();
                }

                // Remove does nothing when the key is absent, so clearing a user that was never
                // cached is harmless.
                cache.Remove(user.ID);
            }
            #endregion

            protected override IEnumerable<object> GetPropertyMultiValueHelper(User user, string propertyName)
            {
                // An unresolved user gives a null sequence, which the base getters turn into null
                // through the exception they catch.
                DirectoryEntry entry = GetUserEntry(user);
                if (entry == null)
                    return null;

                // The property collection of an unset attribute has no values, so a single read of
                // it gives null rather than an error.
                return entry.Properties[propertyName].Cast<object>();
            }

            /// <summary>
            /// Gets user property from Active Directory storage.
            /// </summary>
            /// <param name="user">User.</param>
            /// <param name="property">Property.</param>
            public override UserPropertyValue GetUserPropertyValue(User user, Property property)
            {
                // User-valued properties are not read from Active Directory, so such a read always
                // returns null.
                return null;
            }

            protected override void StorePropertyMultiValueHelper<T>(User user, string propertyName, IEnumerable<T> values)
            {
                DirectoryEntry entry = GetUserEntry(user);
                if (entry == null)
                    throw new ActiveDirectoryObjectNotFoundException("Active Directory. Access denied.");

                // Clearing first makes the write a full replacement. A null sequence, or one
                // holding only nulls, leaves the attribute empty.
                entry.Properties[propertyName].Clear();
                if (values != null)
                {
                    foreach (T value in values.Reverse())
                    {
                        if (value != null)
                            entry.Properties[propertyName].Add(value);
                    }
                }

                try
                {
                    // CommitChanges sends every pending change of the entry to the directory in
                    // one call.
                    entry.CommitChanges();
                }
                catch
                {
                    // A failed commit leaves the cached entry holding unsaved changes, so it is
                    // disposed and dropped and the next access binds afresh. The domain entry
                    // stays cached.
                    lock (_userEntries)
                        ClearUserCache(_userEntries, user);
                    // The plain throw passes the original exception on with its stack trace.
                    throw;
                }
            }

            /// <summary>
            /// Stores country property to Active Directory storage.
            /// </summary>
            /// <param name="user">User.</param>
            /// <param name="property">Property.</param>
            /// <param name="country">Value.</param>
            public override void StoreCountryPropertyValue(User user, Property property, CountryPropertyValue country)
            {
                // The country is written as three attributes: name, abbreviation into "c", and
                // code into "countryCode". Each call commits on its own, so a failure on a later
                // one leaves the earlier ones saved. A null country clears all three.
                StorePropertyValueHelper(user, property.PropertyName, country == null ? null : country.Name);
                StorePropertyValueHelper(user, "c", country == null ? null : country.Abbreviation);
                StorePropertyValueHelper(user, "countryCode", country == null ? null : (object)country.Code);
            }

            /// <summary>
            /// Stores user property to Active Directory storage.
            /// </summary>
            /// <param name="user">User.</param>
            /// <param name="property">Property.</param>
            /// <param name="value">Value.</param>
            public override void StoreUserPropertyValue(User user, Property property, UserPropertyValue value)
            {
                // not used    
            }
            
            /// <summary>
            /// Gets all available properties from Active Directory storage.
            /// </summary>
            /// <returns>Collection of properties.</returns>
            public override IEnumerable<PropertyDescription> GetAvailableProperties()
            {
                // The settings list is looked up by title in the current web, so this needs a
                // SharePoint request context.
                SPList availableListPropertyList = Microsoft.SharePoint.SPContext.Current.Web.Lists.TryGetList("HarePoint Active Directory Self Service Available Property List");
                // Without the list, the factory's common Active Directory properties are offered
                // instead.
                if (availableListPropertyList == null)
                    return PropertyFactories.PropertyFactory.GetCommonProperties(StorageType.ActiveDirectory).Select(p => p.GetDescription());

                // An empty list is filled on first use from the directory schema. Any failure is
                // logged with the web's URL, and the common properties are returned instead.
                if (availableListPropertyList.ItemCount == 0)
                {
                    try
                    {
                        return CacheAvailableProperties();
                    }
                    catch (Exception ex)
                    {
                        using (LogOS logger = Globals.CreateLogWriter())
                            logger.WriteError(string.Format(CultureInfo.InvariantCulture, "{0} Can't get available property list.", Microsoft.SharePoint.SPContext.Current.Web.Url), ex);
                        return PropertyFactories.PropertyFactory.GetCommonProperties(StorageType.ActiveDirectory).Select(p => p.GetDescription());
                    }
                }
                else
                {
                    // Each item becomes a description when both Title and Syntax are non-empty.
                    // The query is deferred, so an unknown syntax name makes Enum.Parse throw only
                    // when the caller enumerates the result.
                    IEnumerable<SPListItem> availableListPropertyListItems = availableListPropertyList.GetItems("Title", "Syntax").Cast<SPListItem>();
                    return from item in availableListPropertyListItems
                           let propertyName = item["Title"] as string
                           let syntax = item["Syntax"] as string
                           where !string.IsNullOrEmpty(propertyName) && !string.IsNullOrEmpty(syntax)
                           select new PropertyDescription(propertyName, StorageType.ActiveDirectory, (PropertySyntax)Enum.Parse(typeof(PropertySyntax), syntax), false, false);
                }
            }

            public override IEnumerable<PropertyDescription> CacheAvailableProperties()
            {
                // The current site and web are read before elevation, and only their IDs are used
                // inside it. Objects taken from the context keep the caller's rights, so they are
                // reopened under elevated privileges.
                SPSite siteCollection = Microsoft.SharePoint.SPContext.Current.Site;
                SPWeb spWeb = Microsoft.SharePoint.SPContext.Current.Web;
                // Settings are restored by site collection URL, and the admin credentials in them
                // are used for the schema query.
                var settings = AppSettings.Restore(siteCollection.Url);

                // Without admin credentials the list is not touched, and the common properties are
                // returned.
                if (Credentials.IsNullOrEmpty(settings.AdminCredentials))
                    return PropertyFactories.PropertyFactory.GetCommonProperties(StorageType.ActiveDirectory).Select(p => p.GetDescription());

                // The schema is queried before the list is cleared. FindADProperties returns a
                // built list, so a failure here leaves the old list items in place.
                IEnumerable<PropertyDescription> properties = FindADProperties(settings.AdminCredentials);

                SPSecurity.RunWithElevatedPrivileges(delegate
                {
                    using (SPSite site = new SPSite(siteCollection.ID))
                    {
                        using (var web = site.AllWebs[spWeb.ID])
                        {
                            // The current AllowUnsafeUpdates value is saved so it can be put back
                            // after the list is rewritten.
                            bool breakRoleInheritance = web.AllowUnsafeUpdates;
                            web.AllowUnsafeUpdates = true;

                            SPList settingsList = web.Lists.TryGetList("HarePoint Active Directory Self Service Available Property List");
                            SPListItemCollection settingsListItems = settingsList.Items;
                            // Items are deleted from the last index down, so each removal does not
                            // shift the indices still to be deleted.
                            for (int i = settingsList.ItemCount - 1; i >= 0; i--)
                                settingsListItems[i].Delete();
                            settingsList.Update();

                            foreach (var property in properties)
                            {
                                // One list item is added per property, holding its name and its
                                // syntax enum name. GetAvailableProperties later parses that name
                                // back.
                                SPListItem listItem = settingsListItems.Add();
                                listItem["Title"] = property.Name;
                                listItem["Syntax"] = property.Syntax.ToString();
                                // UpdateOverwriteVersion saves the item without creating a new
                                // item version.
                                listItem.UpdateOverwriteVersion();
                            }

                            web.AllowUnsafeUpdates = breakRoleInheritance;
                        }
                    }

                });

                // Returns the schema-based list just written, so the first call and later list
                // reads give the same properties.
                return properties;
            }

            /// <summary>
            /// Gets all available properties from Active Directory storage.
            /// </summary>
            /// <returns>Collection of properties.</returns>
            private static IEnumerable<PropertyDescription> FindADProperties(Credentials creds)
            {
                // The schema is read from the current forest with the admin login and password.
                DirectoryContext myContext = new DirectoryContext(System.DirectoryServices.ActiveDirectory.DirectoryContextType.Forest, Forest.GetCurrentForest().Name, creds.Login, creds.Password);

                // Both the schema and the "user" class object are disposed when the block ends.
                using (var schema = ActiveDirectorySchema.GetSchema(myContext))
                using (var domainTreeAttributeCollection = schema.FindClass("user"))
                {
                    List<PropertyDescription> availablePropertiesForest = new List<PropertyDescription>();
                    // GetAllProperties covers every attribute the user class may hold. Only
                    // single-valued attributes whose syntax maps to a known PropertySyntax are
                    // kept.
                    foreach (ActiveDirectorySchemaProperty domainTreeAttribute in domainTreeAttributeCollection.GetAllProperties())
                    {
                        if (domainTreeAttribute.IsSingleValued && GetPropertySyntax(domainTreeAttribute.Name, domainTreeAttribute.Syntax) != PropertySyntax.Unknown)
                            availablePropertiesForest.Add(new PropertyDescription(domainTreeAttribute.Name, StorageType.ActiveDirectory, GetPropertySyntax(domainTreeAttribute.Name, domainTreeAttribute.Syntax), false, false));
                        // Each attribute object is disposed, whether or not it was kept.
                        domainTreeAttribute.Dispose();
                    }

                    // Sorting uses the ordering defined by PropertyDescription itself.
                    availablePropertiesForest.Sort();
                    return availablePropertiesForest;
                }
            }

            /// <summary>
            /// Gets property syntax by Active Directory syntax.
            /// </summary>
            /// <param name="propertyName">Property name.</param>
            /// <param name="adSyntax">Active Directory syntax.</param>
            /// <returns>Property syntax.</returns>
            private static PropertySyntax GetPropertySyntax(string propertyName, ActiveDirectorySyntax adSyntax)
            {
                // special treatment
                if (string.Equals(propertyName, "co", StringComparison.Ordinal))
                    return PropertySyntax.Country;

                // The name checks run before the syntax switch, so "co" maps to Country and
                // "thumbnailPhoto" to Photo whatever their directory syntax.
                if (string.Equals(propertyName, "thumbnailPhoto", StringComparison.Ordinal))
                    return PropertySyntax.Photo;

                // For example, a Bool attribute maps to Boolean, any of the four string syntaxes
                // to Text, and both time syntaxes to DateTime.
                switch (adSyntax)
                {
                    case ActiveDirectorySyntax.Bool:
                        return PropertySyntax.Boolean;

                    case ActiveDirectorySyntax.CaseExactString:
                    case ActiveDirectorySyntax.CaseIgnoreString:
                    case ActiveDirectorySyntax.NumericString:
                    case ActiveDirectorySyntax.DirectoryString:
                        return PropertySyntax.Text;

                    case ActiveDirectorySyntax.GeneralizedTime:
                    case ActiveDirectorySyntax.UtcTime:
                        return PropertySyntax.DateTime;

                    case ActiveDirectorySyntax.Int:
                        return PropertySyntax.Integer;

                    case ActiveDirectorySyntax.DN:
                        return PropertySyntax.DN;
                }

                // Any other syntax, such as octet strings, maps to Unknown, and FindADProperties
                // leaves it out.
                return PropertySyntax.Unknown;
            }
        }

        /// <summary>
        /// Provides stub storage.
        /// </summary>
        private sealed class NullStorage : PropertyStorage
        {
            #region Unregister methods

            /// <summary>
            /// Unregisters user.
            /// </summary>
            /// <param name="user">User.</param>
            public override void Unregister(User user)
            {
            }

            #endregion

            #region GetProperty methods

            /// <summary>
            /// The null sequence makes the base date and taxonomic reads, which are not overridden
            /// here, end in the failure path of their wrapper chains.
            /// </summary>
            protected override IEnumerable<object> GetPropertyMultiValueHelper(User user, string propertyName)
            {
                return null;
            }

            public override BooleanPropertyValue GetBooleanPropertyValue(User user, Property property)
            {
                return null;
            }

            public override CountryPropertyValue GetCountryPropertyValue(User user, Property property)
            {
                return null;
            }

            public override DateTimePropertyValue GetDateTimePropertyValue(User user, Property property)
            {
                return null;
            }

            public override DNPropertyValue GetDNPropertyValue(User user, Property property)
            {
                return null;
            }

            public override IntegerPropertyValue GetIntegerPropertyValue(User user, Property property)
            {
                return null;
            }

            public override MultiChoicePropertyValue GetMultiChoicePropertyValue(User user, Property property)
            {
                return null;
            }

            public override NumberPropertyValue GetNumberPropertyValue(User user, Property property)
            {
                return null;
            }

            public override PhotoPropertyValue GetPhotoPropertyValue(User user, Property property)
            {
                return null;
            }

            public override TextPropertyValue GetTextPropertyValue(User user, Property property)
            {
                return null;
            }

            public override UrlPropertyValue GetUrlPropertyValue(User user, Property property)
            {
                return null;
            }

            public override UserPropertyValue GetUserPropertyValue(User user, Property property)
            {
                return null;
            }

            #endregion

            #region StoreProperty methods

            /// <summary>
            /// All writes end here or in the empty overrides below, so nothing is ever stored.
            /// </summary>
            protected override void StorePropertyMultiValueHelper<T>(User user, string propertyName, IEnumerable<T> values)
            {
            }

            public override void StoreBooleanPropertyValue(User user, Property property, BooleanPropertyValue value)
            {
            }

            public override void StoreCountryPropertyValue(User user, Property property, CountryPropertyValue value)
            {
            }

            public override void StoreDateTimePropertyValue(User user, Property property, DateTimePropertyValue value)
            {
            }

            public override void StoreDNPropertyValue(User user, Property property, DNPropertyValue value)
            {
            }

            public override void StoreIntegerPropertyValue(User user, Property property, IntegerPropertyValue value)
            {
            }

            public override void StoreMultiChoicePropertyValue(User user, Property property, MultiChoicePropertyValue values)
            {
            }

            public override void StoreNumberPropertyValue(User user, Property property, NumberPropertyValue value)
            {
            }

            public override void StorePhotoPropertyValue(User user, Property property, PhotoPropertyValue value)
            {
            }

            public override void StoreTextPropertyValue(User user, Property property, TextPropertyValue value)
            {
            }

            public override void StoreUrlPropertyValue(User user, Property property, UrlPropertyValue value)
            {
            }

            public override void StoreUserPropertyValue(User user, Property property, UserPropertyValue values)
            {
            }

            #endregion

            #region Cache managing

            /// <summary>
            /// Gets all available properties from null storage.
            /// </summary>
            /// <returns>Enumerable of properties.</returns>
            public override IEnumerable<PropertyDescription> GetAvailableProperties()
            {
                // An empty array instead of null lets callers enumerate the result directly.
                return new PropertyDescription[0];
            }

            /// <summary>
            /// Cahes available properties in null storage.
            /// </summary>
            public override IEnumerable<PropertyDescription> CacheAvailableProperties()
            {
                return new PropertyDescription[0];
            }

            #endregion
        }

        /// <summary>
        /// Provides SharePoint property storage.
        /// </summary>
        private sealed class SharePointPropertyStorage : PropertyStorage
        {
            #region Static fields

            /// <summary>
            /// The cache is static, so it is shared by the one registered instance across all
            /// requests. It maps user IDs to rows of the site user information list and is guarded
            /// by locking on itself.
            /// </summary>
            private static Dictionary<Guid, SPListItem> _userItems = new Dictionary<Guid, SPListItem>();

            #endregion

            #region Constructors

            /// <summary>
            /// Initializes a new instance of the <see cref="SharePointPropertyStorage"/> class.
            /// </summary>
            private SharePointPropertyStorage()
            {
            }

            #endregion

            #region Unregister methods

            /// <summary>
            /// Unregisters user.
            /// </summary>
            /// <param name="user">User.</param>
            public override void Unregister(User user)
            {
                // Only removal is needed, because list items hold no resources that need
                // disposing.
                lock (_userItems)
                    _userItems.Remove(user.ID);
            }

            #endregion

            #region GetProperty methods

            private static SPListItem GetUserItem(User user)
            {
                lock (_userItems)
                {
                SPListItem cachedItem;
                // The row is fetched again when it is missing, null, or outside a request context,
                // and when its web is not the current web. SPWeb objects are compared by
                // reference, so a row cached in another request is fetched again.
                if (!_userItems.TryGetValue(user.ID, out cachedItem) || cachedItem == null || Microsoft.SharePoint.SPContext.Current == null || cachedItem.Web != Microsoft.SharePoint.SPContext.Current.Web)
                {
                    try
                    {
                        SPWeb web = Microsoft.SharePoint.SPContext.Current.Web;
                        // The SharePoint user is resolved from user.SPLogin, and its row in the
                        // site user information list is then loaded by ID.
                        SPUser spUser = web.SafeEnsureUser(user.SPLogin);
                        _userItems[user.ID] = web.SiteUserInfoList.GetItemById(spUser.ID);
                    }
                    catch
                    {
                        // Any failure, including a missing request context, caches null. The null
                        // check above makes the next call try again.
                        _userItems[user.ID] = null;
                    }
                }

                return _userItems[user.ID];
                }
            }

            protected override object GetPropertyValueHelper(User user, string propertyName)
            {
                // Reads the named field of the user's row through the wrapper chain, so a null
                // user, a missing row or a failing field access gives null.
                return Maybe<User>.ToMaybe(user).Apply(u => GetUserItem(u)).TryApply(item => (object)item[propertyName]).ResultOrDefault;
            }

            protected override IEnumerable<object> GetPropertyMultiValueHelper(User user, string propertyName)
            {
                return null;
            }

            public override MultiChoicePropertyValue GetMultiChoicePropertyValue(User user, Property property)
            {
                // The stored string is parsed as a multi-choice field value. For example,
                // ";#Red;#Blue;#" gives the choices Red and Blue, copied into an array for the
                // value class.
                return Maybe<object>.ToMaybe(GetPropertyValueHelper(user, property.PropertyName))
                    .Cast<string>()
                    .TryApply(value => new SPFieldMultiChoiceValue(value))
                    .Apply<string[]>(multiChoiceValue =>
                    {
                        string[] multiChoiceArray = new string[multiChoiceValue.Count];
                        for (int i = 0; i < multiChoiceValue.Count; i++)
                        {
                            multiChoiceArray[i] = multiChoiceValue[i];
                        }
                        return multiChoiceArray;
                    })
                    .Apply(multiChoiceArray => new MultiChoicePropertyValue(multiChoiceArray))
                    .ResultOrDefault;
            }

            public override PhotoPropertyValue GetPhotoPropertyValue(User user, Property property)
            {
                // The field holds a URL value of the form "address, description". Empty text is
                // rejected by the guard, and only the address is kept.
                Maybe<string> urlValue = Maybe<object>.ToMaybe(GetPropertyValueHelper(user, property.PropertyName))
                    .Cast<string>()
                    .Guard(s => !string.IsNullOrEmpty(s))
                    .TryApply(s => new SPFieldUrlValue(s))
                    .Apply(urlValueTmp => urlValueTmp.Url);

                // The address is first opened as a file in the current web, and the guard rejects
                // a file that does not exist.
                var byteArray = urlValue.TryApply(url => SPContext.Current.Web.GetFile(url))
                    .Guard(file => file.Exists)
                    .TryApply(file => file.OpenBinary());

                // When that fails, the address is passed to WebUtils.GetFileByUri instead.
                if (byteArray.Failed)
                    byteArray = urlValue.TryApply(WebUtils.GetFileByUri);

                return byteArray.Apply(photo => new PhotoPropertyValue(photo)).ResultOrDefault;
            }

            public override UrlPropertyValue GetUrlPropertyValue(User user, Property property)
            {
                return Maybe<object>.ToMaybe(GetPropertyValueHelper(user, property.PropertyName))
                    .Cast<string>()
                    .TryApply(str => new SPFieldUrlValue(str))
                    .Apply(spValue => new UrlPropertyValue(spValue.Url, spValue.Description))
                    .ResultOrDefault;
            }

            public override UserPropertyValue GetUserPropertyValue(User user, Property property)
            {
                // The row is fetched first because its web is needed to resolve user values and
                // groups below.
                SPListItem userItem = GetUserItem(user);
                try
                {
                    object value = GetPropertyValueHelper(user, property.PropertyName);
                    if (value == null) return null;
                    // A multi-user field gives a value collection. Each entry becomes its user or,
                    // when that is null, the site group with its lookup ID, and entries with
                    // neither are dropped.
                    if (value is SPFieldUserValueCollection)
                    {
                        SPFieldUserValueCollection fieldUserValueCollection = (SPFieldUserValueCollection)value;
                        return new UserPropertyValue(fieldUserValueCollection
                                                         .Select(userValue => (SPPrincipal)userValue.User ?? userItem.Web.SiteGroups.TryGetByID(userValue.LookupId))
                                                         .Where(principal => principal != null));
                    }

                    // A single-user field comes as text of the form "id;#name" and is parsed
                    // against the row's web, with the same fallback to a site group.
                    SPFieldUserValue userValueParsed = new SPFieldUserValue(userItem.Web, (string)value);
                    return new UserPropertyValue(new[] { (SPPrincipal)userValueParsed.User ?? userItem.Web.SiteGroups.TryGetByID(userValueParsed.LookupId) });
                }
                catch
                {
                    return null;
                }
            }
            #endregion

            #region StoreProperty methods

            protected override void StorePropertyValueHelper<T>(User user, string propertyName, T value)
            {
                SPListItem userItem = GetUserItem(user);
                // Assigning the field only changes the cached row in memory. The Update call below
                // writes it.
                userItem[propertyName] = value;
                try
                {
                    userItem.Update();
                }
                catch
                {
                    // After a failed update the cached row holds the unsaved value, so it is
                    // dropped and the next access reloads it. The exception is then rethrown.
                    Unregister(user);
                    throw;
                }
            }

            protected override void StorePropertyMultiValueHelper<T>(User user, string propertyName, IEnumerable<T> values)
            {
            }

            public override void StoreMultiChoicePropertyValue(User user, Property property, MultiChoicePropertyValue value)
            {
                // A null value stores an empty multi-choice value, which clears the field.
                SPFieldMultiChoiceValue fieldMultiChoiceValue = new SPFieldMultiChoiceValue();
                if (value != null)
                {
                    foreach (string v in value.Values)
                    {
                        fieldMultiChoiceValue.Add(v);
                    }
                }
                StorePropertyValueHelper(user, property.PropertyName, fieldMultiChoiceValue);
            }

            public override void StorePhotoPropertyValue(User user, Property property, PhotoPropertyValue value)
            {
                // A Url-syntax property with the same field name lets the photo's address be
                // written through StoreUrlPropertyValue.
                UrlProperty urlProperty = new UrlProperty { DisplayName = property.DisplayName, PropertyName = property.PropertyName, Storage = StorageType.SharePoint, Syntax = PropertySyntax.Url };
                urlProperty.Freeze();

                SPListItem userItem = GetUserItem(user);
                // The web's AllowUnsafeUpdates value is saved so it can be put back after the
                // attachment changes.
                bool breakRoleInheritance = userItem.Web.AllowUnsafeUpdates;
                userItem.Web.AllowUnsafeUpdates = true;

                try
                {
                    // Any earlier photo attachment with the fixed name is removed first.
                    // Exceptions are swallowed, so storing goes on even when the delete fails.
                    userItem.Attachments.DeleteNow("HarePoint_Self_Service_Photo.jpeg");
                }
                catch { }

                // A null value, or one without content, adds no attachment and leaves urlVal null,
                // so the URL field is cleared.
                byte[] photoContent = Maybe<PhotoPropertyValue>.ToMaybe(value).Apply(v => v.Value).ResultOrDefault;
                UrlPropertyValue urlVal = null;

                if (photoContent != null)
                {
                    userItem.Attachments.Add("HarePoint_Self_Service_Photo.jpeg", photoContent);
                    // The item is updated so that the new attachment is saved before the field
                    // points to it.
                    userItem.Update();
                    // The address is the row's attachment URL prefix followed by the fixed file
                    // name, and the property's display name becomes the description.
                    urlVal = new UrlPropertyValue(userItem.Attachments.UrlPrefix + "HarePoint_Self_Service_Photo.jpeg", property.DisplayName);
                }

                StoreUrlPropertyValue(user, urlProperty, urlVal);

                userItem.Web.AllowUnsafeUpdates = breakRoleInheritance;
            }

            public override void StoreUrlPropertyValue(User user, Property property, UrlPropertyValue value)
            {
                // The value becomes a SharePoint URL field value. A null value stores null and
                // clears the field.
                StorePropertyValueHelper(user, property.PropertyName, Maybe<UrlPropertyValue>.ToMaybe(value).Apply(v => new SPFieldUrlValue { Url = v.Url, Description = v.Description }).ResultOrDefault);
            }

            public override void StoreUserPropertyValue(User user, Property property, UserPropertyValue value)
            {
                // The row is fetched for its web, which each SPFieldUserValue is built against.
                SPListItem userItem = GetUserItem(user);
                
                // A null value, or one with no principals, clears the field.
                if (value == null || !value.Principals.Any())
                {
                    StorePropertyValueHelper(user, property.PropertyName, null as object);
                    return;
                }

                // One principal is stored as a single user value and several as a value
                // collection, each built from the principal's ID and login name.
                if (value.Principals.Count() == 1)
                {
                    StorePropertyValueHelper(user, property.PropertyName, new SPFieldUserValue(userItem.Web, value.Principals.First().ID, value.Principals.First().GetLoginName()));
                    return;
                }

                var val = new SPFieldUserValueCollection();
                val.AddRange(value.Principals.Select(principal => new SPFieldUserValue(userItem.Web, principal.ID, principal.GetLoginName())));
                StorePropertyValueHelper(user, property.PropertyName, val);
                return;
            }
            #endregion

            #region Static methods

            /// <summary>
            /// Initializes SharePoint storage.
            /// </summary>
            public static void Initialize()
            {
                // The private constructor leaves this method as the only way to create the
                // storage, so one instance is registered.
                AddStorage(StorageType.SharePoint, new SharePointPropertyStorage());
            }

            #endregion

            #region Cache managing

            /// <summary>
            /// Gets all available properties from SharePoint storage.
            /// </summary>
            /// <returns>Collection of properties.</returns>
            public override IEnumerable<PropertyDescription> GetAvailableProperties()
            {
                List<PropertyDescription> properties = new List<PropertyDescription>();
                // The available properties are the fields of the current web's site user
                // information list, so this needs a request context.
                SPList userInfoList = Microsoft.SharePoint.SPContext.Current.Web.SiteUserInfoList;
                foreach (SPField field in userInfoList.Fields)
                {
                    // Fields whose type maps to Unknown are skipped. Each kept field carries its
                    // internal name together with its Required and read-only flags.
                    if (GetPropertySyntax(field) != PropertySyntax.Unknown)
                        properties.Add(new PropertyDescription(field.InternalName, StorageType.SharePoint, GetPropertySyntax(field), field.Required, field.ReadOnlyField));
                }

                // Sorting uses the ordering defined by PropertyDescription itself.
                properties.Sort();
                return properties;
            }

            /// <summary>
            /// Caches available properties.
            /// </summary>
            public override IEnumerable<PropertyDescription> CacheAvailableProperties()
            {
                // Nothing is cached for this storage, and an empty array is returned.
                return new PropertyDescription[0];
            }

            /// <summary>
            /// Gets property sytax by SharePoint field.
            /// </summary>
            /// <param name="field">SPListItem.</param>
            /// <returns>Property syntax.</returns>
            private static PropertySyntax GetPropertySyntax(SPField field)
            {
                // The date-only check runs before the switch. A DateTime field shown as date only
                // maps to Date, while every other DateTime field reaches the switch and maps to
                // DateTime.
                if (field.Type == SPFieldType.DateTime && ((SPFieldDateTime)field).DisplayFormat == SPDateTimeFieldFormatType.DateOnly)
                    return PropertySyntax.Date;

                switch (field.Type)
                {
                    case SPFieldType.Boolean:
                        return PropertySyntax.Boolean;

                    case SPFieldType.Choice:
                        return PropertySyntax.Choice;

                    case SPFieldType.MultiChoice:
                        return PropertySyntax.MultiChoice;

                    case SPFieldType.Text:
                        return PropertySyntax.Text;

                    case SPFieldType.Note:
                        return PropertySyntax.RichText;

                    case SPFieldType.DateTime:
                        return PropertySyntax.DateTime;

                    case SPFieldType.Integer:
                        return PropertySyntax.Integer;

                    // Currency fields are treated as plain numbers.
                    case SPFieldType.Number:
                    case SPFieldType.Currency:
                        return PropertySyntax.Number;

                    case SPFieldType.URL:
                        return PropertySyntax.Url;

                    case SPFieldType.User:
                        return PropertySyntax.User;
                }
                // Any other field type, such as a lookup, maps to Unknown, and
                // GetAvailableProperties leaves it out.
                return PropertySyntax.Unknown;
            }
            #endregion
        }
        #endregion
    }
}
