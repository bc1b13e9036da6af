using HarePoint.SelfService.PropertyTypes;
using HarePoint.SelfService.PropertyValueTypes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace HarePoint.SelfService.UI
{
	/// <summary>
	/// The tabbed profile form: the tab strip (<see cref="TabNav" />) over one <see cref="TabTable" /> per tab, of which
	/// one shows at a time, and the client object selfService_&lt;ClientID&gt; that the strip's links call to change
	/// the tab and to scroll the strip. The tab shown is posted back in a hidden field, so that it stays after a postback.
	/// </summary>
	public class TabsControl : WebControl, INamingContainer
	{
		private TabCollection _tabs;
		private List<TabTable> _tables;
		private TabNav _nav;
		private HiddenField _selectedTab;
		private string _validationGroup;

		/// <summary>
		/// Gets or sets the validation group of the editors of all tabs.
		/// </summary>
		public string ValidationGroup
		{
			get
			{
				return this._validationGroup;
			}

			set
			{
				this._validationGroup = value;
				foreach (TabTable table in this._tables)
				{
					table.ValidationGroup = value;
				}
			}
		}

		/// <summary>
		/// Initializes an instance of the <see cref="TabsControl" /> class for the tabs.
		/// </summary>
		public TabsControl(TabCollection tabs) : base(HtmlTextWriterTag.Div)
		{
			this._tabs = tabs;
			this._tables = new List<TabTable>();
			base.CssClass = "selfservice-tabs";
		}

		protected override void OnLoad(EventArgs e)
		{
			this.EnsureChildControls();
			base.OnLoad(e);
		}

		protected override void CreateChildControls()
		{
			this.Controls.Clear();
			this._tables.Clear();
			int index = 0;
			foreach (Tab tab in this._tabs)
			{
				this._tables.Add(new TabTable(tab)
				{
					ID = string.Format(CultureInfo.InvariantCulture, "tab{0}", index++),
					ValidationGroup = this._validationGroup
				});
			}
			this._nav = new TabNav(this, this._tables)
			{
				ID = "tabnav",
				CssClass = "selfservice-tabnav"
			};
			this.Controls.Add(this._nav);
			Panel body = new Panel()
			{
				ID = "tabs",
				CssClass = "selfservice-tabs-body"
			};
			body.Style["clear"] = "both";
			foreach (TabTable table in this._tables)
			{
				body.Controls.Add(table);
			}
			this.Controls.Add(body);
			this._selectedTab = new HiddenField()
			{
				ID = "selectedTab",
				Value = "0"
			};
			this.Controls.Add(this._selectedTab);
			base.CreateChildControls();
		}

		/// <summary>
		/// Fills the editors of all tabs with the user's values.
		/// </summary>
		public void FillTables(User user)
		{
			this.EnsureChildControls();
			foreach (TabTable table in this._tables)
			{
				table.Fill(user);
			}
		}

		/// <summary>
		/// Empties the editors of all tabs.
		/// </summary>
		public void ClearTables()
		{
			this.EnsureChildControls();
			foreach (TabTable table in this._tables)
			{
				table.Clear();
			}
		}

		/// <summary>
		/// Gets the value entered for the property on the tab; null when it is empty or the tab has no editor for it.
		/// </summary>
		public IPropertyValue GetValue(Tab tab, Property property, User user)
		{
			TabTable table = this.GetTable(tab);
			if (table == null)
			{
				return null;
			}
			return table.GetValue(property, user);
		}

		/// <summary>
		/// Gets the values entered for the additional ("other...") property of the property on the tab.
		/// </summary>
		public IEnumerable<string> GetMultiValue(Tab tab, Property property)
		{
			TabTable table = this.GetTable(tab);
			if (table == null)
			{
				return new string[0];
			}
			return table.GetMultiValue(property);
		}

		private TabTable GetTable(Tab tab)
		{
			this.EnsureChildControls();
			List<Tab> tabs = this._tabs.ToList<Tab>();
			int index = tabs.IndexOf(tab);
			if (index < 0 && tab != null)
			{
				index = tabs.FindIndex((t) =>
				{
					return string.Equals(t.Name, tab.Name, StringComparison.Ordinal);
				});
			}
			if (index < 0 || index >= this._tables.Count)
			{
				return null;
			}
			return this._tables[index];
		}

		private int SelectedIndex
		{
			get
			{
				int index;
				if (!int.TryParse(this._selectedTab.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out index) || index < 0 || index >= this._tables.Count)
				{
					return 0;
				}
				return index;
			}
		}

		protected override void OnPreRender(EventArgs e)
		{
			this.EnsureChildControls();
			int selected = this.SelectedIndex;
			this._selectedTab.Value = selected.ToString(CultureInfo.InvariantCulture);
			for (int i = 0; i < this._tables.Count; i++)
			{
				if (i == selected)
				{
					this._tables[i].Style.Remove("display");
				}
				else
				{
					this._tables[i].Style["display"] = "none";
				}
			}
			base.OnPreRender(e);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			base.Render(writer);
			writer.Write("<script type=\"text/javascript\">");
			writer.Write(this.GetClientObjectScript());
			writer.Write("</script>");
		}

		/// <summary>
		/// The client object: changeTab(link, tableId) shows a tab's table and marks its link, tabnavScrollStart(direction)
		/// scrolls the strip to the 'left' or 'right' until tabnavScrollStop(); the scroll arrows show where the strip is
		/// wider than the control.
		/// </summary>
		private string GetClientObjectScript()
		{
			StringBuilder tables = new StringBuilder();
			foreach (TabTable table in this._tables)
			{
				tables.AppendFormat(CultureInfo.InvariantCulture, "{0}'{1}'", tables.Length == 0 ? "" : ", ", HttpUtility.JavaScriptStringEncode(table.ClientID));
			}
			StringBuilder script = new StringBuilder();
			script.AppendFormat(CultureInfo.InvariantCulture, "var selfService_{0} = (function () {{", this.ClientID);
			script.AppendFormat(CultureInfo.InvariantCulture, " var tables = [{0}];", tables);
			script.AppendFormat(CultureInfo.InvariantCulture, " var nav = document.getElementById('{0}');", HttpUtility.JavaScriptStringEncode(this._nav.ClientID));
			script.AppendFormat(CultureInfo.InvariantCulture, " var selected = document.getElementById('{0}');", HttpUtility.JavaScriptStringEncode(this._selectedTab.ClientID));
			script.Append(@" var timer = null;
 function tablesOf(className) {
  var found = [], all = nav ? nav.getElementsByTagName('table') : [];
  for (var i = 0; i < all.length; i++) { if ((' ' + all[i].className + ' ').indexOf(' ' + className + ' ') >= 0) { found.push(all[i]); } }
  return found;
 }
 function strip() { return tablesOf('self-service-tabnav')[0]; }
 function select(index) {
  for (var i = 0; i < tables.length; i++) { var table = document.getElementById(tables[i]); if (table) { table.style.display = i == index ? '' : 'none'; } }
  var links = strip() ? strip().getElementsByTagName('a') : [];
  for (var j = 0; j < links.length; j++) {
   var cell = links[j].parentNode;
   cell.className = cell.className.replace(/(^|\s)ms-topnavselected(\s|$)/g, ' ').replace(/\s+$/, '') + (j == index ? ' ms-topnavselected' : '');
  }
  if (selected) { selected.value = index; }
 }
 function bounds() {
  var arrows = tablesOf('self-service-tabnav-scroll'), s = strip();
  return { max: arrows[0].offsetWidth, min: Math.min(arrows[0].offsetWidth, nav.clientWidth - arrows[1].offsetWidth - s.offsetWidth) };
 }
 function layout() {
  var arrows = tablesOf('self-service-tabnav-scroll'), s = strip();
  if (!s || arrows.length < 2) { return; }
  var overflow = s.offsetWidth > nav.clientWidth;
  arrows[0].style.display = arrows[1].style.display = overflow ? '' : 'none';
  arrows[1].style.left = Math.max(0, nav.clientWidth - arrows[1].offsetWidth) + 'px';
  if (!overflow) { s.style.left = '0px'; } else { scroll(0); }
 }
 function scroll(step) {
  var s = strip(), b = bounds();
  var left = (parseInt(s.style.left, 10) || 0) + step;
  s.style.left = Math.max(b.min, Math.min(b.max, left)) + 'px';
 }
 function listen(name, handler) { if (window.addEventListener) { window.addEventListener(name, handler, false); } else if (window.attachEvent) { window.attachEvent('on' + name, handler); } }
 var self = {
  changeTab: function (link, tableId) { for (var i = 0; i < tables.length; i++) { if (tables[i] == tableId) { select(i); } } },
  tabnavScrollStart: function (direction) { self.tabnavScrollStop(); var step = direction == 'left' ? 8 : -8; timer = window.setInterval(function () { scroll(step); }, 30); },
  tabnavScrollStop: function () { if (timer) { window.clearInterval(timer); timer = null; } }
 };
 select(selected ? parseInt(selected.value, 10) || 0 : 0);
 layout();
 listen('load', layout);
 listen('resize', layout);
 return self;
})();");
			return script.ToString();
		}
	}
}
