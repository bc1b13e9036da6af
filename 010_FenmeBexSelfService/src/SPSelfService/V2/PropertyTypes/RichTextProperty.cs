using System.Web.UI;
using System.Web.UI.WebControls;
using HarePoint.Monad;
using HarePoint.SelfService.PropertyStorages;
using HarePoint.SelfService.PropertyValueTypes;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace HarePoint.SelfService.PropertyTypes
{
	/// <summary>
	/// Represents a rich text property.
	/// </summary>
	class RichTextProperty : Property, IResizable
	{
		bool _allowHyperlink = true;
		bool _richText = true;
		SPRichTextMode _richTextMode = SPRichTextMode.FullHtml;
		int _numberOfRows = 1;

		/// <summary>
		/// Initializes an instance of the <see cref="RichTextProperty" /> class.
		/// </summary>
		public RichTextProperty()
		{
			EditorType = PropertySyntax.RichText;
		}

		/// <summary>
		/// Gets or sets whether to allow hyperlink in the rich text property.
		/// </summary>
		public bool AllowHyperlink
		{
			get { return _allowHyperlink; }
			set
			{
				ThrowIfFrozen();
				_allowHyperlink = value;
			}
		}

		/// <summary>
		/// Gets or sets whether the property is rich text.
		/// </summary>
		public bool RichText
		{
			get { return _richText; }
			set
			{
				ThrowIfFrozen();
				_richText = value;
			}
		}

		/// <summary>
		/// Gets or sets the rich text mode of the rich text property.
		/// </summary>
		public SPRichTextMode RichTextMode
		{
			get { return _richTextMode; }
			set
			{
				ThrowIfFrozen();
				_richTextMode = value;
			}
		}

		/// <summary>
		/// Gets or sets the number of rows in the text box.
		/// </summary>
		public int NumberOfRows
		{
			get { return _numberOfRows; }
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
			return new InputFormTextBox
			       {
				       AllowHyperlink = AllowHyperlink,
				       Enabled = !IsReadOnly,
				       ReadOnly = IsReadOnly,
				       RichText = RichText,
				       RichTextMode = RichTextMode,
				       Rows = NumberOfRows,
				       TextMode = TextBoxMode.MultiLine,
				       Width = Unit.Percentage(100)
			       };
		}

		internal override void FillEditor(Control editor, User user)
		{
			var this_ = (InputFormTextBox) editor;
			var result = PropertyStorageManager.GetPropertyValue(user, this)
			                                   .ToMaybe()
			                                   .Apply(value => value.DoCastToTextPropertyValue())
			                                   .Apply(value => value.Text);
			this_.Text = result.ResultOrDefault;
		}

		internal override IPropertyValue GetValueFromEditor(Control editor, User user)
		{
			var this_ = (InputFormTextBox) editor;
			return !string.IsNullOrEmpty(this_.Text) ? new TextPropertyValue(this_.Text) : null;
		}
	}
}
