using System;
using System.Collections.Generic;
using System.Linq;

namespace HarePoint.SelfService.PropertyValueTypes
{
    /// <summary>
    /// Represents an <see cref="IPropertyValue"/> that contains the choices selected of a multiple choice property.
    /// </summary>
    public class MultiChoicePropertyValue : IPropertyValue, IEquatable<IPropertyValue>
    {
        /// <summary>
        /// Gets the choices this <see cref="IPropertyValue"/> refers to.
        /// </summary>
        public IEnumerable<string> Values { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MultiChoicePropertyValue"/> class.
        /// </summary>
        /// <param name="values">The choices this <see cref="MultiChoicePropertyValue"/> represents; empty ones are dropped.</param>
        public MultiChoicePropertyValue(IEnumerable<string> values)
        {
            Values = values == null ? new string[0] : values.Where(value => !string.IsNullOrEmpty(value)).ToArray();
        }

        /// <summary>
        /// Casts the current <see cref="MultiChoicePropertyValue"/> to a <see cref="BooleanPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="MultiChoicePropertyValue"/> does not support the cast.</returns>
        public BooleanPropertyValue DoCastToBooleanPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="MultiChoicePropertyValue"/> to a <see cref="CountryPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="MultiChoicePropertyValue"/> does not support the cast.</returns>
        public CountryPropertyValue DoCastToCountryPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="MultiChoicePropertyValue"/> to a <see cref="DatePropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="MultiChoicePropertyValue"/> does not support the cast.</returns>
        public DatePropertyValue DoCastToDatePropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="MultiChoicePropertyValue"/> to a <see cref="DateTimePropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="MultiChoicePropertyValue"/> does not support the cast.</returns>
        public DateTimePropertyValue DoCastToDateTimePropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="MultiChoicePropertyValue"/> to a <see cref="DNPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="MultiChoicePropertyValue"/> does not support the cast.</returns>
        public DNPropertyValue DoCastToDNPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="MultiChoicePropertyValue"/> to an <see cref="IntegerPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="MultiChoicePropertyValue"/> does not support the cast.</returns>
        public IntegerPropertyValue DoCastToIntegerPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="MultiChoicePropertyValue"/> to a <see cref="MultiChoicePropertyValue"/>.
        /// </summary>
        /// <returns>The current <see cref="MultiChoicePropertyValue"/>.</returns>
        public MultiChoicePropertyValue DoCastToMultiChoicePropertyValue()
        {
            return this;
        }

        /// <summary>
        /// Casts the current <see cref="MultiChoicePropertyValue"/> to a <see cref="NumberPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="MultiChoicePropertyValue"/> does not support the cast.</returns>
        public NumberPropertyValue DoCastToNumberPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="MultiChoicePropertyValue"/> to a <see cref="PhotoPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="MultiChoicePropertyValue"/> does not support the cast.</returns>
        public PhotoPropertyValue DoCastToPhotoPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="MultiChoicePropertyValue"/> to a <see cref="TextPropertyValue"/>: the choices separated by semicolons.
        /// </summary>
        /// <returns>The current <see cref="MultiChoicePropertyValue"/> as <see cref="TextPropertyValue"/> or <c>null</c> if no choice is selected.</returns>
        public TextPropertyValue DoCastToTextPropertyValue()
        {
            return Values.Any() ? new TextPropertyValue(ToString()) : null;
        }

        /// <summary>
        /// Casts the current <see cref="MultiChoicePropertyValue"/> to a <see cref="UrlPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="MultiChoicePropertyValue"/> does not support the cast.</returns>
        public UrlPropertyValue DoCastToUrlPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="MultiChoicePropertyValue"/> to a <see cref="UserPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="MultiChoicePropertyValue"/> does not support the cast.</returns>
        public UserPropertyValue DoCastToUserPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Determines whether this <see cref="MultiChoicePropertyValue"/> is equal to another (the same choices, in any order); no choice equals no value.
        /// </summary>
        /// <param name="other">The <see cref="IPropertyValue"/> to compare.</param>
        /// <returns><c>true</c> if this <see cref="MultiChoicePropertyValue"/> is equal to another; otherwise, <c>false</c>.</returns>
        public bool Equals(IPropertyValue other)
        {
            MultiChoicePropertyValue casted = other == null ? null : other.DoCastToMultiChoicePropertyValue();
            if (casted == null)
                return !this.Values.Any();
            return new HashSet<string>(this.Values, StringComparer.Ordinal).SetEquals(casted.Values);
        }

        /// <summary>
        /// Converts the value of this <see cref="MultiChoicePropertyValue"/> to its equivalent string representation.
        /// </summary>
        /// <returns>The choices separated by semicolons.</returns>
        public override string ToString()
        {
            return string.Join("; ", Values.ToArray());
        }
    }
}
