/*
 * Defines a yes/no property whose editor is a BoolControl. CreateEditor builds the control,
 * FillEditor loads the user's stored value into it, and GetValueFromEditor turns the control's
 * value back into a BooleanPropertyValue. A null value on either side stands for "not set".
 */
using System;
using System.Web.UI;

using HarePoint.Monad;
using HarePoint.Web.UI;
using HarePoint.SelfService.PropertyStorages;
using HarePoint.SelfService.PropertyValueTypes;

namespace HarePoint.SelfService.PropertyTypes
{
    internal class BooleanProperty : Property
    {
        public bool IsNullable
        {
            get
            {
                return _isNullable;
            }
            set
            {
                ThrowIfFrozen();
                _isNullable = value;
            }
        }
        /// <summary>
        /// Defaults to true, so a new property allows an unset value unless it is also required.
        /// </summary>
        private bool _isNullable = true;

        public BooleanProperty()
        {
            EditorType = PropertySyntax.Boolean;
        }

        public override Control CreateEditor()
        {
            // The control is nullable only when the property is both nullable and not required, so
            // a required property never enables the empty state.
            return new BoolControl
            {
                ID = EditorControlID,
                Enabled = !IsReadOnly,
                Nullable = IsNullable && !IsRequired,
            };
        }

        internal override void FillEditor(Control editor, User user)
        {
            var editor_ = (BoolControl)editor;
            // The possibly null stored value is wrapped, cast to a boolean value and lifted to
            // bool?; when nothing is stored, ResultOrDefault yields the bool? default, null.
            editor_.Value = Maybe<IPropertyValue>.ToMaybe(PropertyStorageManager.GetPropertyValue(user, this))
                .Apply(value => value.DoCastToBooleanPropertyValue())
                .Apply(value => new Nullable<bool>(value.Value))
                .ResultOrDefault;
        }

        internal override IPropertyValue GetValueFromEditor(Control editor, User user)
        {
            var editor_ = (BoolControl)editor;
            var value = editor_.Value;
            // An unset editor returns null rather than false, keeping "no answer" distinct from
            // false.
            if (!value.HasValue)
                return null;
            return new BooleanPropertyValue(editor_.Value.Value);
        }
    }
}
