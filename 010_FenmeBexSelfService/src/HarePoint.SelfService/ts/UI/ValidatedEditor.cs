/*
 * Wraps one editor control of type T together with the validators built from a list of
 * BaseValidation rules, so a form can place a field and its checks as one control. Child controls
 * are created lazily: first the editor, then one validator per non-null rule. Each validator is
 * bound to the editor's ID, the validation group and the Enabled state. The ValidationGroup,
 * CssClass and ID setters push new values into existing children only once ChildControlsCreated is
 * true. CreateChildControls picks up values that were set earlier.
 */
#region Using

using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using HarePoint.Extensions;
using Image = System.Drawing.Image;

#endregion

namespace HarePoint.Web.UI
{
    /// <summary>
    /// T needs a public parameterless constructor because CreateChildControls builds the editor
    /// with new T.
    /// </summary>
    public sealed class ValidatedEditor<T> : WebControl, IValidated where T : WebControl, new()
    {
        #region Private fields

        private T _editor;
        private string _validationGroup;
        private BaseValidation[] _validations;
        private BaseValidator[] _validators;

        #endregion

        #region Public properties

        /// <summary>
        /// Reading Editor forces child creation, so it returns the built editor rather than an
        /// unset field.
        /// </summary>
        public T Editor
        {
            get
            {
                EnsureChildControls();
                return _editor;
            }
        }

        public string ValidationGroup
        {
            get { return _validationGroup; }
            set
            {
                _validationGroup = value;
                // _validators is still null before the children exist, so this check guards the
                // loop; CreateChildControls copies _validationGroup later.
                if (ChildControlsCreated)
                    foreach (var validator in _validators)
                        validator.ValidationGroup = value;
            }
        }

        public override string CssClass
        {
            get { return base.CssClass; }
            set
            {
                base.CssClass = value;

                if (ChildControlsCreated)
                    _editor.CssClass = value;
            }
        }

        public override string ID
        {
            get { return base.ID; }
            set
            {
                base.ID = value;

                if (ChildControlsCreated)
                {
                    // For example, ID "title" gives the editor "title_child". The validators are
                    // re-pointed because ControlToValidate must name the editor's current ID.
                    _editor.ID = string.Format(CultureInfo.InvariantCulture, "{0}_child", value);

                    foreach (var validator in _validators)
                        validator.ControlToValidate = _editor.ID;
                }
            }
        }

        #endregion Public properties

        #region Constructor

        public ValidatedEditor(params BaseValidation[] validations)
        {
            // Null rules are dropped here, so every later CreateValidator call has an object to
            // act on.
            _validations = validations.Where(validation => validation != null).ToArray();
        }

        #endregion

        protected override void OnLoad(EventArgs e)
        {
            // Builds the children during Load even when nothing has read Editor yet, so the editor
            // and validators are in the tree for the later page stages.
            EnsureChildControls();
            base.OnLoad(e);
        }

        protected override void CreateChildControls()
        {
            // Clearing first lets a repeated call rebuild the children without leaving duplicates.
            Controls.Clear();

            // The editor copies CssClass, Enabled and Width as they are at this moment; afterwards
            // only the CssClass setter keeps it in step.
            _editor = new T { CssClass = CssClass, Enabled = Enabled, Width = Width };
            // When the wrapper has no ID, no ID is assigned to the editor here.
            if (ID != null)
                _editor.ID = string.Format(CultureInfo.InvariantCulture, "{0}_child", ID);
            Controls.Add(_editor);

            _validators = _validations.Select(CreateAndInitValidator).ToArray();
            foreach (var validator in _validators)
            {
                validator.ControlToValidate = _editor.ID;
                validator.ValidationGroup = _validationGroup;
                validator.Enabled = Enabled;
                // Dynamic display reserves no space until a message is shown.
                validator.Display = ValidatorDisplay.Dynamic;
                validator.CssClass = "ms-formvalidation";
                Controls.Add(validator);
            }

            base.CreateChildControls();
        }

        /// <summary>Renders the editor unindented: a text area holds only its value (Mono's writer indents the line the value starts on).</summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            // The previous indent is restored afterwards so the markup that follows keeps its
            // nesting.
            int indent = writer.Indent;
            writer.Indent = 0;
            base.RenderContents(writer);
            writer.Indent = indent;
        }

        #region Private

        private static BaseValidator CreateAndInitValidator(BaseValidation validation)
        {
            return validation.CreateValidator();
        }

        #endregion
    }
}
