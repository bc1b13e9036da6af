using System;
using System.Collections.Generic;
using System.Linq;

namespace HarePoint.SelfService.PropertyValueTypes
{
    /// <summary>
    /// Casts any <see cref="IPropertyValue"/> to a <see cref="MultiValuedPropertyValue{T}"/>.
    /// </summary>
    public static class MultiValuedPropertyValueExtensions
    {
        /// <summary>
        /// Casts a value to a <see cref="MultiValuedPropertyValue{T}"/>: each value of a multi-valued value (each choice of a
        /// <see cref="MultiChoicePropertyValue"/>, as text) is cast with <paramref name="cast"/>; a single value becomes the only value.
        /// </summary>
        /// <typeparam name="T">The type of the values.</typeparam>
        /// <param name="value">The value to cast.</param>
        /// <param name="cast">Casts one <see cref="IPropertyValue"/> to <typeparamref name="T"/>, giving <c>null</c> when it cannot.</param>
        /// <returns>The value as <see cref="MultiValuedPropertyValue{T}"/> or <c>null</c> if a value does not support the cast.</returns>
        public static MultiValuedPropertyValue<T> DoCastToMultiValuedPropertyValue<T>(this IPropertyValue value, Func<IPropertyValue, T> cast)
            where T : class, IPropertyValue
        {
            if (cast == null)
                throw new ArgumentNullException("cast");
            if (value == null)
                return null;

            // A MultiValuedPropertyValue of any reference type of values is an IEnumerable<IPropertyValue> (covariance).
            IEnumerable<IPropertyValue> values = value as IEnumerable<IPropertyValue>;
            MultiChoicePropertyValue multiChoice = value as MultiChoicePropertyValue;
            if (values == null && multiChoice != null)
                values = multiChoice.Values.Select(choice => (IPropertyValue)new TextPropertyValue(choice)).ToArray();

            if (values == null)
            {
                T single = cast(value);
                return single == null ? null : new MultiValuedPropertyValue<T>(new[] { single }, cast);
            }

            List<T> casted = new List<T>();
            foreach (IPropertyValue item in values)
            {
                T castedItem = cast(item);
                if (castedItem == null)
                    return null;
                casted.Add(castedItem);
            }
            return new MultiValuedPropertyValue<T>(casted, cast);
        }
    }
}
