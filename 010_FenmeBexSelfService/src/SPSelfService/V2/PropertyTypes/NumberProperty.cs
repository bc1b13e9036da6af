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
	/// Represents a number property.
	/// </summary>
	class NumberProperty : Property
	{
		double _minimum = double.MinValue;
		double _maximum = double.MaxValue;

		/// <summary>
		/// Initializes an instance of the <see cref="NumberProperty" /> class.
		/// </summary>
		public NumberProperty()
		{
			EditorType = PropertySyntax.Number;
		}

		/// <summary>
		/// Gets the minimum value for the property.
		/// </summary>
		public double Minimum
		{
			get { return _minimum; }
			set
			{
				ThrowIfFrozen();
				_minimum = value;
			}
		}

		/// <summary>
		/// Gets the maximum value for the property.
		/// </summary>
		public double Maximum
		{
			get { return _maximum; }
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
			var editor = new ValidatedEditor<TextBox>(new NumberValidation(Minimum, Maximum),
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
			var this_ = (ValidatedEditor<TextBox>) editor;
			var result = PropertyStorageManager.GetPropertyValue(user, this)
			                                   .ToMaybe()
			                                   .Apply(value => value.DoCastToNumberPropertyValue())
			                                   .Apply(value => value.Value.ToString(CultureInfo.CurrentCulture));
			this_.Editor.Text = result.ResultOrDefault;
		}

		internal override IPropertyValue GetValueFromEditor(Control editor, User user)
		{
			var this_ = (ValidatedEditor<TextBox>) editor;
			return !string.IsNullOrEmpty(this_.Editor.Text)
				       ? new NumberPropertyValue(double.Parse(this_.Editor.Text, CultureInfo.CurrentCulture))
				       : null;
		}
	}
}
