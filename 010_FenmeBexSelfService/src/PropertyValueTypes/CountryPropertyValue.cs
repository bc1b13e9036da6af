using System;

namespace HarePoint.SelfService.PropertyValueTypes
{
    /// <summary>
    /// Represents an <see cref="IPropertyValue"/> that contains a country: its name, ISO 3166 two-letter abbreviation and numeric code.
    /// </summary>
    public class CountryPropertyValue : IPropertyValue, IEquatable<IPropertyValue>
    {
        /// <summary>
        /// Gets the name of the country (Active Directory co).
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the two-letter abbreviation of the country (Active Directory c).
        /// </summary>
        public string Abbreviation { get; private set; }

        /// <summary>
        /// Gets the numeric code of the country (Active Directory countryCode).
        /// </summary>
        public int Code { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CountryPropertyValue"/> class.
        /// </summary>
        /// <param name="name">The name of the country.</param>
        /// <param name="abbreviation">The two-letter abbreviation of the country.</param>
        /// <param name="code">The numeric code of the country.</param>
        public CountryPropertyValue(string name, string abbreviation, int code)
        {
            Name = name;
            Abbreviation = abbreviation;
            Code = code;
        }

        /// <summary>
        /// Casts the current <see cref="CountryPropertyValue"/> to a <see cref="BooleanPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="CountryPropertyValue"/> does not support the cast.</returns>
        public BooleanPropertyValue DoCastToBooleanPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="CountryPropertyValue"/> to a <see cref="CountryPropertyValue"/>.
        /// </summary>
        /// <returns>The current <see cref="CountryPropertyValue"/>.</returns>
        public CountryPropertyValue DoCastToCountryPropertyValue()
        {
            return this;
        }

        /// <summary>
        /// Casts the current <see cref="CountryPropertyValue"/> to a <see cref="DatePropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="CountryPropertyValue"/> does not support the cast.</returns>
        public DatePropertyValue DoCastToDatePropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="CountryPropertyValue"/> to a <see cref="DateTimePropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="CountryPropertyValue"/> does not support the cast.</returns>
        public DateTimePropertyValue DoCastToDateTimePropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="CountryPropertyValue"/> to a <see cref="DNPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="CountryPropertyValue"/> does not support the cast.</returns>
        public DNPropertyValue DoCastToDNPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="CountryPropertyValue"/> to an <see cref="IntegerPropertyValue"/>: its numeric code.
        /// </summary>
        /// <returns>The current <see cref="CountryPropertyValue"/> as <see cref="IntegerPropertyValue"/>.</returns>
        public IntegerPropertyValue DoCastToIntegerPropertyValue()
        {
            return new IntegerPropertyValue(Code);
        }

        /// <summary>
        /// Casts the current <see cref="CountryPropertyValue"/> to a <see cref="MultiChoicePropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="CountryPropertyValue"/> does not support the cast.</returns>
        public MultiChoicePropertyValue DoCastToMultiChoicePropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="CountryPropertyValue"/> to a <see cref="NumberPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="CountryPropertyValue"/> does not support the cast.</returns>
        public NumberPropertyValue DoCastToNumberPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="CountryPropertyValue"/> to a <see cref="PhotoPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="CountryPropertyValue"/> does not support the cast.</returns>
        public PhotoPropertyValue DoCastToPhotoPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="CountryPropertyValue"/> to a <see cref="TextPropertyValue"/>: its name.
        /// </summary>
        /// <returns>The current <see cref="CountryPropertyValue"/> as <see cref="TextPropertyValue"/>.</returns>
        public TextPropertyValue DoCastToTextPropertyValue()
        {
            return new TextPropertyValue(Name);
        }

        /// <summary>
        /// Casts the current <see cref="CountryPropertyValue"/> to a <see cref="UrlPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="CountryPropertyValue"/> does not support the cast.</returns>
        public UrlPropertyValue DoCastToUrlPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="CountryPropertyValue"/> to a <see cref="UserPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="CountryPropertyValue"/> does not support the cast.</returns>
        public UserPropertyValue DoCastToUserPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Determines whether this <see cref="CountryPropertyValue"/> is equal to another.
        /// </summary>
        /// <param name="other">The <see cref="IPropertyValue"/> to compare.</param>
        /// <returns><c>true</c> if this <see cref="CountryPropertyValue"/> is equal to another; otherwise, <c>false</c>.</returns>
        public bool Equals(IPropertyValue other)
        {
            CountryPropertyValue casted = other == null ? null : other.DoCastToCountryPropertyValue();
            return casted != null && string.Equals(this.Name, casted.Name, StringComparison.Ordinal)
                   && string.Equals(this.Abbreviation, casted.Abbreviation, StringComparison.Ordinal) && this.Code == casted.Code;
        }

        /// <summary>
        /// Converts the value of this <see cref="CountryPropertyValue"/> to its equivalent string representation.
        /// </summary>
        /// <returns>The name of the country.</returns>
        public override string ToString()
        {
            return Name;
        }
    }
}
