using System;
using System.Globalization;

namespace HarePoint.SelfService.PropertyValueTypes
{
    /// <summary>
    /// Represents an <see cref="IPropertyValue"/> that contains a value that can be represented as a date (a <see cref="DateTime"/> without its time).
    /// </summary>
    public class DatePropertyValue : IPropertyValue, IEquatable<IPropertyValue>
    {
        /// <summary>
        /// Gets the date this <see cref="IPropertyValue"/> refers to (its time is midnight).
        /// </summary>
        public DateTime Date { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DatePropertyValue"/> class.
        /// </summary>
        /// <param name="date">The date this <see cref="DatePropertyValue"/> represents; its time is dropped.</param>
        public DatePropertyValue(DateTime date)
        {
            Date = date.Date;
        }

        /// <summary>
        /// Casts the current <see cref="DatePropertyValue"/> to a <see cref="BooleanPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DatePropertyValue"/> does not support the cast.</returns>
        public BooleanPropertyValue DoCastToBooleanPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="DatePropertyValue"/> to a <see cref="CountryPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DatePropertyValue"/> does not support the cast.</returns>
        public CountryPropertyValue DoCastToCountryPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="DatePropertyValue"/> to a <see cref="DatePropertyValue"/>.
        /// </summary>
        /// <returns>The current <see cref="DatePropertyValue"/>.</returns>
        public DatePropertyValue DoCastToDatePropertyValue()
        {
            return this;
        }

        /// <summary>
        /// Casts the current <see cref="DatePropertyValue"/> to a <see cref="DateTimePropertyValue"/>: midnight of the date.
        /// </summary>
        /// <returns>The current <see cref="DatePropertyValue"/> as <see cref="DateTimePropertyValue"/>.</returns>
        public DateTimePropertyValue DoCastToDateTimePropertyValue()
        {
            return new DateTimePropertyValue(Date);
        }

        /// <summary>
        /// Casts the current <see cref="DatePropertyValue"/> to a <see cref="DNPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DatePropertyValue"/> does not support the cast.</returns>
        public DNPropertyValue DoCastToDNPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="DatePropertyValue"/> to an <see cref="IntegerPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DatePropertyValue"/> does not support the cast.</returns>
        public IntegerPropertyValue DoCastToIntegerPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="DatePropertyValue"/> to a <see cref="MultiChoicePropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DatePropertyValue"/> does not support the cast.</returns>
        public MultiChoicePropertyValue DoCastToMultiChoicePropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="DatePropertyValue"/> to a <see cref="NumberPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DatePropertyValue"/> does not support the cast.</returns>
        public NumberPropertyValue DoCastToNumberPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="DatePropertyValue"/> to a <see cref="PhotoPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DatePropertyValue"/> does not support the cast.</returns>
        public PhotoPropertyValue DoCastToPhotoPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="DatePropertyValue"/> to a <see cref="TextPropertyValue"/>: the short date of the current culture.
        /// </summary>
        /// <returns>The current <see cref="DatePropertyValue"/> as <see cref="TextPropertyValue"/>.</returns>
        public TextPropertyValue DoCastToTextPropertyValue()
        {
            return new TextPropertyValue(ToString());
        }

        /// <summary>
        /// Casts the current <see cref="DatePropertyValue"/> to a <see cref="UrlPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DatePropertyValue"/> does not support the cast.</returns>
        public UrlPropertyValue DoCastToUrlPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="DatePropertyValue"/> to a <see cref="UserPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DatePropertyValue"/> does not support the cast.</returns>
        public UserPropertyValue DoCastToUserPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Determines whether this <see cref="DatePropertyValue"/> is equal to another.
        /// </summary>
        /// <param name="other">The <see cref="IPropertyValue"/> to compare.</param>
        /// <returns><c>true</c> if this <see cref="DatePropertyValue"/> is equal to another; otherwise, <c>false</c>.</returns>
        public bool Equals(IPropertyValue other)
        {
            DatePropertyValue casted = other == null ? null : other.DoCastToDatePropertyValue();
            return casted != null && this.Date == casted.Date;
        }

        /// <summary>
        /// Converts the value of this <see cref="DatePropertyValue"/> to its equivalent string representation.
        /// </summary>
        /// <returns>The short date of the current culture.</returns>
        public override string ToString()
        {
            return Date.ToString("d", CultureInfo.CurrentCulture);
        }
    }
}
