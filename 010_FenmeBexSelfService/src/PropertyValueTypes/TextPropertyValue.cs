using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using HarePoint.SelfService.PropertyTypes;

namespace HarePoint.SelfService.PropertyValueTypes
{
    /// <summary>
    /// Represents an <see cref="IPropertyValue"/> that contains a value that can be represented as a <see cref="string"/>.
    /// </summary>
    public class TextPropertyValue : IPropertyValue, IEquatable<IPropertyValue>
    {
        /// <summary>
        /// Generalized and UTC time formats of the directory (20240131235959.0Z, 240131235959Z).
        /// </summary>
        private static readonly string[] DirectoryTimeFormats = { "yyyyMMddHHmmss.0Z", "yyyyMMddHHmmss.fZ", "yyyyMMddHHmmss.fffZ", "yyyyMMddHHmmssZ", "yyMMddHHmmssZ" };

        /// <summary>
        /// The start of a distinguished name: an attribute type and an equals sign (CN=, OU=, DC=...).
        /// </summary>
        private static readonly Regex DistinguishedNameStart = new Regex(@"^[A-Za-z][A-Za-z0-9-]*=", RegexOptions.CultureInvariant);

        /// <summary>
        /// Gets the text this <see cref="IPropertyValue"/> refers to.
        /// </summary>
        public string Text { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TextPropertyValue"/> class.
        /// </summary>
        /// <param name="text">The text this <see cref="TextPropertyValue"/> represents.</param>
        public TextPropertyValue(string text)
        {
            Text = text;
        }

        private string TrimmedText
        {
            get { return Text == null ? string.Empty : Text.Trim(); }
        }

        /// <summary>
        /// Casts the current <see cref="TextPropertyValue"/> to a <see cref="TextPropertyValue"/>.
        /// </summary>
        /// <returns>The current <see cref="TextPropertyValue"/>.</returns>
        public TextPropertyValue DoCastToTextPropertyValue()
        {
            return this;
        }

        /// <summary>
        /// Casts the current <see cref="TextPropertyValue"/> to a <see cref="BooleanPropertyValue"/>: True/False (any case), 1/0.
        /// </summary>
        /// <returns>The current <see cref="TextPropertyValue"/> as <see cref="BooleanPropertyValue"/> or <c>null</c> if the text is no boolean.</returns>
        public BooleanPropertyValue DoCastToBooleanPropertyValue()
        {
            string text = TrimmedText;
            bool value;
            if (bool.TryParse(text, out value))
                return new BooleanPropertyValue(value);
            if (text == "1" || text == "0")
                return new BooleanPropertyValue(text == "1");
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="TextPropertyValue"/> to a <see cref="CountryPropertyValue"/>: the country of that name.
        /// </summary>
        /// <returns>The current <see cref="TextPropertyValue"/> as <see cref="CountryPropertyValue"/> or <c>null</c> if no country has that name.</returns>
        public CountryPropertyValue DoCastToCountryPropertyValue()
        {
            return TrimmedText.Length == 0 ? null : CountryProperty.GetCountryByName(TrimmedText);
        }

        /// <summary>
        /// Casts the current <see cref="TextPropertyValue"/> to a <see cref="DatePropertyValue"/>.
        /// </summary>
        /// <returns>The current <see cref="TextPropertyValue"/> as <see cref="DatePropertyValue"/> or <c>null</c> if the text is no date.</returns>
        public DatePropertyValue DoCastToDatePropertyValue()
        {
            DateTime? value = ParseDateTime(TrimmedText);
            return value.HasValue ? new DatePropertyValue(value.Value) : null;
        }

        /// <summary>
        /// Casts the current <see cref="TextPropertyValue"/> to a <see cref="DateTimePropertyValue"/>.
        /// </summary>
        /// <returns>The current <see cref="TextPropertyValue"/> as <see cref="DateTimePropertyValue"/> or <c>null</c> if the text is no date and time.</returns>
        public DateTimePropertyValue DoCastToDateTimePropertyValue()
        {
            DateTime? value = ParseDateTime(TrimmedText);
            return value.HasValue ? new DateTimePropertyValue(value.Value) : null;
        }

        /// <summary>
        /// Casts the current <see cref="TextPropertyValue"/> to a <see cref="DNPropertyValue"/>: a distinguished name (CN=...)
        /// or an account (DOMAIN\name, name@domain), resolved through the directory when asked.
        /// </summary>
        /// <returns>The current <see cref="TextPropertyValue"/> as <see cref="DNPropertyValue"/> or <c>null</c> if the text names no directory object.</returns>
        public DNPropertyValue DoCastToDNPropertyValue()
        {
            string text = TrimmedText;
            if (DistinguishedNameStart.IsMatch(text))
                return new DNPropertyValue(text, null, null);
            if (text.IndexOf('\\') > 0 || text.IndexOf('@') > 0)
                return new DNPropertyValue(null, text, null);
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="TextPropertyValue"/> to an <see cref="IntegerPropertyValue"/>.
        /// </summary>
        /// <returns>The current <see cref="TextPropertyValue"/> as <see cref="IntegerPropertyValue"/> or <c>null</c> if the text is no integer.</returns>
        public IntegerPropertyValue DoCastToIntegerPropertyValue()
        {
            int value;
            if (int.TryParse(TrimmedText, NumberStyles.Integer, CultureInfo.CurrentCulture, out value)
                || int.TryParse(TrimmedText, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                return new IntegerPropertyValue(value);
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="TextPropertyValue"/> to a <see cref="MultiChoicePropertyValue"/>:
        /// the choices separated by semicolons (a; b), or SharePoint's multi-choice text (;#a;#b;#).
        /// </summary>
        /// <returns>The current <see cref="TextPropertyValue"/> as <see cref="MultiChoicePropertyValue"/> or <c>null</c> if the text is empty.</returns>
        public MultiChoicePropertyValue DoCastToMultiChoicePropertyValue()
        {
            string text = TrimmedText;
            if (text.Length == 0)
                return null;

            string[] choices = text.StartsWith(";#", StringComparison.Ordinal)
                                   ? text.Split(new[] { ";#" }, StringSplitOptions.None)
                                   : text.Split(';');
            return new MultiChoicePropertyValue(choices.Select(choice => choice.Trim()).Where(choice => choice.Length > 0).ToArray());
        }

        /// <summary>
        /// Casts the current <see cref="TextPropertyValue"/> to a <see cref="NumberPropertyValue"/>.
        /// </summary>
        /// <returns>The current <see cref="TextPropertyValue"/> as <see cref="NumberPropertyValue"/> or <c>null</c> if the text is no number.</returns>
        public NumberPropertyValue DoCastToNumberPropertyValue()
        {
            double value;
            if (double.TryParse(TrimmedText, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                || double.TryParse(TrimmedText, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return new NumberPropertyValue(value);
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="TextPropertyValue"/> to a <see cref="PhotoPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: a text is no photo.</returns>
        public PhotoPropertyValue DoCastToPhotoPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="TextPropertyValue"/> to a <see cref="UrlPropertyValue"/>: an absolute or server-relative URL,
        /// optionally followed by a comma and a description (as <see cref="UrlPropertyValue.ToString"/> writes it).
        /// </summary>
        /// <returns>The current <see cref="TextPropertyValue"/> as <see cref="UrlPropertyValue"/> or <c>null</c> if the text is no URL.</returns>
        public UrlPropertyValue DoCastToUrlPropertyValue()
        {
            string url = TrimmedText;
            string description = string.Empty;
            int comma = url.IndexOf(", ", StringComparison.Ordinal);
            if (comma > 0 && IsUrl(url.Substring(0, comma)))
            {
                description = url.Substring(comma + 2);
                url = url.Substring(0, comma);
            }

            return IsUrl(url) ? new UrlPropertyValue(url, description) : null;
        }

        /// <summary>
        /// Casts the current <see cref="TextPropertyValue"/> to a <see cref="UserPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: a text names no SharePoint principal by itself.</returns>
        public UserPropertyValue DoCastToUserPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Determines whether this <see cref="TextPropertyValue"/> is equal to another; an empty text equals no value.
        /// </summary>
        /// <param name="other">The <see cref="IPropertyValue"/> to compare.</param>
        /// <returns><c>true</c> if this <see cref="TextPropertyValue"/> is equal to another; otherwise, <c>false</c>.</returns>
        public bool Equals(IPropertyValue other)
        {
            TextPropertyValue casted = other == null ? null : other.DoCastToTextPropertyValue();
            return casted == null ? string.IsNullOrEmpty(this.Text) : string.Equals(this.Text ?? string.Empty, casted.Text ?? string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// Converts the value of this <see cref="TextPropertyValue"/> to its equivalent string representation.
        /// </summary>
        /// <returns>The text.</returns>
        public override string ToString()
        {
            return Text;
        }

        private static DateTime? ParseDateTime(string text)
        {
            if (text.Length == 0)
                return null;

            DateTime value;
            if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out value)
                || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
                return value;
            if (DateTime.TryParseExact(text, DirectoryTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value))
                return value;
            return null;
        }

        private static bool IsUrl(string text)
        {
            Uri uri;
            return text.Length > 0 && text.IndexOf(' ') < 0
                   && (text.StartsWith("/", StringComparison.Ordinal) || Uri.TryCreate(text, UriKind.Absolute, out uri));
        }
    }
}
