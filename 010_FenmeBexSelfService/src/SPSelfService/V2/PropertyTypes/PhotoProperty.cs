using System.Web.UI;
using HarePoint.SelfService.UI;
using HarePoint.SelfService.PropertyValueTypes;

namespace HarePoint.SelfService.PropertyTypes
{
	/// <summary>
	/// Represents a photo (uploaded using My Site) property.
	/// </summary>
	class PhotoProperty : Property, IResizable
	{
		int _numberOfRows = 4;

		/// <summary>
		/// Initializes an instance of the
		/// <see cref="PhotoProperty" /> class.
		/// </summary>
		public PhotoProperty()
		{
			EditorType = PropertySyntax.Photo;
		}

		/// <summary>
		/// Gets or sets the number of rows in the photo control.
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
			return null;
		}

		internal override void FillEditor(Control editor, User user)
		{
			PhotoControl this_ = (PhotoControl) editor;
			this_.UserLogin = user.SPLogin;
		}

		internal override IPropertyValue GetValueFromEditor(Control editor, User user)
		{
			return null;
		}
	}
}
