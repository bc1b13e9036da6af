using System;
using System.Globalization;
using System.Text;
using System.Web.UI;
using HarePoint.Immutable;
using HarePoint.SelfService.PropertyStorages;
using HarePoint.SelfService.PropertyValueTypes;

namespace HarePoint.SelfService.PropertyTypes
{
    /// <summary>
    /// Provides the base class for the properties shown on the self service form: what is stored where, how it is edited.
    /// A property is configured through its setters, then frozen; a frozen property refuses any further change.
    /// </summary>
    public abstract class Property : IFreezable
    {
        private PropertySyntax _editorType;
        private PropertySyntax _syntax;
        private string _propertyName;
        private string _displayName;
        private string _userDescription;
        private string _additionalProperty;
        private StorageType _storage;
        private bool _isRequired;
        private bool _isReadOnly;
        private bool _isFrozen;

        /// <summary>
        /// Gets or sets the kind of editor the property is edited with (none until a subclass or the factory sets it).
        /// </summary>
        public PropertySyntax EditorType
        {
            get { return _editorType; }
            set
            {
                ThrowIfFrozen();
                _editorType = value;
            }
        }

        /// <summary>
        /// Gets or sets the syntax of the value in its storage; it decides how the value is read and written.
        /// </summary>
        public PropertySyntax Syntax
        {
            get { return _syntax; }
            set
            {
                ThrowIfFrozen();
                _syntax = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of the property in its storage (an Active Directory attribute, a user information list field...).
        /// </summary>
        public string PropertyName
        {
            get { return _propertyName; }
            set
            {
                ThrowIfFrozen();
                _propertyName = value;
            }
        }

        /// <summary>
        /// Gets or sets the name shown to the user.
        /// </summary>
        public string DisplayName
        {
            get { return _displayName; }
            set
            {
                ThrowIfFrozen();
                _displayName = value;
            }
        }

        /// <summary>
        /// Gets or sets the description shown to the user.
        /// </summary>
        public string UserDescription
        {
            get { return _userDescription; }
            set
            {
                ThrowIfFrozen();
                _userDescription = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of the multi-valued attribute holding the other values of the property
        /// (otherTelephone for telephoneNumber...), or <c>null</c>.
        /// </summary>
        public string AdditionalProperty
        {
            get { return _additionalProperty; }
            set
            {
                ThrowIfFrozen();
                _additionalProperty = value;
            }
        }

        /// <summary>
        /// Gets or sets the storage the property is kept in.
        /// </summary>
        public StorageType Storage
        {
            get { return _storage; }
            set
            {
                ThrowIfFrozen();
                _storage = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the property must have a value.
        /// </summary>
        public bool IsRequired
        {
            get { return _isRequired; }
            set
            {
                ThrowIfFrozen();
                _isRequired = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the property is shown only, not changed.
        /// </summary>
        public bool IsReadOnly
        {
            get { return _isReadOnly; }
            set
            {
                ThrowIfFrozen();
                _isReadOnly = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the property is frozen.
        /// </summary>
        public bool IsFrozen
        {
            get { return _isFrozen; }
        }

        /// <summary>
        /// Gets the ID of the editor control of the property, unique for its storage and name.
        /// </summary>
        public string EditorControlID
        {
            get { return "editor" + ControlIdSuffix; }
        }

        /// <summary>
        /// Gets the ID of the control editing the other values (<see cref="AdditionalProperty"/>) of the property.
        /// </summary>
        public string AdditionalPropertyEditorControlID
        {
            get { return "editorOther" + ControlIdSuffix; }
        }

        private string ControlIdSuffix
        {
            get
            {
                // Control IDs take letters, digits and underscores only: any other character is kept as _xHHHH_, as SharePoint does in internal names.
                StringBuilder suffix = new StringBuilder("_").Append(Storage).Append('_');
                foreach (char c in PropertyName ?? string.Empty)
                {
                    if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
                        suffix.Append(c);
                    else
                        suffix.AppendFormat(CultureInfo.InvariantCulture, "_x{0:x4}_", (int)c);
                }
                return suffix.ToString();
            }
        }

        /// <summary>
        /// Freezes the property: from now on any change throws <see cref="ChangeFrozenObjectException"/>.
        /// </summary>
        /// <exception cref="FreezeNotConfiguredObjectException">The property has no name, storage or syntax.</exception>
        public void Freeze()
        {
            if (_isFrozen)
                return;

            if (string.IsNullOrEmpty(PropertyName) || Storage == StorageType.Unknown || Syntax == default(PropertySyntax))
                throw new FreezeNotConfiguredObjectException(string.Format(CultureInfo.InvariantCulture,
                    "Property '{0}' cannot be frozen before its name, storage and syntax are set (name: '{1}', storage: {2}, syntax: {3}).",
                    DisplayName, PropertyName, Storage, Syntax));

            _isFrozen = true;
        }

        /// <summary>
        /// Throws <see cref="ChangeFrozenObjectException"/> when the property is frozen; called by every setter.
        /// </summary>
        protected void ThrowIfFrozen()
        {
            if (_isFrozen)
                throw new ChangeFrozenObjectException(string.Format(CultureInfo.InvariantCulture,
                    "Property '{0}' ({1}: {2}) is frozen and cannot be changed.", DisplayName, Storage, PropertyName));
        }

        /// <summary>
        /// Configures the property for an administrator, even when frozen: administrators may change read-only properties.
        /// </summary>
        internal void ConfigureForAdmin()
        {
            _isReadOnly = false;
        }

        /// <summary>
        /// Gets the description of the property: its name, storage, syntax and flags.
        /// </summary>
        /// <returns>A new <see cref="PropertyDescription"/>.</returns>
        public PropertyDescription GetDescription()
        {
            return new PropertyDescription(PropertyName, Storage, Syntax, IsRequired, IsReadOnly);
        }

        /// <summary>
        /// Creates the control used to edit the property.
        /// </summary>
        /// <returns>The newly created editor control, or <c>null</c> when the property has no editor of its own.</returns>
        public abstract Control CreateEditor();

        /// <summary>
        /// Fills the editor created by <see cref="CreateEditor"/> with the value of the property of a user.
        /// </summary>
        /// <param name="editor">The editor control.</param>
        /// <param name="user">The user whose value is shown.</param>
        internal abstract void FillEditor(Control editor, User user);

        /// <summary>
        /// Gets the value entered in the editor created by <see cref="CreateEditor"/>.
        /// </summary>
        /// <param name="editor">The editor control.</param>
        /// <param name="user">The user the value belongs to.</param>
        /// <returns>The value entered, or <c>null</c> when the editor is empty.</returns>
        internal abstract IPropertyValue GetValueFromEditor(Control editor, User user);

        /// <summary>
        /// Returns the display name, storage and name of the property.
        /// </summary>
        /// <returns>A string that describes the property.</returns>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} ({1}: {2})", DisplayName, Storage, PropertyName);
        }
    }
}
