using System;
using System.Web.UI;
using HarePoint.Monad;
using HarePoint.SelfService.PropertyStorages;
using HarePoint.SelfService.PropertyValueTypes;
using Microsoft.SharePoint.WebControls;

namespace HarePoint.SelfService.PropertyTypes
{
	/// <summary>
	/// Represents a date property.
	/// </summary>
	class DateProperty : DateTimeProperty
	{
		/// <summary>
		/// Initializes an instance of the <see cref="DateProperty" /> class.
		/// </summary>
		public DateProperty()
		{
			Syntax = PropertySyntax.Date;
		}

		/// <summary>
		/// Creates the control used to edit the property.
		/// </summary>
		/// <returns>The newly created editor control.</returns>
		public override Control CreateEditor()
		{
			var this_ = base.CreateEditor() as DateTimeControl;
			this_.DateOnly = true;
			return this_;
		}

		internal override void FillEditor(Control editor, User user)
		{
			DateTimeControl this_ = (DateTimeControl) editor;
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
			DateTimeControl this_ = (DateTimeControl) editor;
			return this_.IsDateEmpty ? null : new DatePropertyValue(this_.SelectedDate);
		}
	}
}
