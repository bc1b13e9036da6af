/*
 * Defines a choice property edited through a ChoiceControl of a drop-down list and radio buttons,
 * which stores the selected text as a TextPropertyValue. Its settings are the choices, free-text
 * fill-in, and a regular expression with its error message. CreateEditor reads them to build the
 * control. FillEditor loads the user's stored text as the selected value. GetValueFromEditor reads
 * it back and treats an empty selection as no value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using HarePoint.Monad;
using HarePoint.Web.UI;
using HarePoint.SelfService.PropertyValueTypes;
using HarePoint.SelfService.PropertyStorages;

namespace HarePoint.SelfService.PropertyTypes
{
    internal class ChoiceProperty : Property, IRegexValidable
    {
        private bool _allowFillIn;
        private string _regex;
        private string _regexErrorMessage;

        public virtual IEnumerable<string> Choices
        {
            get
            {
                return _choices;
            }
            set
            {
                ThrowIfFrozen();
                // ToArray takes a snapshot, so later changes to the caller's sequence do not alter
                // the choices; assigning null throws.
                _choices = value.ToArray();
            }
        }

        /// <summary>
        /// Starts empty and the setter always stores an array, so Choices is never null when
        /// CreateEditor enumerates it.
        /// </summary>
        private IEnumerable<string> _choices = new string[0];

        public bool AllowFillIn
        {
            get
            {
                return _allowFillIn;
            }
            set
            {
                ThrowIfFrozen();
                _allowFillIn = value;
            }
        }

        public string Regex
        {
            get
            {
                return _regex;
            }
            set
            {
                ThrowIfFrozen();
                _regex = value;
            }
        }

        public string RegexErrorMessage
        {
            get
            {
                return _regexErrorMessage;
            }
            set
            {
                ThrowIfFrozen();
                _regexErrorMessage = value;
            }
        }

        public ChoiceProperty()
        {
            EditorType = PropertySyntax.Choice;
        }

        public override Control CreateEditor()
        {
            // Regex validation is added only when fill-in is allowed and both the pattern and the
            // message are non-empty. Otherwise the array holds a single null entry rather than
            // being empty.
            var editor = new ChoiceControl<DropDownList, RadioButton>(
                IsRequired,
                new BaseValidation[]
                {
                    AllowFillIn && !string.IsNullOrEmpty(Regex) && !string.IsNullOrEmpty(RegexErrorMessage)
                        ? new RegexValidation(Regex, RegexErrorMessage)
                        : null
                }
            )
            {
                AllowFillIn = AllowFillIn,
                CssClass = "ms-input",
                Rows = 1,
                SelectionMode = ListSelectionMode.Single,
                Width = Unit.Percentage(100),
                Enabled = !IsReadOnly
            };
            // Each choice becomes a ListItem whose value equals its text, which is why
            // SelectedValue can be stored and restored as plain text.
            editor.Choices.AddRange(
                Choices.Select(choice => new ListItem(choice)).ToArray()
            );
            return editor;
        }

        internal override void FillEditor(Control editor, User user)
        {
            var editor_ = (ChoiceControl<DropDownList, RadioButton>)editor;
            // The stored value is cast to a text value and its Text becomes the selection; when
            // nothing is stored, ResultOrDefault supplies the string default, null.
            editor_.SelectedValue = Maybe<IPropertyValue>.ToMaybe(PropertyStorageManager.GetPropertyValue(user, this))
                .Apply(value => value.DoCastToTextPropertyValue())
                .Apply(value => value.Text)
                .ResultOrDefault;
        }

        internal override IPropertyValue GetValueFromEditor(Control editor, User user)
        {
            var editor_ = (ChoiceControl<DropDownList, RadioButton>)editor;
            // A null or empty selection returns null, so an empty choice is saved as no value
            // rather than as an empty string.
            if (string.IsNullOrEmpty(editor_.SelectedValue))
                return null;
            return new TextPropertyValue(editor_.SelectedValue);
        }
    }
}
