using System;
using System.Web.UI;
using HarePoint.Monad;
using HarePoint.SelfService.PropertyStorages;
using HarePoint.SelfService.PropertyValueTypes;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace HarePoint.SelfService.PropertyTypes
{
	/// <summary>
	/// Represents a date and time property.
	/// </summary>
	class DateTimeProperty : Property
	{
		SPCalendarType _calendarType = SPCalendarType.Gregorian;

		/// <summary>
		/// Initializes an instance of the <see cref="DateTimeProperty" /> class.
		/// </summary>
		public DateTimeProperty()
		{
			EditorType = PropertySyntax.DateTime;
		}

		/// <summary>
		/// Gets or sets the calendar to use to display a date.
		/// </summary>
		public SPCalendarType CalendarType
		{
			get => _calendarType;
			set
			{
				ThrowIfFrozen();
				_calendarType = value;
			}
		}

		/// <summary>
		/// Creates the control used to edit the property.
		/// </summary>
		/// <returns>The newly created editor control.</returns>
		public override Control CreateEditor()
		{
			return new DateTimeControl
			{
				Calendar = CalendarType,
				Enabled = !IsReadOnly,
				IsRequiredField = IsRequired,
				TimeZoneID = (int) SPContext.Current.RegionalSettings.TimeZone.ID
			};
		}

		internal override void FillEditor(Control editor, User user)
		{
			DateTimeControl this_ = (DateTimeControl) editor;
			var result = PropertyStorageManager.GetPropertyValue(user, this)
			                                   .ToMaybe()
			                                   .Apply(value => value.DoCastToDateTimePropertyValue())
			                                   .Apply(value => value.DateTime);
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
			DateTimeControl this_ = (DateTimeControl) editor;
			return this_.IsDateEmpty ? null : new DateTimePropertyValue(this_.SelectedDate);
		}
	}
}
