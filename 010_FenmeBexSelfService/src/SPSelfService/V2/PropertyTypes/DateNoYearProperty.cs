using System.Web.UI;
using HarePoint.Monad;
using HarePoint.SelfService.PropertyStorages;
using HarePoint.SelfService.PropertyValueTypes;
using HarePoint.SelfService.Web.UI;

namespace HarePoint.SelfService.PropertyTypes
{
	/// <summary>
	/// Represents a date property where only the month and date are relevant.
	/// </summary>
	public class DateNoYearProperty : Property
	{
		/// <summary>
		/// Creates the control used to edit the property.
		/// </summary>
		/// <returns>The newly created editor control.</returns>
		public override Control CreateEditor()
		{
			return new DateNoYearControl(IsRequired) {Enabled = !IsReadOnly};
		}

		internal override void FillEditor(Control editor, User user)
		{
			var this_ = editor as DateNoYearControl;
			var result = PropertyStorageManager.GetPropertyValue(user, this)
			                                   .ToMaybe()
			                                   .Apply(value => value.DoCastToDatePropertyValue())
			                                   .Apply(value => value.Date);
			if (result.Failed)
			{
				this_.ClearSelection();
			}
			else
			{
				this_.SelectedDate = result.ResultOrDefault;
			}
		}

		internal override IPropertyValue GetValueFromEditor(Control editor, User user)
		{
			var this_ = editor as DateNoYearControl;
			return this_.Empty ? null : new DatePropertyValue(this_.SelectedDate);
		}
	}
}
