/*
 * A URL profile property edited through a UrlControl with an optional description field and
 * optional required and regex validators. FillEditor splits the stored URL value into the
 * control's Url and Description. GetValueFromEditor builds a new value only when a URL was
 * entered. Setters throw once the property is frozen.
 */
using HarePoint.SelfService.PropertyStorages;
using HarePoint.SelfService.PropertyValueTypes;
using HarePoint.Web.UI;
using System.Web.UI;
using System.Web.UI.WebControls;
using HarePoint.Monad;

namespace HarePoint.SelfService.PropertyTypes
{
    internal class UrlProperty : Property, IRegexValidable
    {
        /// <summary>
        /// The description field is shown by default.
        /// </summary>
        private bool _withDescription = true;
        private string _regex;
        private string _regexErrorMessage;

        public string Regex
        {
            get { return _regex; }
            set
            {
                ThrowIfFrozen();
                _regex = value;
            }
        }

        public string RegexErrorMessage
        {
            get { return _regexErrorMessage; }
            set
            {
                ThrowIfFrozen();
                _regexErrorMessage = value;
            }
        }

        public bool WithDescription
        {
            get { return _withDescription; }
            set
            {
                ThrowIfFrozen();
                _withDescription = value;
            }
        }

        public UrlProperty()
        {
            EditorType = PropertySyntax.Url;
        }

        public override Control CreateEditor()
        {
            // The required validator carries a localized empty-field message. The regex validator
            // is added only when a pattern is configured; otherwise null fills its slot.
            var editor
                = new UrlControl(WithDescription,
                                 IsRequired ? new RequiredValidation(Globals.GetLocalizedString("UrlControlEmptyErrorMessage")) : null,
                                 !string.IsNullOrEmpty(Regex) ? new RegexValidation(Regex, RegexErrorMessage) : null)
                {
                    CssClass = "ms-input",
                    Enabled = !IsReadOnly,
                    Width = Unit.Percentage(100)
                };

            return editor;
        }

        internal override void FillEditor(Control editor, User user)
        {
            var urlControl = (UrlControl)editor;

            // The stored value is cast once and reused for both fields. With no stored value, both
            // Url and Description end up null.
            var mvalue = Maybe<IPropertyValue>.ToMaybe(PropertyStorageManager.GetPropertyValue(user, this))
                                              .Apply(value => value.DoCastToUrlPropertyValue());

            urlControl.Url = mvalue.Apply(value => value.Url).ResultOrDefault;
            urlControl.Description = mvalue.Apply(value => value.Description).ResultOrDefault;
        }

        internal override IPropertyValue GetValueFromEditor(Control editor, User user)
        {
            var urlControl = (UrlControl)editor;
            
            // A description entered without a URL is discarded, and null is returned.
            if (!string.IsNullOrEmpty(urlControl.Url))
            {
                return new UrlPropertyValue(urlControl.Url, urlControl.Description);
            }

            return null;
        }
    }
}
