using HarePoint.Monad;
using HarePoint.SelfService.PropertyStorages;
using HarePoint.SelfService.PropertyValueTypes;
using Microsoft.SharePoint.WebControls;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace HarePoint.SelfService.PropertyTypes
{
	/// <summary>
	/// Represents a person or a group property.
	/// </summary>
	class DNProperty : Property, IResizable
	{
		bool _allowGroups;
		bool _allowUsers = true;
		int _numberOfRows = 1;

		/// <summary>
		/// Initializes an instance of the <see cref="DNProperty" /> class.
		/// </summary>
		public DNProperty()
		{
			EditorType = PropertySyntax.DN;
		}

		/// <summary>
		/// Gets or sets a value indicating whether the property should allow selection of a user.
		/// </summary>
		public bool AllowUsers
		{
			get => _allowUsers;
			set
			{
				ThrowIfFrozen();
				_allowUsers = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the property should allow selection of a group.
		/// </summary>
		public bool AllowGroups
		{
			get => _allowGroups;
			set
			{
				ThrowIfFrozen();
				_allowGroups = value;
			}
		}

		/// <summary>
		/// Gets or sets the number of rows in the PeopleEditor.
		/// </summary>
		public int NumberOfRows
		{
			get => _numberOfRows;
			set
			{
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
			var selectionSet = new List<string>();
			if (AllowUsers)
				selectionSet.Add("User");
			if (AllowGroups)
				selectionSet.Add("SecGroup,DL");
			var peopleEditor = new PeopleEditor
			{
				AllowEmpty = !IsRequired,
				AllowTypeIn = !IsReadOnly,
				Enabled = !IsReadOnly,
				MultiSelect = false,
				SelectionSet = string.Join(",", selectionSet.ToArray()),
				Rows = NumberOfRows,
				ValidatorEnabled = true,
				Width = Unit.Percentage(100),
			};
			return peopleEditor;
		}

		internal override void FillEditor(Control editor, User user)
		{
			var peopleEditor = (PeopleEditor) editor;
			var result = PropertyStorageManager.GetPropertyValue(user, this)
			                                   .ToMaybe()
			                                   .Apply(value => value.DoCastToDNPropertyValue())
			                                   .Apply(value => value.Login);
			peopleEditor.CommaSeparatedAccounts = result.ResultOrDefault;
		}

		internal override IPropertyValue GetValueFromEditor(Control editor, User user)
		{
			var peopleEditor = (PeopleEditor) editor;
			if (!string.IsNullOrEmpty(peopleEditor.CommaSeparatedAccounts))
				return new DNPropertyValue(null, peopleEditor.CommaSeparatedAccounts, user.Credentials);
			return null;
		}
	}
}
