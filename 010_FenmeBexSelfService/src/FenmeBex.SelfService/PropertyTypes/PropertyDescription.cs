using System;
using System.Globalization;
using HarePoint.SelfService.PropertyStorages;
using Microsoft.SharePoint;

namespace HarePoint.SelfService.PropertyTypes
{
    /// <summary>
    /// Describes a property of a storage: its name, storage, syntax and flags.
    /// Two descriptions are equal when they name the same property of the same storage; they sort by name.
    /// </summary>
    public class PropertyDescription : IEquatable<PropertyDescription>, IComparable<PropertyDescription>, IComparable
    {
        /// <summary>
        /// Gets the name of the property in its storage.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the storage of the property.
        /// </summary>
        public StorageType Storage { get; private set; }

        /// <summary>
        /// Gets the syntax of the property value.
        /// </summary>
        public PropertySyntax Syntax { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the property must have a value.
        /// </summary>
        public bool IsRequired { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the property cannot be changed.
        /// </summary>
        public bool IsReadOnly { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyDescription"/> class.
        /// </summary>
        /// <param name="name">The name of the property in its storage.</param>
        /// <param name="storage">The storage of the property.</param>
        /// <param name="syntax">The syntax of the property value.</param>
        /// <param name="isRequired">Whether the property must have a value.</param>
        /// <param name="isReadOnly">Whether the property cannot be changed.</param>
        public PropertyDescription(string name, StorageType storage, PropertySyntax syntax, bool isRequired, bool isReadOnly)
        {
            Name = name;
            Storage = storage;
            Syntax = syntax;
            IsRequired = isRequired;
            IsReadOnly = isReadOnly;
        }

        /// <summary>
        /// Reads the description of a property from an item of the property list, as the property editor page writes it
        /// (ADPropertyName, Source, Syntax, Required, ReadOnly).
        /// </summary>
        /// <param name="item">An item of the property list.</param>
        /// <returns>The description, or <c>null</c> when the item does not describe a property.</returns>
        public static PropertyDescription TryGetFromListItem(SPListItem item)
        {
            if (item == null)
                return null;

            try
            {
                string name = item["ADPropertyName"] as string;
                if (string.IsNullOrEmpty(name))
                    return null;

                StorageType storage = StorageConverter.ToStorageType(item["Source"] as string);
                if (storage == StorageType.Unknown)
                    return null;

                string syntaxName = Convert.ToString(item["Syntax"], CultureInfo.InvariantCulture);
                if (string.IsNullOrEmpty(syntaxName) || !Enum.IsDefined(typeof(PropertySyntax), syntaxName))
                    return null;
                PropertySyntax syntax = (PropertySyntax)Enum.Parse(typeof(PropertySyntax), syntaxName);

                return new PropertyDescription(name, storage, syntax, ToBoolean(item["Required"]), ToBoolean(item["ReadOnly"]));
            }
            catch
            {
                // The item is wrong (a field is missing or holds something else).
                return null;
            }
        }

        private static bool ToBoolean(object value)
        {
            if (value == null)
                return false;
            if (value is bool)
                return (bool)value;

            string text = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            bool result;
            return bool.TryParse(text, out result) ? result : text == "1";
        }

        /// <summary>
        /// Determines whether this description names the same property of the same storage as another.
        /// </summary>
        /// <param name="other">The description to compare.</param>
        /// <returns><c>true</c> if both name the same property; otherwise, <c>false</c>.</returns>
        public bool Equals(PropertyDescription other)
        {
            return other != null && Storage == other.Storage && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Determines whether this description names the same property of the same storage as another object.
        /// </summary>
        /// <param name="obj">The object to compare.</param>
        /// <returns><c>true</c> if <paramref name="obj"/> is an equal <see cref="PropertyDescription"/>; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj)
        {
            return Equals(obj as PropertyDescription);
        }

        /// <summary>
        /// Returns a hash code consistent with <see cref="Equals(PropertyDescription)"/>.
        /// </summary>
        /// <returns>The hash code.</returns>
        public override int GetHashCode()
        {
            return ((int)Storage * 397) ^ (Name == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Name));
        }

        /// <summary>
        /// Compares this description with another by name, then by storage.
        /// </summary>
        /// <param name="other">The description to compare.</param>
        /// <returns>Less than zero if this description sorts before <paramref name="other"/>, zero if at the same place, greater than zero after it.</returns>
        public int CompareTo(PropertyDescription other)
        {
            if (other == null)
                return 1;

            int result = StringComparer.OrdinalIgnoreCase.Compare(Name, other.Name);
            return result != 0 ? result : Storage.CompareTo(other.Storage);
        }

        /// <summary>
        /// Compares this description with another object.
        /// </summary>
        /// <param name="obj">The object to compare.</param>
        /// <returns>The result of <see cref="CompareTo(PropertyDescription)"/>.</returns>
        /// <exception cref="ArgumentException"><paramref name="obj"/> is not a <see cref="PropertyDescription"/>.</exception>
        public int CompareTo(object obj)
        {
            if (obj != null && !(obj is PropertyDescription))
                throw new ArgumentException("Object must be of type PropertyDescription.", "obj");
            return CompareTo((PropertyDescription)obj);
        }

        /// <summary>
        /// Returns the name and syntax of the property, as the property editor lists them.
        /// </summary>
        /// <returns>A string such as telephoneNumber(Text).</returns>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}({1})", Name, Syntax);
        }
    }
}
