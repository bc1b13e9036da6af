using System;
using System.Globalization;

namespace HarePoint.SelfService.PropertyValueTypes
{
    /// <summary>
    /// Represents an <see cref="IPropertyValue"/> that contains a value that can be represented as a <see cref="double"/>.
    /// </summary>
    public class NumberPropertyValue : IPropertyValue, IEquatable<IPropertyValue>
    {
        /// <summary>
        /// Gets the number this <see cref="IPropertyValue"/> refers to.
        /// </summary>
        public double Value { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="NumberPropertyValue"/> class.
        /// </summary>
        /// <param name="value">The number this <see cref="NumberPropertyValue"/> represents.</param>
        public NumberPropertyValue(double value)
        {
            Value = value;
        }

        /// <summary>
        /// Casts the current <see cref="NumberPropertyValue"/> to a <see cref="BooleanPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="NumberPropertyValue"/> does not support the cast.</returns>
        public BooleanPropertyValue DoCastToBooleanPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="NumberPropertyValue"/> to a <see cref="CountryPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="NumberPropertyValue"/> does not support the cast.</returns>
        public CountryPropertyValue DoCastToCountryPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="NumberPropertyValue"/> to a <see cref="DatePropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="NumberPropertyValue"/> does not support the cast.</returns>
        public DatePropertyValue DoCastToDatePropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="NumberPropertyValue"/> to a <see cref="DateTimePropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="NumberPropertyValue"/> does not support the cast.</returns>
        public DateTimePropertyValue DoCastToDateTimePropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="NumberPropertyValue"/> to a <see cref="DNPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="NumberPropertyValue"/> does not support the cast.</returns>
        public DNPropertyValue DoCastToDNPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="NumberPropertyValue"/> to an <see cref="IntegerPropertyValue"/>: a whole number within the range of <see cref="int"/>.
        /// </summary>
        /// <returns>The current <see cref="NumberPropertyValue"/> as <see cref="IntegerPropertyValue"/> or <c>null</c> if the number has a fraction or is out of range.</returns>
        public IntegerPropertyValue DoCastToIntegerPropertyValue()
        {
            return Value == Math.Floor(Value) && Value >= int.MinValue && Value <= int.MaxValue
                       ? new IntegerPropertyValue((int)Value)
                       : null;
        }

        /// <summary>
        /// Casts the current <see cref="NumberPropertyValue"/> to a <see cref="MultiChoicePropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="NumberPropertyValue"/> does not support the cast.</returns>
        public MultiChoicePropertyValue DoCastToMultiChoicePropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="NumberPropertyValue"/> to a <see cref="NumberPropertyValue"/>.
        /// </summary>
        /// <returns>The current <see cref="NumberPropertyValue"/>.</returns>
        public NumberPropertyValue DoCastToNumberPropertyValue()
        {
            return this;
        }

        /// <summary>
        /// Casts the current <see cref="NumberPropertyValue"/> to a <see cref="PhotoPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="NumberPropertyValue"/> does not support the cast.</returns>
        public PhotoPropertyValue DoCastToPhotoPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="NumberPropertyValue"/> to a <see cref="TextPropertyValue"/>.
        /// </summary>
        /// <returns>The current <see cref="NumberPropertyValue"/> as <see cref="TextPropertyValue"/>.</returns>
        public TextPropertyValue DoCastToTextPropertyValue()
        {
            return new TextPropertyValue(ToString());
        }

        /// <summary>
        /// Casts the current <see cref="NumberPropertyValue"/> to a <see cref="UrlPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="NumberPropertyValue"/> does not support the cast.</returns>
        public UrlPropertyValue DoCastToUrlPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="NumberPropertyValue"/> to a <see cref="UserPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="NumberPropertyValue"/> does not support the cast.</returns>
        public UserPropertyValue DoCastToUserPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Determines whether this <see cref="NumberPropertyValue"/> is equal to another.
        /// </summary>
        /// <param name="other">The <see cref="IPropertyValue"/> to compare.</param>
        /// <returns><c>true</c> if this <see cref="NumberPropertyValue"/> is equal to another; otherwise, <c>false</c>.</returns>
        public bool Equals(IPropertyValue other)
        {
            NumberPropertyValue casted = other == null ? null : other.DoCastToNumberPropertyValue();
            return casted != null && this.Value.Equals(casted.Value);
        }

        /// <summary>
        /// Converts the value of this <see cref="NumberPropertyValue"/> to its equivalent string representation.
        /// </summary>
        /// <returns>String representation of this <see cref="NumberPropertyValue"/> value in the current culture.</returns>
        public override string ToString()
        {
            return Value.ToString(CultureInfo.CurrentCulture);
        }
    }
}
