/*
 * Holds a people value, a sequence of SharePoint principals, as one more IPropertyValue kind. Only
 * the user cast returns this object; every other cast returns null. Equality and the text form
 * both work on the principals' Name values, not on the principal objects themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarePoint.SelfService;
using HarePoint.SelfService.PropertyValueTypes;
using Microsoft.SharePoint;

namespace HarePoint.SelfService.PropertyValueTypes
{
	public class UserPropertyValue : IPropertyValue
	{
		public IEnumerable<SPPrincipal> Principals
		{
			get;
			private set;
		}

		public UserPropertyValue(IEnumerable<SPPrincipal> principals)
		{
			this.Principals = principals;
		}

		public UserPropertyValue DoCastToUserPropertyValue()
		{
			return this;
		}

		public DNPropertyValue DoCastToDNPropertyValue()
		{
			return null;
		}

		public BooleanPropertyValue DoCastToBooleanPropertyValue()
		{
			return null;
		}

		public CountryPropertyValue DoCastToCountryPropertyValue()
		{
			return null;
		}

		public DatePropertyValue DoCastToDatePropertyValue()
		{
			return null;
		}

		public DateTimePropertyValue DoCastToDateTimePropertyValue()
		{
			return null;
		}

		public IntegerPropertyValue DoCastToIntegerPropertyValue()
		{
			return null;
		}

		public MultiChoicePropertyValue DoCastToMultiChoicePropertyValue()
		{
			return null;
		}

		public NumberPropertyValue DoCastToNumberPropertyValue()
		{
			return null;
		}

		public PhotoPropertyValue DoCastToPhotoPropertyValue()
		{
			return null;
		}

		public TextPropertyValue DoCastToTextPropertyValue()
		{
			return null;
		}

		public UrlPropertyValue DoCastToUrlPropertyValue()
		{
			return null;
		}

		/// <summary>
		/// A null or non-user value counts as equal only when this value has no principals.
		/// Otherwise the two name sequences must match in the same order, so [A, B] and [B, A] are
		/// not equal.
		/// </summary>
		public bool Equals(IPropertyValue other)
		{
			UserPropertyValue otherUserPropertyValue = other == null ? null : other.DoCastToUserPropertyValue();
			return otherUserPropertyValue == null ? this.Principals == null || !this.Principals.Any<SPPrincipal>() : this.Principals.Select((principal) =>
			{
				return principal.Name;
			}).SequenceEqual(otherUserPropertyValue.Principals.Select((principal) =>
			{
				return principal.Name;
			}));
		}

		/// <summary>
		/// Joins the principal names with "; ", for example "alice; bob".
		/// </summary>
		public override string ToString()
		{
			return string.Join("; ", this.Principals.Select((principal) =>
			{
				return principal.Name;
			}).ToArray<string>());
		}
	}
}
