using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace HarePoint.SelfService.UI
{
	/// <summary>
	/// The editor of an additional ("other...") multi-valued property: a link that shows or hides the editor, which
	/// lists the current values (Remove takes away the one selected) and takes a new value (Add). Add and Remove post
	/// back; the values are kept in the view state, and a new value typed but not added yet counts as a value too.
	/// </summary>
	public class MultiValuePropertyControl : WebControl, INamingContainer
	{
		private HyperLink _link;
		private Panel _editor;
		private Label _editorTitle;
		private HiddenField _open;
		private ListBox _currentValues;
		private TextBox _newValue;
		private Button _add;
		private Button _remove;

		/// <summary>
		/// Gets or sets the text of the link that shows the editor.
		/// </summary>
		public string LinkTitle { get; set; }

		/// <summary>
		/// Gets or sets the title of the editor.
		/// </summary>
		public string EditorTitle { get; set; }

		/// <summary>
		/// Gets or sets the values: those in the list, then the new value typed, if any.
		/// </summary>
		public IEnumerable<string> Values
		{
			get
			{
				this.EnsureChildControls();
				string newValue = this._newValue.Text.Trim();
				if (newValue.Length == 0 || this.StoredValues.Contains(newValue))
				{
					return this.StoredValues;
				}
				return this.StoredValues.Concat(new string[] { newValue }).ToArray();
			}

			set
			{
				this.EnsureChildControls();
				this.StoredValues = (value ?? new string[0]).Where((v) => !string.IsNullOrEmpty(v)).Distinct().ToArray();
				this._newValue.Text = string.Empty;
				this.FillList();
			}
		}

		private string[] StoredValues
		{
			get
			{
				return (this.ViewState["Values"] as string[]) ?? new string[0];
			}

			set
			{
				this.ViewState["Values"] = value;
				this.ViewState.SetItemDirty("Values", true);
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			this.EnsureChildControls();
			base.OnLoad(e);
		}

		protected override void CreateChildControls()
		{
			this.Controls.Clear();
			this._link = new HyperLink()
			{
				ID = "link",
				NavigateUrl = "#"
			};
			this.Controls.Add(this._link);
			this._open = new HiddenField()
			{
				ID = "open"
			};
			this.Controls.Add(this._open);
			this._editor = new Panel()
			{
				ID = "editor",
				CssClass = "selfservice-other-editor"
			};
			this._editor.Controls.Add(new LiteralControl("<div class=\"ms-standardheader\">"));
			this._editorTitle = new Label()
			{
				ID = "editorTitle"
			};
			this._editor.Controls.Add(this._editorTitle);
			this._editor.Controls.Add(new LiteralControl(string.Format(CultureInfo.InvariantCulture, "</div><div>{0}</div>", HttpUtility.HtmlEncode(Globals.GetLocalizedString("AdditionalPropertyEditorCurrentValues")))));
			this._currentValues = new ListBox()
			{
				ID = "values",
				Rows = 5,
				SelectionMode = ListSelectionMode.Single,
				CssClass = "ms-input",
				EnableViewState = false
			};
			this._currentValues.Width = Unit.Pixel(200);
			this._editor.Controls.Add(this._currentValues);
			this._remove = new Button()
			{
				ID = "remove",
				Text = Globals.GetLocalizedString("RemoveButton"),
				CausesValidation = false,
				CssClass = "ms-ButtonHeightWidth"
			};
			this._remove.Click += new EventHandler(this.RemoveClick);
			this._editor.Controls.Add(this._remove);
			this._editor.Controls.Add(new LiteralControl(string.Format(CultureInfo.InvariantCulture, "<div>{0}</div>", HttpUtility.HtmlEncode(Globals.GetLocalizedString("AdditionalPropertyEditorNewValue")))));
			this._newValue = new TextBox()
			{
				ID = "newValue",
				CssClass = "ms-input"
			};
			this._newValue.Width = Unit.Pixel(200);
			this._editor.Controls.Add(this._newValue);
			this._add = new Button()
			{
				ID = "add",
				Text = Globals.GetLocalizedString("AddButton"),
				CausesValidation = false,
				CssClass = "ms-ButtonHeightWidth"
			};
			this._add.Click += new EventHandler(this.AddClick);
			this._editor.Controls.Add(this._add);
			this.Controls.Add(this._editor);
			this.FillList();
			base.CreateChildControls();
		}

		private void AddClick(object sender, EventArgs e)
		{
			this.StoredValues = this.Values.ToArray();
			this._newValue.Text = string.Empty;
			this._open.Value = "1";
			this.FillList();
		}

		private void RemoveClick(object sender, EventArgs e)
		{
			ListItem selected = this._currentValues.SelectedItem;
			if (selected != null)
			{
				this.StoredValues = this.StoredValues.Where((v) => !string.Equals(v, selected.Value, StringComparison.Ordinal)).ToArray();
			}
			this._open.Value = "1";
			this.FillList();
		}

		private void FillList()
		{
			this._currentValues.Items.Clear();
			foreach (string value in this.StoredValues)
			{
				this._currentValues.Items.Add(new ListItem(value));
			}
		}

		protected override void OnPreRender(EventArgs e)
		{
			this.EnsureChildControls();
			this.FillList();
			int count = this.StoredValues.Length;
			this._link.Text = HttpUtility.HtmlEncode(count == 0 ? this.LinkTitle : string.Format(CultureInfo.CurrentCulture, "{0} ({1})", this.LinkTitle, count));
			this._link.CssClass = this.CssClass;
			this._link.ToolTip = this.EditorTitle;
			this._link.Attributes["onclick"] = string.Format(CultureInfo.InvariantCulture, "var e = document.getElementById('{0}'), o = document.getElementById('{1}'); var show = e.style.display == 'none'; e.style.display = show ? '' : 'none'; o.value = show ? '1' : ''; return false;", this._editor.ClientID, this._open.ClientID);
			this._editorTitle.Text = HttpUtility.HtmlEncode(this.EditorTitle);
			if (this._open.Value == "1")
			{
				this._editor.Style.Remove("display");
			}
			else
			{
				this._editor.Style["display"] = "none";
			}
			base.OnPreRender(e);
		}

		/// <summary>
		/// Renders the link and the editor in a div; the control's CSS class is the link's.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{
			writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ClientID);
			writer.RenderBeginTag(HtmlTextWriterTag.Div);
			this.RenderChildren(writer);
			writer.RenderEndTag();
		}
	}
}
