using System;
using System.Globalization;
using System.Linq;

namespace HarePoint.SelfService.PropertyValueTypes
{
    /// <summary>
    /// Represents an <see cref="IPropertyValue"/> that contains a photo: the bytes of its image file (a JPEG).
    /// </summary>
    public class PhotoPropertyValue : IPropertyValue, IEquatable<IPropertyValue>
    {
        /// <summary>
        /// Gets the bytes of the photo this <see cref="IPropertyValue"/> refers to.
        /// </summary>
        public byte[] Value { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PhotoPropertyValue"/> class.
        /// </summary>
        /// <param name="value">The bytes of the photo this <see cref="PhotoPropertyValue"/> represents.</param>
        public PhotoPropertyValue(byte[] value)
        {
            Value = value;
        }

        /// <summary>
        /// Casts the current <see cref="PhotoPropertyValue"/> to a <see cref="BooleanPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="PhotoPropertyValue"/> does not support the cast.</returns>
        public BooleanPropertyValue DoCastToBooleanPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="PhotoPropertyValue"/> to a <see cref="CountryPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="PhotoPropertyValue"/> does not support the cast.</returns>
        public CountryPropertyValue DoCastToCountryPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="PhotoPropertyValue"/> to a <see cref="DatePropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="PhotoPropertyValue"/> does not support the cast.</returns>
        public DatePropertyValue DoCastToDatePropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="PhotoPropertyValue"/> to a <see cref="DateTimePropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="PhotoPropertyValue"/> does not support the cast.</returns>
        public DateTimePropertyValue DoCastToDateTimePropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="PhotoPropertyValue"/> to a <see cref="DNPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="PhotoPropertyValue"/> does not support the cast.</returns>
        public DNPropertyValue DoCastToDNPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="PhotoPropertyValue"/> to an <see cref="IntegerPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="PhotoPropertyValue"/> does not support the cast.</returns>
        public IntegerPropertyValue DoCastToIntegerPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="PhotoPropertyValue"/> to a <see cref="MultiChoicePropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="PhotoPropertyValue"/> does not support the cast.</returns>
        public MultiChoicePropertyValue DoCastToMultiChoicePropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="PhotoPropertyValue"/> to a <see cref="NumberPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="PhotoPropertyValue"/> does not support the cast.</returns>
        public NumberPropertyValue DoCastToNumberPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="PhotoPropertyValue"/> to a <see cref="PhotoPropertyValue"/>.
        /// </summary>
        /// <returns>The current <see cref="PhotoPropertyValue"/>.</returns>
        public PhotoPropertyValue DoCastToPhotoPropertyValue()
        {
            return this;
        }

        /// <summary>
        /// Casts the current <see cref="PhotoPropertyValue"/> to a <see cref="TextPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="PhotoPropertyValue"/> does not support the cast.</returns>
        public TextPropertyValue DoCastToTextPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="PhotoPropertyValue"/> to a <see cref="UrlPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="PhotoPropertyValue"/> does not support the cast.</returns>
        public UrlPropertyValue DoCastToUrlPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="PhotoPropertyValue"/> to a <see cref="UserPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="PhotoPropertyValue"/> does not support the cast.</returns>
        public UserPropertyValue DoCastToUserPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Determines whether this <see cref="PhotoPropertyValue"/> is equal to another; a photo without bytes equals no value.
        /// </summary>
        /// <param name="other">The <see cref="IPropertyValue"/> to compare.</param>
        /// <returns><c>true</c> if this <see cref="PhotoPropertyValue"/> is equal to another; otherwise, <c>false</c>.</returns>
        public bool Equals(IPropertyValue other)
        {
            PhotoPropertyValue casted = other == null ? null : other.DoCastToPhotoPropertyValue();
            if (casted == null || casted.Value == null || casted.Value.Length == 0)
                return this.Value == null || this.Value.Length == 0;
            return this.Value != null && this.Value.SequenceEqual(casted.Value);
        }

        /// <summary>
        /// Converts the value of this <see cref="PhotoPropertyValue"/> to its equivalent string representation.
        /// </summary>
        /// <returns>The size of the photo, or an empty string when it has no bytes.</returns>
        public override string ToString()
        {
            return Value == null || Value.Length == 0
                       ? string.Empty
                       : string.Format(CultureInfo.CurrentCulture, "{0} bytes", Value.Length);
        }
    }
}
