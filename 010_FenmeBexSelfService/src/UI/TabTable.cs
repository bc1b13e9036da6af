/*
 * Renders one tab's properties as a two-column form table, with an optional photo column. It also
 * reads editor values from the form, writes values into it, and clears it. CreateChildControls
 * adds a row for each property except thumbnailPhoto. Each row has a label cell and an editor
 * cell, plus a button for extra values when the property has an additional property. Every created
 * editor goes into _editors. Editors get the ID this.ID + EditorControlID, and Fill and GetValue
 * find them again by that same ID. Clear resets the editors by their control type. Each public
 * method calls EnsureChildControls first, so it can be used before the page's own load.
 */
using HarePoint.Monad;
using HarePoint.SelfService;
using HarePoint.SelfService.PropertyTypes;
using HarePoint.SelfService.PropertyValueTypes;
using HarePoint.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace HarePoint.SelfService.UI
{
	public class TabTable : Table, IValidated
	{
		private Tab _tab;
		private List<Control> _editors;
		private string _validationGroup;

		public string TabName { get {
				return this._tab.Title;
			} }

		/// <summary>
		/// Setting the group after the controls exist pushes it to every editor that supports
		/// validation. Before that, CreatePropertyEditor reads the stored value when it makes each
		/// editor.
		/// </summary>
		public string ValidationGroup {
			get {
				return this._validationGroup;
			}

			set {
				this._validationGroup = value;
				if (base.ChildControlsCreated)
				{
					foreach (Control editor in this._editors)
					{
						IValidated validated = editor as IValidated;
						if (validated == null)
						{
							continue;
						}
						validated.ValidationGroup = value;
					}
				}
			}
		}

		public TabTable(Tab tab)
		{
			this._tab = tab;
			this._editors = new List<Control>();
			base.Width = Unit.Percentage(100);
			base.CellPadding = 0;
			base.CellSpacing = 0;
			base.CssClass = "selfservice-table ms-formtable";
		}

		/// <summary>
		/// The child controls are built during load so that posted values have editors to land in.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			this.EnsureChildControls();
			base.OnLoad(e);
		}

		protected override void CreateChildControls()
		{
			foreach (Property property in 
				from property in this._tab.Properties
				where !property.PropertyName.Equals("thumbnailPhoto", StringComparison.Ordinal)
				select property)
			{
				TableRow row = new TableRow()
				{
					CssClass = "selfservice-property-row"
				};
				TableCell labelCell = new TableCell()
				{
					CssClass = "ms-formlabel selfservice-propertyname-cell",
					HorizontalAlign = HorizontalAlign.Left
				};
				// The header shows the display name, uses the description as its tooltip, and adds
				// a red asterisk for required properties.
				labelCell.Text = string.Format(CultureInfo.CurrentCulture, "<h3 class='ms-standardheader' title='{1}'>{0}{2}</h3>", new object[] { property.DisplayName, property.UserDescription, (property.IsRequired ? "&nbsp;<span class='ms-formvalidation'>*</span>" : string.Empty) });
				row.Cells.Add(labelCell);
				TableCell editorCell = new TableCell()
				{
					CssClass = "ms-formbody selfservice-contenteditor-cell"
				};
				Control editor = this.CreatePropertyEditor(property);
				editorCell.Controls.Add(editor);
				this._editors.Add(editor);
				// With an additional property, the editor cell holds an inner table: the main
				// editor on the left and a button for extra values on the right, with that button
				// disabled when the property is read-only.
				if (property.AdditionalProperty == null)
				{
					row.Cells.Add(editorCell);
				}
				else
				{
					Table innerTable = new Table()
					{
						Width = Unit.Percentage(100),
						CellSpacing = 0,
						CellPadding = 0
					};
					TableRow innerRow = new TableRow();
					editorCell.CssClass = "selfservice-contenteditor-cell";
					innerRow.Cells.Add(editorCell);
					editorCell = new TableCell()
					{
						CssClass = "selfservice-contenteditor-cell-other"
					};
					MultiValuePropertyControl editorMultiValue = new MultiValuePropertyControl()
					{
						ID = string.Concat(this.ID, property.AdditionalPropertyEditorControlID),
						CssClass = "selfservice-btn-other ms-standardheader",
						LinkTitle = string.Concat(Globals.GetLocalizedString("AdditionalPropertyDisplayNamePrefix"), "..."),
						EditorTitle = string.Format(CultureInfo.CurrentCulture, "{0} {1}", new object[] { Globals.GetLocalizedString("AdditionalPropertyDisplayNamePrefix"), property.DisplayName }),
						Enabled = !property.IsReadOnly
					};
					editorCell.Controls.Add(editorMultiValue);
					this._editors.Add(editorMultiValue);
					innerRow.Cells.Add(editorCell);
					innerTable.Rows.Add(innerRow);
					editorCell = new TableCell()
					{
						CssClass = "ms-formbody"
					};
					editorCell.Controls.Add(innerTable);
					row.Cells.Add(editorCell);
				}
				base.Rows.Add(row);
			}
			// Only the first photo property found is shown, in its own column next to the form
			// rows.
			PhotoProperty photoProperty = 
				(from property in this._tab.Properties
				where property is PhotoProperty
				select property).FirstOrDefault<Property>() as PhotoProperty;
			if (photoProperty != null)
			{
				this._editors.Add(this.AddPhoto(photoProperty));
			}
			// The closing section line is skipped when the photo's row count is larger than the
			// tab's property count.
			if (photoProperty == null || photoProperty.NumberOfRows <= this._tab.Properties.Count)
			{
				this.InsertSectionLine();
			}
			base.CreateChildControls();
		}

		/// <summary>
		/// The photo cell is added to row 0 with a RowSpan of NumberOfRows. Rows from NumberOfRows
		/// onward get their editor cell widened to span 2 columns, so they also fill the space
		/// under the photo. If there are fewer rows than NumberOfRows, a filler row is added that
		/// is 30 units tall for each missing row: 4 photo rows over 2 property rows gives a filler
		/// row 60 units tall. With no property rows at all, the filler row has no cells and becomes
		/// row 0, which then holds the photo.
		/// </summary>
		private Control AddPhoto(PhotoProperty photoProperty)
		{
			for (int i = photoProperty.NumberOfRows; i < base.Rows.Count; i++)
			{
				if (base.Rows[i].CssClass == "selfservice-property-row")
				{
					base.Rows[i].Cells[1].ColumnSpan = 2;
				}
			}
			if (photoProperty.NumberOfRows > base.Rows.Count)
			{
				TableRow extraRow = new TableRow()
				{
					CssClass = "selfservice-property-row",
					Height = (Unit)(30 * (photoProperty.NumberOfRows - base.Rows.Count))
				};
				if (base.Rows.Count > 0)
				{
					extraRow.Cells.Add(new TableCell()
					{
						CssClass = "ms-formbody",
						ColumnSpan = 2
					});
				}
				base.Rows.Add(extraRow);
			}
			TableCell bodyCell = new TableCell()
			{
				RowSpan = photoProperty.NumberOfRows
			};
			PhotoControl control = new PhotoControl(this)
			{
				ID = string.Concat(this.ID, photoProperty.EditorControlID),
				Enabled = !photoProperty.IsReadOnly
			};
			bodyCell.Controls.Add(control);
			base.Rows[0].Cells.Add(bodyCell);
			return control;
		}

		/// <summary>
		/// Returns null when the property has no editor. Otherwise it gives the editor the ID that
		/// Fill, GetValue and Clear rely on, and applies the current validation group.
		/// </summary>
		private Control CreatePropertyEditor(Property property)
		{
			Control control = property.CreateEditor();
			if (control == null)
			{
				return null;
			}
			control.ID = string.Concat(this.ID, property.EditorControlID);
			IValidated validated = control as IValidated;
			if (validated != null)
			{
				validated.ValidationGroup = this.ValidationGroup;
			}
			return control;
		}

		/// <summary>
		/// Properties that are null, or that have no editor in this table, are skipped. Extra
		/// values are written only when the matching extra-values control is found.
		/// </summary>
		public void Fill(User user)
		{
			this.EnsureChildControls();
			foreach (Property property in this._tab.Properties)
			{
				if (property == null)
				{
					continue;
				}
				Control editor = base.FindControl(string.Concat(this.ID, property.EditorControlID));
				if (editor == null)
				{
					continue;
				}
				property.FillEditor(editor, user);
				if (property.AdditionalProperty == null)
				{
					continue;
				}
				MultiValuePropertyControl other = base.FindControl(string.Concat(this.ID, property.AdditionalPropertyEditorControlID)) as MultiValuePropertyControl;
				if (other == null)
				{
					continue;
				}
				other.Values = user.GetMultiPropertyValue(property).Cast<string>();
			}
		}

		/// <summary>
		/// Editors are reset by their control type. A yes/no control becomes null when it allows
		/// null, and false when it does not. Editor types not listed here are left unchanged.
		/// </summary>
		public void Clear()
		{
			this.EnsureChildControls();
			foreach (Control editor in this._editors)
			{
				if (editor is TextBox)
				{
					((TextBox)editor).Text = "";
				}
				else if (editor is ValidatedEditor<TextBox>)
				{
					((ValidatedEditor<TextBox>)editor).Editor.Text = "";
				}
				else if (editor is ChoiceControl<DropDownList, RadioButton>)
				{
					((ChoiceControl<DropDownList, RadioButton>)editor).SelectedValue = "";
				}
				else if (editor is ChoiceControl<ListBox, CheckBox>)
				{
					((ChoiceControl<ListBox, CheckBox>)editor).SelectedValues = new string[0];
				}
				else if (editor is PeopleEditor)
				{
					((PeopleEditor)editor).CommaSeparatedAccounts = "";
				}
				else if (editor is MultiValuePropertyControl)
				{
					((MultiValuePropertyControl)editor).Values = new string[0];
				}
				else if (editor is UrlControl)
				{
					((UrlControl)editor).Url = ((UrlControl)editor).Description = "";
				}
				else if (editor is BoolControl)
				{
					BoolControl boolControl = (BoolControl)editor;
					bool? nullable;
					if (!((BoolControl)editor).Nullable)
					{
						nullable = new bool?(false);
					}
					else
					{
						bool? nullable1 = null;
						nullable = nullable1;
					}
					boolControl.Value = nullable;
				}
				else if (editor is DateTimeControl)
				{
					((DateTimeControl)editor).ClearSelection();
				}
				else if (!(editor is PhotoControl))
				{
					continue;
				}
				else
				{
					((PhotoControl)editor).UserLogin = "";
				}
			}
		}

		/// <summary>
		/// A column span of 3 covers the label, editor and photo columns.
		/// </summary>
		private void InsertSectionLine()
		{
			TableRow line = new TableRow();
			TableCell lineCell = new TableCell()
			{
				CssClass = "ms-sectionline",
				ColumnSpan = 3,
				Height = Unit.Pixel(1)
			};
			line.Cells.Add(lineCell);
			base.Rows.Add(line);
		}

		/// <summary>
		/// Returns null when this table has no editor for the property.
		/// </summary>
		public IPropertyValue GetValue(Property property, User user)
		{
			this.EnsureChildControls();
			Control editor = base.FindControl(string.Concat(this.ID, property.EditorControlID));
			if (editor == null)
			{
				return null;
			}
			return property.GetValueFromEditor(editor, user);
		}

		/// <summary>
		/// Returns the extra values typed for the property. When the property has no additional
		/// property, or the chain yields no value, it returns an empty array.
		/// </summary>
		public IEnumerable<string> GetMultiValue(Property property)
		{
			this.EnsureChildControls();
			return Maybe<Property>.ToMaybe(property).Guard((Property p) =>
				{
					return p.AdditionalProperty != null;
				}).Apply<string>((Property p) =>
				{
					return string.Concat(this.ID, p.AdditionalPropertyEditorControlID);
				}).Apply<Control>((string id) =>
				{
					return this.FindControl(id);
				}).Cast<MultiValuePropertyControl>().Apply<IEnumerable<string>>((MultiValuePropertyControl ctrl) =>
				{
					return ctrl.Values;
				}).ResultOrSpecified(new string[0]);
		}
	}
}
