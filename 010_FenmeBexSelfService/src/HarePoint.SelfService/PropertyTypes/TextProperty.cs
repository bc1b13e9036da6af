/*
 * A plain text profile property. CreateEditor builds a validated TextBox whose line count and
 * length limit come from NumberOfRows and MaxLength. FillEditor copies the stored text in, and
 * GetValueFromEditor turns non-empty text back into a text value. Configuration setters throw once
 * the property is frozen.
 */
using HarePoint.SelfService.PropertyStorages;
using HarePoint.SelfService.PropertyValueTypes;
using HarePoint.Web.UI;
using System.Web.UI;
using System.Web.UI.WebControls;
using HarePoint.Monad;

namespace HarePoint.SelfService.PropertyTypes
{
    internal class TextProperty : Property, IResizable, IRegexValidable
    {
        private int _numberOfRows = 1;
        /// <summary>
        /// int.MaxValue acts as "no limit"; the `&lt; int.MaxValue` checks below treat any smaller
        /// value as a configured limit.
        /// </summary>
        private int _maxLength = int.MaxValue;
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

        public int NumberOfRows
        {
            get { return _numberOfRows; }
            set
            {
                ThrowIfFrozen();
                _numberOfRows = value;
            }
        }

        public int MaxLength
        {
            get { return _maxLength; }
            set
            {
                ThrowIfFrozen();
                _maxLength = value;
            }
        }

        public TextProperty()
        {
            EditorType = PropertySyntax.Text;
        }

        public override Control CreateEditor()
        {
            // Each validator slot gets an instance only when its condition holds; otherwise null
            // is passed. The third slot is filled only for multi-line boxes with a length limit.
            var editor
                = new ValidatedEditor<TextBox>(IsRequired ? new RequiredValidation() : null,
                                               !string.IsNullOrEmpty(Regex) ? new RegexValidation(Regex, RegexErrorMessage) : null,
                                               NumberOfRows > 1 && MaxLength < int.MaxValue ? new RegexValidation("", "") : null)
                {
                    CssClass = "ms-input",
                    Enabled = !IsReadOnly,
                    Width = Unit.Percentage(100)
                };

            // The box-level length limit is set only in single-line mode. Example: NumberOfRows 1
            // with MaxLength 50 sets MaxLength to 50, while NumberOfRows 3 with MaxLength 50
            // leaves it unset.
            if (NumberOfRows == 1 && MaxLength < int.MaxValue)
            {
                editor.Editor.MaxLength = MaxLength;
            }

            editor.Editor.Rows = NumberOfRows;
            // Only exactly one row gives SingleLine, so 0 or a negative row count also selects
            // MultiLine.
            editor.Editor.TextMode = NumberOfRows == 1 ? TextBoxMode.SingleLine : TextBoxMode.MultiLine;
            // The inline style stops the browser from letting users resize the box.
            editor.Editor.Style.Add("resize", "none");

            return editor;
        }

        internal override void FillEditor(Control editor, User user)
        {
            // The cast assumes the editor came from this class's CreateEditor.
            var validatedEditor = (ValidatedEditor<TextBox>)editor;
            // When nothing is stored, the Maybe chain yields its default and the box is set to
            // null text.
            validatedEditor.Editor.Text = Maybe<IPropertyValue>.ToMaybe(PropertyStorageManager.GetPropertyValue(user, this))
                                                               .Apply(value => value.DoCastToTextPropertyValue())
                                                               .Apply(value => value.Text)
                                                               .ResultOrDefault;
        }

        internal override IPropertyValue GetValueFromEditor(Control editor, User user)
        {
            var validatedEditor = (ValidatedEditor<TextBox>)editor;

            // Empty text returns null, so an empty string is never produced as a value.
            if (!string.IsNullOrEmpty(validatedEditor.Editor.Text))
            {
                return new TextPropertyValue(validatedEditor.Editor.Text);
            }

            return null;
        }
    }
}
