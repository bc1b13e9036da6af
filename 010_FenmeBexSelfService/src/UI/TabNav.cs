/*
 * Renders the tab strip as a hidden-overflow panel with three tables placed in a row: a left
 * scroll arrow, one cell per tab, and a right scroll arrow. CreateChildControls builds the markup
 * and keeps the tab links and arrow links in fields. OnPreRender then uses those fields to attach
 * client script that calls a script object named after the parent control's ClientID. That script
 * switches tabs and scrolls the strip. The order of _links matches _tables, so link i opens table
 * i.
 */
using HarePoint.Monad;
using HarePoint.Web.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace HarePoint.SelfService.UI
{
	public class TabNav : Panel
	{
		private TabsControl _parent;
		private TabTable[] _tables;
		private HyperLink[] _links;
		private HyperLink _toLeftLink;
		private HyperLink _toRightLink;

		/// <summary>
		/// The tables are copied into an array so their indexes line up with the links made later.
		/// </summary>
		public TabNav(TabsControl parent, IEnumerable<TabTable> tables)
		{
			this._parent = parent;
			this._tables = tables.ToArray<TabTable>();
			// Hidden overflow clips a strip that is wider than the panel. Relative positioning
			// anchors the arrow tables, which are absolutely positioned.
			base.Style["overflow"] = "hidden";
			base.Style["position"] = "relative";
		}

		protected override void CreateChildControls()
		{
			Table leftTable = new Table()
			{
				CssClass = "ms-topnavContainer self-service-tabnav-scroll",
				CellPadding = 0,
				CellSpacing = 0
			};
			// The arrow tables start out hidden. Nothing in this class shows them.
			leftTable.Style["display"] = "none";
			leftTable.Style["float"] = "left";
			leftTable.Style["position"] = "absolute";
			leftTable.Style["left"] = "0px";
			// A z-index of 99 keeps the arrow above the tab strip that it overlaps.
			leftTable.Style["z-index"] = "99";
			TableRow leftRow = new TableRow();
			TableCell leftCell = new TableCell()
			{
				CssClass = "ms-topnav"
			};
			this._toLeftLink = new HyperLink()
			{
				Text = "◄"
			};
			this._toLeftLink.Font.Size = FontUnit.Parse("1em");
			this._toLeftLink.Style["border-style"] = "none";
			this._toLeftLink.Style["text-decoration"] = "none";
			this._toLeftLink.Style["cursor"] = "pointer";
			// Blurring on focus keeps the link from holding keyboard focus after a click.
			this._toLeftLink.Attributes["onfocus"] = "this.blur();";
			leftCell.Controls.Add(this._toLeftLink);
			// Each arrow and tab cell sits between two zero-width cells, matching the same layout
			// in the tab strip row below.
			leftRow.Cells.Add(new TableCell()
			{
				Width = 0
			});
			leftRow.Cells.Add(leftCell);
			leftRow.Cells.Add(new TableCell()
			{
				Width = 0
			});
			leftTable.Rows.Add(leftRow);
			base.Controls.Add(leftTable);
			Table navTable = new Table()
			{
				CssClass = "ms-topnavContainer self-service-tabnav",
				CellPadding = 0,
				CellSpacing = 0
			};
			navTable.Style["float"] = "left";
			navTable.Style["position"] = "relative";
			TableRow navRow = new TableRow();
			this._links = new HyperLink[this._tables.Length];
			for (int i = 0; i < this._tables.Length; i++)
			{
				// Only the first tab is marked selected at first, matching the first table being
				// the one shown.
				TableCell navCell = new TableCell()
				{
					CssClass = string.Format("ms-topnav{0}", (i == 0 ? " ms-topnavselected" : ""))
				};
				navCell.Style.Add("white-space", "nowrap");
				HyperLink navLink = new HyperLink()
				{
					Text = this._tables[i].TabName
				};
				navLink.Font.Size = FontUnit.Parse("1em");
				navLink.Style["border-style"] = "none";
				navLink.Style["text-decoration"] = "none";
				navLink.Style["cursor"] = "pointer";
				navLink.Attributes["onfocus"] = "this.blur();";
				this._links[i] = navLink;
				navCell.Controls.Add(navLink);
				navRow.Cells.Add(new TableCell()
				{
					Width = 0
				});
				navRow.Cells.Add(navCell);
				navRow.Cells.Add(new TableCell()
				{
					Width = 0
				});
			}
			navTable.Rows.Add(navRow);
			base.Controls.Add(navTable);
			Table rightTable = new Table()
			{
				CssClass = "ms-topnavContainer self-service-tabnav-scroll",
				CellPadding = 0,
				CellSpacing = 0
			};
			rightTable.Style["display"] = "none";
			rightTable.Style["float"] = "left";
			rightTable.Style["position"] = "absolute";
			rightTable.Style["z-index"] = "99";
			TableRow rightRow = new TableRow();
			TableCell rightCell = new TableCell()
			{
				CssClass = "ms-topnav"
			};
			this._toRightLink = new HyperLink()
			{
				Text = "►"
			};
			this._toRightLink.Font.Size = FontUnit.Parse("1em");
			this._toRightLink.Style["border-style"] = "none";
			this._toRightLink.Style["text-decoration"] = "none";
			this._toRightLink.Style["cursor"] = "pointer";
			this._toRightLink.Attributes["onfocus"] = "this.blur();";
			rightCell.Controls.Add(this._toRightLink);
			rightRow.Cells.Add(new TableCell()
			{
				Width = 0
			});
			rightRow.Cells.Add(rightCell);
			rightRow.Cells.Add(new TableCell()
			{
				Width = 0
			});
			rightTable.Rows.Add(rightRow);
			base.Controls.Add(rightTable);
			base.CreateChildControls();
		}

		/// <summary>
		/// The client handlers are written here, after CreateChildControls has run, using the
		/// parent's and each table's ClientID. EnsureChildControls guarantees that _links and the
		/// arrow links exist first.
		/// </summary>
		protected override void OnPreRender(EventArgs e)
		{
			base.EnsureChildControls();
			for (int i = 0; i < this._links.Length; i++)
			{
				this._links[i].Attributes["onclick"] = string.Format(CultureInfo.InvariantCulture, "selfService_{0}.changeTab(this, '{1}');", new object[] { this._parent.ClientID, this._tables[i].ClientID });
			}
			// Mousedown starts scrolling in that direction, and preventDefault stops the browser's
			// default mousedown handling on the arrow.
			this._toLeftLink.Attributes["onmousedown"] = string.Format(CultureInfo.InvariantCulture, "selfService_{0}.tabnavScrollStart('left'); event.preventDefault();", new object[] { this._parent.ClientID });
			this._toRightLink.Attributes["onmousedown"] = string.Format(CultureInfo.InvariantCulture, "selfService_{0}.tabnavScrollStart('right'); event.preventDefault();", new object[] { this._parent.ClientID });
			// Both arrows share one mouseup handler that stops the scroll.
			this._toLeftLink.Attributes["onmouseup"] = this._toRightLink.Attributes["onmouseup"] = string.Format(CultureInfo.InvariantCulture, "selfService_{0}.tabnavScrollStop(); event.preventDefault();", new object[] { this._parent.ClientID });
			base.OnPreRender(e);
		}
	}
}
