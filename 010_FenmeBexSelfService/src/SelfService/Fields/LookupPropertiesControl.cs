using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace HarePoint.SelfService.Fields
{
	/// <summary>
	/// The control of the tab list's lookup properties field on the list forms: the properties of the looked-up list
	/// (the property list) not on the tab, and the tab's properties in their order; Add and Remove move the property
	/// selected from one list to the other, Up and Down move a tab's property in the order. The value is the tab's
	/// properties as lookup values; in display mode the properties' names.
	/// </summary>
	public class LookupPropertiesControl : BaseFieldControl
	{
		private ListBox _available;
		private ListBox _selected;

		public override object Value
		{
			get
			{
				EnsureChildControls();
				if (_selected == null)
					return ItemFieldValue;
				var values = new SPFieldLookupValueCollection();
				values.AddRange(_selected.Items.Cast<ListItem>().Select(item => new SPFieldLookupValue(int.Parse(item.Value, CultureInfo.InvariantCulture), item.Text)));
				return values;
			}
			set
			{
				EnsureChildControls();
				if (_selected == null)
					ItemFieldValue = value;
				else
					Fill(ToLookupValues(value));
			}
		}

		protected override void CreateChildControls()
		{
			base.CreateChildControls();
			_available = _selected = null;
			var values = ToLookupValues(ItemFieldValue);
			if (ControlMode == SPControlMode.Display)
			{
				Controls.Add(new LiteralControl(HttpUtility.HtmlEncode(string.Join("; ", values.Select(value => value.LookupValue).ToArray()))));
				return;
			}

			_available = new ListBox { ID = "available", Rows = 10, SelectionMode = ListSelectionMode.Single, CssClass = "ms-input", EnableViewState = false };
			_available.Width = Unit.Pixel(200);
			_selected = new ListBox { ID = "selected", Rows = 10, SelectionMode = ListSelectionMode.Single, CssClass = "ms-input", EnableViewState = false };
			_selected.Width = Unit.Pixel(200);

			var table = new Table { CellPadding = 2, CellSpacing = 0, CssClass = "selfservice-lookupproperties" };
			var row = new TableRow();
			table.Rows.Add(row);
			row.Cells.Add(Cell(_available));
			row.Cells.Add(Cell(
				CreateButton("add", "TabEditorAddProperty", AddClick),
				new LiteralControl("<br />"),
				CreateButton("remove", "TabEditorRemoveProperty", RemoveClick)));
			row.Cells.Add(Cell(_selected));
			row.Cells.Add(Cell(
				CreateButton("up", "TabEditorUpProperty", UpClick),
				new LiteralControl("<br />"),
				CreateButton("down", "TabEditorDownProperty", DownClick)));
			Controls.Add(table);

			Fill(values);
		}

		private void AddClick(object sender, EventArgs e)
		{
			var item = _available.SelectedItem;
			if (item == null)
				return;
			_available.Items.Remove(item);
			_selected.ClearSelection();
			_selected.Items.Add(item);
		}

		private void RemoveClick(object sender, EventArgs e)
		{
			var item = _selected.SelectedItem;
			if (item == null)
				return;
			var values = SelectedValues().Where(value => value.LookupId.ToString(CultureInfo.InvariantCulture) != item.Value).ToList();
			Fill(values);
			var returned = _available.Items.FindByValue(item.Value);
			if (returned != null)
				returned.Selected = true;
		}

		private void UpClick(object sender, EventArgs e)
		{
			Move(-1);
		}

		private void DownClick(object sender, EventArgs e)
		{
			Move(1);
		}

		private void Move(int step)
		{
			var index = _selected.SelectedIndex;
			if (index < 0 || index + step < 0 || index + step >= _selected.Items.Count)
				return;
			var item = _selected.Items[index];
			_selected.Items.RemoveAt(index);
			_selected.Items.Insert(index + step, item);
		}

		/// <summary>Shows the values as the tab's properties and the other properties of the looked-up list as available.</summary>
		private void Fill(IEnumerable<SPFieldLookupValue> values)
		{
			var properties = LookedUpItems();
			_selected.Items.Clear();
			foreach (var value in values)
			{
				string title;
				_selected.Items.Add(new ListItem(properties.TryGetValue(value.LookupId, out title) ? title : value.LookupValue, value.LookupId.ToString(CultureInfo.InvariantCulture)));
			}
			_available.Items.Clear();
			foreach (var property in properties.OrderBy(property => property.Value, StringComparer.CurrentCultureIgnoreCase))
			{
				var id = property.Key.ToString(CultureInfo.InvariantCulture);
				if (_selected.Items.FindByValue(id) == null)
					_available.Items.Add(new ListItem(property.Value, id));
			}
		}

		private IEnumerable<SPFieldLookupValue> SelectedValues()
		{
			return _selected.Items.Cast<ListItem>().Select(item => new SPFieldLookupValue(int.Parse(item.Value, CultureInfo.InvariantCulture), item.Text)).ToList();
		}

		/// <summary>The items of the looked-up list by id, each by the text of the field the lookup shows.</summary>
		private Dictionary<int, string> LookedUpItems()
		{
			var result = new Dictionary<int, string>();
			var field = Field as SPFieldLookup;
			if (field == null || string.IsNullOrEmpty(field.LookupList))
				return result;
			SPList list;
			try
			{
				var web = field.ParentList != null ? field.ParentList.ParentWeb : SPContext.Current.Web;
				list = web.Lists[new Guid(field.LookupList)];
			}
			catch (Exception)
			{
				return result;
			}
			foreach (SPListItem item in list.Items)
			{
				result[item.ID] = Convert.ToString(item[field.LookupField], CultureInfo.CurrentCulture);
			}
			return result;
		}

		private static SPFieldLookupValueCollection ToLookupValues(object value)
		{
			var values = value as SPFieldLookupValueCollection;
			if (values != null)
				return values;
			var single = value as SPFieldLookupValue;
			if (single != null)
				return new SPFieldLookupValueCollection { single };
			var text = value as string;
			if (!string.IsNullOrEmpty(text))
			{
				try
				{
					return new SPFieldLookupValueCollection(text);
				}
				catch (Exception)
				{
				}
			}
			return new SPFieldLookupValueCollection();
		}

		private Button CreateButton(string id, string textKey, EventHandler click)
		{
			var button = new Button { ID = id, Text = Globals.GetLocalizedString(textKey), CausesValidation = false, CssClass = "ms-ButtonHeightWidth" };
			button.Click += click;
			return button;
		}

		private static TableCell Cell(params Control[] controls)
		{
			var cell = new TableCell { VerticalAlign = VerticalAlign.Middle };
			foreach (var control in controls)
				cell.Controls.Add(control);
			return cell;
		}
	}
}
