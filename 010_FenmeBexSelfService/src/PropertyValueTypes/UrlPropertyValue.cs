/*
 * Holds a link value, made of a URL and a description, as one of the property value kinds that
 * share the IPropertyValue cast methods. Callers ask for a specific kind through a DoCastTo method
 * instead of a type check. This class returns itself for the URL cast, a text value for the text
 * cast, and null for every other cast. Equality and display text use both the URL and the
 * description.
 */
using System;
using System.Globalization;
using HarePoint.SelfService;
using HarePoint.SelfService.PropertyValueTypes;

namespace HarePoint.SelfService.PropertyValueTypes
{
	public class UrlPropertyValue : IPropertyValue
	{
		public string Url
		{
			get;
			private set;
		}
		public string Description
		{
			get;
			private set;
		}

		public UrlPropertyValue(string url, string description)
		{
			this.Url = url;
			this.Description = description;
		}

		/// <summary>
		/// Returns null for an empty or null URL, so a link with only a description has no text
		/// form.
		/// </summary>
		public TextPropertyValue DoCastToTextPropertyValue()
		{
			return string.IsNullOrEmpty(this.Url) ? null : new TextPropertyValue(this.Url);
		}

		public UrlPropertyValue DoCastToUrlPropertyValue()
		{
			return this;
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

		public DNPropertyValue DoCastToDNPropertyValue()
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

		public UserPropertyValue DoCastToUserPropertyValue()
		{
			return null;
		}

		/// <summary>
		/// If the other value is null or not a link, it counts as equal only when this link is
		/// blank: for example ("", "") equals null, but ("x", "") does not. Otherwise both the URL
		/// and the description must match, using ordinal, case-sensitive comparison.
		/// </summary>
		public bool Equals(IPropertyValue other)
		{
			UrlPropertyValue otherUrlPropertyValue = other == null ? null : other.DoCastToUrlPropertyValue();
			return otherUrlPropertyValue == null ? string.IsNullOrEmpty(this.Url) && string.IsNullOrEmpty(this.Description) : string.Equals(this.Url, otherUrlPropertyValue.Url) && string.Equals(this.Description, otherUrlPropertyValue.Description);
		}

		/// <summary>
		/// Gives "url, description", or just the URL when the description is empty.
		/// </summary>
		public override string ToString()
		{
			return string.IsNullOrEmpty(this.Description) ? this.Url : string.Format(CultureInfo.CurrentCulture, "{0}, {1}", this.Url, this.Description);
		}
	}
}
