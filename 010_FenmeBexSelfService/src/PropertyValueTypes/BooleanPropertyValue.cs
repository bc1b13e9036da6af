using System;

namespace HarePoint.SelfService.PropertyValueTypes
{
    /// <summary>
    /// Represents an <see cref="IPropertyValue"/> that contains a value that can be represented as a <see cref="bool"/>.
    /// </summary>
    public class BooleanPropertyValue : IPropertyValue, IEquatable<IPropertyValue>
    {
        /// <summary>
        /// Gets the boolean this <see cref="IPropertyValue"/> refers to.
        /// </summary>
        public bool Value { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="BooleanPropertyValue"/> class.
        /// </summary>
        /// <param name="value">The boolean this <see cref="BooleanPropertyValue"/> represents.</param>
        public BooleanPropertyValue(bool value)
        {
            Value = value;
        }

        /// <summary>
        /// Casts the current <see cref="BooleanPropertyValue"/> to a <see cref="BooleanPropertyValue"/>.
        /// </summary>
        /// <returns>The current <see cref="BooleanPropertyValue"/>.</returns>
        public BooleanPropertyValue DoCastToBooleanPropertyValue()
        {
            return this;
        }

        /// <summary>
        /// Casts the current <see cref="BooleanPropertyValue"/> to a <see cref="CountryPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="BooleanPropertyValue"/> does not support the cast.</returns>
        public CountryPropertyValue DoCastToCountryPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="BooleanPropertyValue"/> to a <see cref="DatePropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="BooleanPropertyValue"/> does not support the cast.</returns>
        public DatePropertyValue DoCastToDatePropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="BooleanPropertyValue"/> to a <see cref="DateTimePropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="BooleanPropertyValue"/> does not support the cast.</returns>
        public DateTimePropertyValue DoCastToDateTimePropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="BooleanPropertyValue"/> to a <see cref="DNPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="BooleanPropertyValue"/> does not support the cast.</returns>
        public DNPropertyValue DoCastToDNPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="BooleanPropertyValue"/> to an <see cref="IntegerPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="BooleanPropertyValue"/> does not support the cast.</returns>
        public IntegerPropertyValue DoCastToIntegerPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="BooleanPropertyValue"/> to a <see cref="MultiChoicePropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="BooleanPropertyValue"/> does not support the cast.</returns>
        public MultiChoicePropertyValue DoCastToMultiChoicePropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="BooleanPropertyValue"/> to a <see cref="NumberPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="BooleanPropertyValue"/> does not support the cast.</returns>
        public NumberPropertyValue DoCastToNumberPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="BooleanPropertyValue"/> to a <see cref="PhotoPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="BooleanPropertyValue"/> does not support the cast.</returns>
        public PhotoPropertyValue DoCastToPhotoPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="BooleanPropertyValue"/> to a <see cref="TextPropertyValue"/>: True or False.
        /// </summary>
        /// <returns>The current <see cref="BooleanPropertyValue"/> as <see cref="TextPropertyValue"/>.</returns>
        public TextPropertyValue DoCastToTextPropertyValue()
        {
            return new TextPropertyValue(Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Casts the current <see cref="BooleanPropertyValue"/> to a <see cref="UrlPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="BooleanPropertyValue"/> does not support the cast.</returns>
        public UrlPropertyValue DoCastToUrlPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="BooleanPropertyValue"/> to a <see cref="UserPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="BooleanPropertyValue"/> does not support the cast.</returns>
        public UserPropertyValue DoCastToUserPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Determines whether this <see cref="BooleanPropertyValue"/> is equal to another.
        /// </summary>
        /// <param name="other">The <see cref="IPropertyValue"/> to compare.</param>
        /// <returns><c>true</c> if this <see cref="BooleanPropertyValue"/> is equal to another; otherwise, <c>false</c>.</returns>
        public bool Equals(IPropertyValue other)
        {
            BooleanPropertyValue casted = other == null ? null : other.DoCastToBooleanPropertyValue();
            return casted != null && this.Value == casted.Value;
        }

        /// <summary>
        /// Converts the value of this <see cref="BooleanPropertyValue"/> to its equivalent string representation.
        /// </summary>
        /// <returns>String representation of this <see cref="BooleanPropertyValue"/> value: True or False.</returns>
        public override string ToString()
        {
            return Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
