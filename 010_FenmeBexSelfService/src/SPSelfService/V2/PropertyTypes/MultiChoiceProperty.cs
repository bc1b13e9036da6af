/*
 * Defines a property whose editor is a multi-select ChoiceControl built with ListBox and CheckBox
 * type arguments. CreateEditor configures the control from the property's settings and choices,
 * FillEditor selects the user's stored values, and GetValueFromEditor turns the selections back
 * into a stored value. The row count can only be set while the property is not frozen.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using HarePoint.Monad;
using HarePoint.SelfService.PropertyStorages;
using HarePoint.SelfService.PropertyValueTypes;
using HarePoint.Web.UI;

namespace HarePoint.SelfService.PropertyTypes
{
	/// <summary>
	/// Represents a multiple choice property.
	/// </summary>
	class MultiChoiceProperty : ChoiceProperty, IResizable
	{
		/// <summary>
		/// Visible row count for the editor, copied into the control's Rows. It defaults to one
		/// row.
		/// </summary>
		int _numberOfRows = 1;

		/// <summary>
		/// Initializes a new instance of the
		/// <see cref="MultiChoiceProperty" /> class.
		/// </summary>
		public MultiChoiceProperty()
		{
			EditorType = PropertySyntax.MultiChoice;
		}

		/// <summary>
		/// Gets or sets the number of rows in the property.
		/// </summary>
		public int NumberOfRows
		{
			get => _numberOfRows;
			set
			{
				// The freeze check runs before the assignment, so a rejected set leaves the old
				// row count in place.
				ThrowIfFrozen();
				_numberOfRows = value;
			}
		}

		/// <summary>
		/// Creates the control used to edit the property.
		/// </summary>
		/// <returns>The newly created editor control.</returns>
		public override Control CreateEditor()
		{
			// A RegexValidation is attached only when fill-in is allowed and both Regex and
			// RegexErrorMessage are non-empty. For example, with AllowFillIn true but an empty
			// message, null is passed and no pattern check applies.
			ChoiceControl<ListBox, CheckBox> multiChoiceControl = new ChoiceControl<ListBox, CheckBox>(IsRequired,
			                                                                                            AllowFillIn &&
			                                                                                            !string.IsNullOrEmpty(Regex) &&
			                                                                                            !string.IsNullOrEmpty(RegexErrorMessage)
				                                                                                            ? new RegexValidation(Regex,
				                                                                                                             RegexErrorMessage)
				                                                                                            : null)
			                                                        {
				                                                        AllowFillIn = AllowFillIn,
				                                                        CssClass = "ms-input",
				                                                        Enabled = !IsReadOnly,
				                                                        Rows = NumberOfRows,
				                                                        SelectionMode = ListSelectionMode.Multiple,
				                                                        Width = Unit.Percentage(100)
			                                                        };
			// Each choice string becomes a ListItem whose text is that string, in the same order
			// as Choices.
			multiChoiceControl.Choices.AddRange(Choices.Select(choice => new ListItem(choice)).ToArray());
			return multiChoiceControl;
		}

		internal override void FillEditor(Control editor, User user)
		{
			// The cast assumes the editor came from CreateEditor. Any other control type throws
			// InvalidCastException.
			var this_ = (ChoiceControl<ListBox, CheckBox>) editor;
			// The Maybe chain converts the stored value to its multi-choice form and takes its
			// Values. ResultOrDefault supplies the default when the chain yields nothing.
			var result = PropertyStorageManager.GetPropertyValue(user, this)
			                                   .ToMaybe()
			                                   .Apply(value => value.DoCastToMultiChoicePropertyValue())
			                                   .Apply(value => value.Values);
			this_.SelectedValues = result.ResultOrDefault;
		}

		internal override IPropertyValue GetValueFromEditor(Control editor, User user)
		{
			var multiChoiceControl = (ChoiceControl<ListBox, CheckBox>) editor;
			// A null or empty selection returns null instead of an empty value object.
			return multiChoiceControl.SelectedValues != null && multiChoiceControl.SelectedValues.Count() > 0
				       ? new MultiChoicePropertyValue(multiChoiceControl.SelectedValues)
				       : null;
		}
	}
}
