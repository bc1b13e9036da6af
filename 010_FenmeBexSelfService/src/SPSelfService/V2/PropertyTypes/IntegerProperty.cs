using System.Globalization;
using System.Web.UI;
using System.Web.UI.WebControls;
using HarePoint.Monad;
using HarePoint.SelfService.PropertyStorages;
using HarePoint.SelfService.PropertyValueTypes;
using HarePoint.Web.UI;

namespace HarePoint.SelfService.PropertyTypes
{
	/// <summary>
	/// Represents an integer property.
	/// </summary>
	class IntegerProperty : Property
	{
		int _minimum = int.MinValue;
		int _maximum = int.MaxValue;

		/// <summary>
		/// Initializes an instance of the <see cref="IntegerProperty" /> class.
		/// </summary>
		public IntegerProperty()
		{
			EditorType = PropertySyntax.Integer;
		}

		/// <summary>
		/// Gets or sets the minimum value for the property.
		/// </summary>
		public int Minimum
		{
			get => _minimum;
			set
			{
				ThrowIfFrozen();
				_minimum = value;
			}
		}

		/// <summary>
		/// Gets or sets the maximum value for the property.
		/// </summary>
		public int Maximum
		{
			get => _maximum;
			set
			{
				ThrowIfFrozen();
				_maximum = value;
			}
		}

		/// <summary>
		/// Creates the control used to edit the property.
		/// </summary>
		/// <returns>The newly created editor control.</returns>
		public override Control CreateEditor()
		{
			var editor = new ValidatedEditor<TextBox>(new IntegerValidation(Minimum, Maximum),
			                                          IsRequired ? new RequiredValidation() : null)
			             {
				             CssClass = "ms-input",
				             Enabled = !IsReadOnly,
				             Width = Unit.Percentage(100)
			             };
			return editor;
		}

		internal override void FillEditor(Control editor, User user)
		{
			ValidatedEditor<TextBox> this_ = (ValidatedEditor<TextBox>) editor;
			var result = PropertyStorageManager.GetPropertyValue(user, this)
			                                   .ToMaybe()
			                                   .Apply(value => value.DoCastToIntegerPropertyValue())
			                                   .Apply(value => value.Value.ToString(CultureInfo.CurrentCulture));
			this_.Editor.Text = result.ResultOrDefault;
		}

		internal override IPropertyValue GetValueFromEditor(Control editor, User user)
		{
			ValidatedEditor<TextBox> this_ = (ValidatedEditor<TextBox>) editor;
			return !string.IsNullOrEmpty(this_.Editor.Text)
				       ? new IntegerPropertyValue(int.Parse(this_.Editor.Text, CultureInfo.CurrentCulture))
				       : null;
		}
	}
}
