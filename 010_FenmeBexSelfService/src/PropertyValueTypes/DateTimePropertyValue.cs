using System;
using System.Globalization;

namespace HarePoint.SelfService.PropertyValueTypes
{
    /// <summary>
    /// Represents an <see cref="IPropertyValue"/> that contains a value that can be represented as a <see cref="System.DateTime"/>.
    /// </summary>
    public class DateTimePropertyValue : IPropertyValue, IEquatable<IPropertyValue>
    {
        /// <summary>
        /// Gets the date and time this <see cref="IPropertyValue"/> refers to.
        /// </summary>
        public DateTime DateTime { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DateTimePropertyValue"/> class.
        /// </summary>
        /// <param name="dateTime">The date and time this <see cref="DateTimePropertyValue"/> represents.</param>
        public DateTimePropertyValue(DateTime dateTime)
        {
            DateTime = dateTime;
        }

        /// <summary>
        /// Casts the current <see cref="DateTimePropertyValue"/> to a <see cref="BooleanPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DateTimePropertyValue"/> does not support the cast.</returns>
        public BooleanPropertyValue DoCastToBooleanPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="DateTimePropertyValue"/> to a <see cref="CountryPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DateTimePropertyValue"/> does not support the cast.</returns>
        public CountryPropertyValue DoCastToCountryPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="DateTimePropertyValue"/> to a <see cref="DatePropertyValue"/>: its date.
        /// </summary>
        /// <returns>The current <see cref="DateTimePropertyValue"/> as <see cref="DatePropertyValue"/>.</returns>
        public DatePropertyValue DoCastToDatePropertyValue()
        {
            return new DatePropertyValue(DateTime.Date);
        }

        /// <summary>
        /// Casts the current <see cref="DateTimePropertyValue"/> to a <see cref="DateTimePropertyValue"/>.
        /// </summary>
        /// <returns>The current <see cref="DateTimePropertyValue"/>.</returns>
        public DateTimePropertyValue DoCastToDateTimePropertyValue()
        {
            return this;
        }

        /// <summary>
        /// Casts the current <see cref="DateTimePropertyValue"/> to a <see cref="DNPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DateTimePropertyValue"/> does not support the cast.</returns>
        public DNPropertyValue DoCastToDNPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="DateTimePropertyValue"/> to an <see cref="IntegerPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DateTimePropertyValue"/> does not support the cast.</returns>
        public IntegerPropertyValue DoCastToIntegerPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="DateTimePropertyValue"/> to a <see cref="MultiChoicePropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DateTimePropertyValue"/> does not support the cast.</returns>
        public MultiChoicePropertyValue DoCastToMultiChoicePropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="DateTimePropertyValue"/> to a <see cref="NumberPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DateTimePropertyValue"/> does not support the cast.</returns>
        public NumberPropertyValue DoCastToNumberPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="DateTimePropertyValue"/> to a <see cref="PhotoPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DateTimePropertyValue"/> does not support the cast.</returns>
        public PhotoPropertyValue DoCastToPhotoPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="DateTimePropertyValue"/> to a <see cref="TextPropertyValue"/>: the general date and time of the current culture.
        /// </summary>
        /// <returns>The current <see cref="DateTimePropertyValue"/> as <see cref="TextPropertyValue"/>.</returns>
        public TextPropertyValue DoCastToTextPropertyValue()
        {
            return new TextPropertyValue(ToString());
        }

        /// <summary>
        /// Casts the current <see cref="DateTimePropertyValue"/> to a <see cref="UrlPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DateTimePropertyValue"/> does not support the cast.</returns>
        public UrlPropertyValue DoCastToUrlPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="DateTimePropertyValue"/> to a <see cref="UserPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DateTimePropertyValue"/> does not support the cast.</returns>
        public UserPropertyValue DoCastToUserPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Determines whether this <see cref="DateTimePropertyValue"/> is equal to another.
        /// </summary>
        /// <param name="other">The <see cref="IPropertyValue"/> to compare.</param>
        /// <returns><c>true</c> if this <see cref="DateTimePropertyValue"/> is equal to another; otherwise, <c>false</c>.</returns>
        public bool Equals(IPropertyValue other)
        {
            DateTimePropertyValue casted = other == null ? null : other.DoCastToDateTimePropertyValue();
            return casted != null && this.DateTime == casted.DateTime;
        }

        /// <summary>
        /// Converts the value of this <see cref="DateTimePropertyValue"/> to its equivalent string representation.
        /// </summary>
        /// <returns>The general date and time of the current culture.</returns>
        public override string ToString()
        {
            return DateTime.ToString(CultureInfo.CurrentCulture);
        }
    }
}
