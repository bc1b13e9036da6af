using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace HarePoint.SelfService.PropertyValueTypes
{
    /// <summary>
    /// Represents an <see cref="IPropertyValue"/> that contains several values of one type (the terms of a taxonomic property...).
    /// </summary>
    /// <typeparam name="T">The type of the values.</typeparam>
    public class MultiValuedPropertyValue<T> : IPropertyValue, IEquatable<IPropertyValue>, IEnumerable<T>
        where T : class, IPropertyValue
    {
        private readonly T[] _values;
        private readonly Func<IPropertyValue, T> _cast;

        /// <summary>
        /// Initializes a new instance of the <see cref="MultiValuedPropertyValue{T}"/> class.
        /// </summary>
        /// <param name="values">The values this <see cref="MultiValuedPropertyValue{T}"/> represents; <c>null</c> ones are dropped.</param>
        /// <param name="cast">Casts any <see cref="IPropertyValue"/> to <typeparamref name="T"/> (or gives <c>null</c>); other values are compared through it.</param>
        public MultiValuedPropertyValue(IEnumerable<T> values, Func<IPropertyValue, T> cast)
        {
            if (cast == null)
                throw new ArgumentNullException("cast");

            _values = values == null ? new T[0] : values.Where(value => value != null).ToArray();
            _cast = cast;
        }

        /// <summary>
        /// Casts the current <see cref="MultiValuedPropertyValue{T}"/> to a <see cref="BooleanPropertyValue"/>.
        /// </summary>
        /// <returns>Its only value as <see cref="BooleanPropertyValue"/> or <c>null</c> if it has not exactly one value or the value does not support the cast.</returns>
        public BooleanPropertyValue DoCastToBooleanPropertyValue()
        {
            return _values.Length == 1 ? _values[0].DoCastToBooleanPropertyValue() : null;
        }

        /// <summary>
        /// Casts the current <see cref="MultiValuedPropertyValue{T}"/> to a <see cref="CountryPropertyValue"/>.
        /// </summary>
        /// <returns>Its only value as <see cref="CountryPropertyValue"/> or <c>null</c> if it has not exactly one value or the value does not support the cast.</returns>
        public CountryPropertyValue DoCastToCountryPropertyValue()
        {
            return _values.Length == 1 ? _values[0].DoCastToCountryPropertyValue() : null;
        }

        /// <summary>
        /// Casts the current <see cref="MultiValuedPropertyValue{T}"/> to a <see cref="DatePropertyValue"/>.
        /// </summary>
        /// <returns>Its only value as <see cref="DatePropertyValue"/> or <c>null</c> if it has not exactly one value or the value does not support the cast.</returns>
        public DatePropertyValue DoCastToDatePropertyValue()
        {
            return _values.Length == 1 ? _values[0].DoCastToDatePropertyValue() : null;
        }

        /// <summary>
        /// Casts the current <see cref="MultiValuedPropertyValue{T}"/> to a <see cref="DateTimePropertyValue"/>.
        /// </summary>
        /// <returns>Its only value as <see cref="DateTimePropertyValue"/> or <c>null</c> if it has not exactly one value or the value does not support the cast.</returns>
        public DateTimePropertyValue DoCastToDateTimePropertyValue()
        {
            return _values.Length == 1 ? _values[0].DoCastToDateTimePropertyValue() : null;
        }

        /// <summary>
        /// Casts the current <see cref="MultiValuedPropertyValue{T}"/> to a <see cref="DNPropertyValue"/>.
        /// </summary>
        /// <returns>Its only value as <see cref="DNPropertyValue"/> or <c>null</c> if it has not exactly one value or the value does not support the cast.</returns>
        public DNPropertyValue DoCastToDNPropertyValue()
        {
            return _values.Length == 1 ? _values[0].DoCastToDNPropertyValue() : null;
        }

        /// <summary>
        /// Casts the current <see cref="MultiValuedPropertyValue{T}"/> to an <see cref="IntegerPropertyValue"/>.
        /// </summary>
        /// <returns>Its only value as <see cref="IntegerPropertyValue"/> or <c>null</c> if it has not exactly one value or the value does not support the cast.</returns>
        public IntegerPropertyValue DoCastToIntegerPropertyValue()
        {
            return _values.Length == 1 ? _values[0].DoCastToIntegerPropertyValue() : null;
        }

        /// <summary>
        /// Casts the current <see cref="MultiValuedPropertyValue{T}"/> to a <see cref="MultiChoicePropertyValue"/>: the texts of its values.
        /// </summary>
        /// <returns>The current <see cref="MultiValuedPropertyValue{T}"/> as <see cref="MultiChoicePropertyValue"/> or <c>null</c> if a value has no text.</returns>
        public MultiChoicePropertyValue DoCastToMultiChoicePropertyValue()
        {
            string[] texts = Texts();
            return texts == null ? null : new MultiChoicePropertyValue(texts);
        }

        /// <summary>
        /// Casts the current <see cref="MultiValuedPropertyValue{T}"/> to a <see cref="NumberPropertyValue"/>.
        /// </summary>
        /// <returns>Its only value as <see cref="NumberPropertyValue"/> or <c>null</c> if it has not exactly one value or the value does not support the cast.</returns>
        public NumberPropertyValue DoCastToNumberPropertyValue()
        {
            return _values.Length == 1 ? _values[0].DoCastToNumberPropertyValue() : null;
        }

        /// <summary>
        /// Casts the current <see cref="MultiValuedPropertyValue{T}"/> to a <see cref="PhotoPropertyValue"/>.
        /// </summary>
        /// <returns>Its only value as <see cref="PhotoPropertyValue"/> or <c>null</c> if it has not exactly one value or the value does not support the cast.</returns>
        public PhotoPropertyValue DoCastToPhotoPropertyValue()
        {
            return _values.Length == 1 ? _values[0].DoCastToPhotoPropertyValue() : null;
        }

        /// <summary>
        /// Casts the current <see cref="MultiValuedPropertyValue{T}"/> to a <see cref="TextPropertyValue"/>: the texts of its values separated by semicolons.
        /// </summary>
        /// <returns>The current <see cref="MultiValuedPropertyValue{T}"/> as <see cref="TextPropertyValue"/> or <c>null</c> if it has no value or a value has no text.</returns>
        public TextPropertyValue DoCastToTextPropertyValue()
        {
            if (_values.Length == 1)
                return _values[0].DoCastToTextPropertyValue();

            string[] texts = Texts();
            return texts == null || texts.Length == 0 ? null : new TextPropertyValue(string.Join("; ", texts));
        }

        /// <summary>
        /// Casts the current <see cref="MultiValuedPropertyValue{T}"/> to a <see cref="UrlPropertyValue"/>.
        /// </summary>
        /// <returns>Its only value as <see cref="UrlPropertyValue"/> or <c>null</c> if it has not exactly one value or the value does not support the cast.</returns>
        public UrlPropertyValue DoCastToUrlPropertyValue()
        {
            return _values.Length == 1 ? _values[0].DoCastToUrlPropertyValue() : null;
        }

        /// <summary>
        /// Casts the current <see cref="MultiValuedPropertyValue{T}"/> to a <see cref="UserPropertyValue"/>.
        /// </summary>
        /// <returns>Its only value as <see cref="UserPropertyValue"/> or <c>null</c> if it has not exactly one value or the value does not support the cast.</returns>
        public UserPropertyValue DoCastToUserPropertyValue()
        {
            return _values.Length == 1 ? _values[0].DoCastToUserPropertyValue() : null;
        }

        /// <summary>
        /// Determines whether this <see cref="MultiValuedPropertyValue{T}"/> has the same values, in the same order, as another
        /// (cast to <typeparamref name="T"/> values); no values equals no value.
        /// </summary>
        /// <param name="other">The <see cref="IPropertyValue"/> to compare.</param>
        /// <returns><c>true</c> if this <see cref="MultiValuedPropertyValue{T}"/> is equal to another; otherwise, <c>false</c>.</returns>
        public bool Equals(IPropertyValue other)
        {
            MultiValuedPropertyValue<T> casted = other == null ? null : other.DoCastToMultiValuedPropertyValue(_cast);
            if (casted == null)
                return _values.Length == 0;
            if (casted._values.Length != _values.Length)
                return false;

            for (int i = 0; i < _values.Length; i++)
            {
                if (!_values[i].Equals(casted._values[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns an enumerator over the values.
        /// </summary>
        /// <returns>An enumerator over the values.</returns>
        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)_values).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _values.GetEnumerator();
        }

        /// <summary>
        /// Converts the value of this <see cref="MultiValuedPropertyValue{T}"/> to its equivalent string representation.
        /// </summary>
        /// <returns>The values separated by semicolons.</returns>
        public override string ToString()
        {
            return string.Join("; ", _values.Select(value => value.ToString()).ToArray());
        }

        /// <summary>
        /// The texts of the values, or <c>null</c> if a value has no text.
        /// </summary>
        private string[] Texts()
        {
            TextPropertyValue[] texts = _values.Select(value => value.DoCastToTextPropertyValue()).ToArray();
            return texts.Any(text => text == null) ? null : texts.Select(text => text.Text).ToArray();
        }
    }
}
