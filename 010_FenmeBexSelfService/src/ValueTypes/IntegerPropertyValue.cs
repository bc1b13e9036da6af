using System;

namespace HarePoint.SelfService.PropertyValueTypes
{
    /// <summary>
    /// Represents an <see cref="IPropertyValue"/> that contains a value that can be represented as a <see cref="int"/>.
    /// </summary>
    public class IntegerPropertyValue : IPropertyValue, IEquatable<IPropertyValue>
    {
        /// <summary>
        /// Gets the integer this <see cref="IPropertyValue"/> refers to.
        /// </summary>
        public int Value { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="IntegerPropertyValue"/> class.
        /// </summary>
        /// <param name="value">The integer this <see cref="IntegerPropertyValue"/> represents.</param>
        public IntegerPropertyValue(int value)
        {
            Value = value;
        }

        /// <summary>
        /// Casts the current <see cref="IntegerPropertyValue"/> to an <see cref="IntegerPropertyValue"/>.
        /// </summary>
        /// <returns>The current <see cref="IntegerPropertyValue"/>.</returns>
        public IntegerPropertyValue DoCastToIntegerPropertyValue()
        {
            return this;
        }

		/// <summary>
		/// Casts the current <see cref="IntegerPropertyValue"/> to an <see cref="NumberPropertyValue"/>.
		/// </summary>
		/// <returns>The current <see cref="IntegerPropertyValue"/> as <see cref="NumberPropertyValue"/> or <c>null</c> if the <see cref="IPropertyValue"/> does not support the cast.</returns>
        public NumberPropertyValue DoCastToNumberPropertyValue()
        {
            return new NumberPropertyValue(Value);
        }

		/// <summary>
		/// Casts the current <see cref="IntegerPropertyValue"/> to an <see cref="TextPropertyValue"/>.
		/// </summary>
		/// <returns>The current <see cref="IntegerPropertyValue"/> as <see cref="TextPropertyValue"/> or <c>null</c> if the <see cref="IPropertyValue"/> does not support the cast.</returns>
        public TextPropertyValue DoCastToTextPropertyValue()
        {
            return new TextPropertyValue(Value.ToString(System.Globalization.CultureInfo.CurrentCulture));
        }

		/// <summary>
		/// Casts the current <see cref="IntegerPropertyValue"/> to an <see cref="BooleanPropertyValue"/>.
		/// </summary>
		/// <returns>The current <see cref="IntegerPropertyValue"/> as <see cref="BooleanPropertyValue"/> or <c>null</c> if the <see cref="IPropertyValue"/> does not support the cast.</returns>
        public BooleanPropertyValue DoCastToBooleanPropertyValue()
        {
            return null;
        }

		/// <summary>
		/// Casts the current <see cref="IntegerPropertyValue"/> to an <see cref="CountryPropertyValue"/>.
		/// </summary>
		/// <returns>The current <see cref="IntegerPropertyValue"/> as <see cref="CountryPropertyValue"/> or <c>null</c> if the <see cref="IPropertyValue"/> does not support the cast.</returns>
        public CountryPropertyValue DoCastToCountryPropertyValue()
        {
            return null;
        }

		/// <summary>
		/// Casts the current <see cref="IntegerPropertyValue"/> to an <see cref="DatePropertyValue"/>.
		/// </summary>
		/// <returns>The current <see cref="IntegerPropertyValue"/> as <see cref="DatePropertyValue"/> or <c>null</c> if the <see cref="IPropertyValue"/> does not support the cast.</returns>
        public DatePropertyValue DoCastToDatePropertyValue()
        {
            return null;
        }

		/// <summary>
		/// Casts the current <see cref="IntegerPropertyValue"/> to an <see cref="DateTimePropertyValue"/>.
		/// </summary>
		/// <returns>The current <see cref="IntegerPropertyValue"/> as <see cref="DateTimePropertyValue"/> or <c>null</c> if the <see cref="IPropertyValue"/> does not support the cast.</returns>
        public DateTimePropertyValue DoCastToDateTimePropertyValue()
        {
            return null;
        }

		/// <summary>
		/// Casts the current <see cref="IntegerPropertyValue"/> to an <see cref="DNPropertyValue"/>.
		/// </summary>
		/// <returns>The current <see cref="IntegerPropertyValue"/> as <see cref="DNPropertyValue"/> or <c>null</c> if the <see cref="IPropertyValue"/> does not support the cast.</returns>
        public DNPropertyValue DoCastToDNPropertyValue()
        {
            return null;
        }

		/// <summary>
		/// Casts the current <see cref="IntegerPropertyValue"/> to an <see cref="MultiChoicePropertyValue"/>.
		/// </summary>
		/// <returns>The current <see cref="IntegerPropertyValue"/> as <see cref="MultiChoicePropertyValue"/> or <c>null</c> if the <see cref="IPropertyValue"/> does not support the cast.</returns>
        public MultiChoicePropertyValue DoCastToMultiChoicePropertyValue()
        {
            return null;
        }

		/// <summary>
		/// Casts the current <see cref="IntegerPropertyValue"/> to an <see cref="PhotoPropertyValue"/>.
		/// </summary>
		/// <returns>The current <see cref="IntegerPropertyValue"/> as <see cref="PhotoPropertyValue"/> or <c>null</c> if the <see cref="IPropertyValue"/> does not support the cast.</returns>
        public PhotoPropertyValue DoCastToPhotoPropertyValue()
        {
            return null;
        }

		/// <summary>
		/// Casts the current <see cref="IntegerPropertyValue"/> to an <see cref="UrlPropertyValue"/>.
		/// </summary>
		/// <returns>The current <see cref="IntegerPropertyValue"/> as <see cref="UrlPropertyValue"/> or <c>null</c> if the <see cref="IPropertyValue"/> does not support the cast.</returns>
        public UrlPropertyValue DoCastToUrlPropertyValue()
        {
            return null;
        }

		/// <summary>
		/// Casts the current <see cref="IntegerPropertyValue"/> to an <see cref="UserPropertyValue"/>.
		/// </summary>
		/// <returns>The current <see cref="IntegerPropertyValue"/> as <see cref="UserPropertyValue"/> or <c>null</c> if the <see cref="IPropertyValue"/> does not support the cast.</returns>
        public UserPropertyValue DoCastToUserPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Determines whether this <see cref="IntegerPropertyValue"/> is equal to another.
        /// </summary>
        /// <param name="other">The <see cref="IPropertyValue"/> to compare.</param>
        /// <returns><c>true</c> if this <see cref="IntegerPropertyValue"/> is equal to another; otherwise, <c>false</c>.</returns>
        public bool Equals(IPropertyValue other)
        {
            IntegerPropertyValue casted = other == null ? null : other.DoCastToIntegerPropertyValue();
            return casted != null && this.Value == casted.Value;
        }

		/// <summary>
		/// Converts the value of this <see cref="IntegerPropertyValue"/> to its equivalent string representation.
		/// </summary>
		/// <returns>String representation of this <see cref="IntegerPropertyValue"/> value.</returns>
        public override string ToString()
        {
            return Value.ToString(System.Globalization.CultureInfo.CurrentCulture);
        }
    }
}
