using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint.WebControls;

using HarePoint.KnowledgeBase.WebControls;

namespace HarePoint.KnowledgeBase.Utils
{
	public static class WebControlUtils
	{
		/// <summary>
		/// Creates HTML table of given size with with properly fills its rows and columns with HtmlTableRow and HtmlTableCell objects.
		/// Due to IIS specifics, HTML table should be created only!! in CreateChildControls procedure. At least its row and cell children.
		/// </summary>
		/// <param name="columnsPerRow">The count of columns per row. With 0-th index representing the top table row and each following entry representing the next table row.</param>
		/// <returns>The created HTML table.</returns>
		public static HtmlTable CreateTable(Int32[] columnsPerRow)
		{
			Int32 rows = columnsPerRow.Length;
			HtmlTable table = new HtmlTable();

			for (Int32 rowIdx = 0; rowIdx < rows; rowIdx++)
			{
				HtmlTableRow row = new HtmlTableRow();
				Int32 columns = columnsPerRow[rowIdx];
				for (Int32 colIdx = 0; colIdx < columns; colIdx++)
				{
					HtmlTableCell cell = new HtmlTableCell();
					row.Cells.Add(cell);
				}

				table.Rows.Add(row);
			}

			table.Width = "100%";

			return table;
		}

		/// <summary>
		/// Creates HTML table structure of given size with properly fills its rows and columns with HtmlTableRow and HtmlTableCell objects.
		/// Due to IIS specifics, HTML table should be created only!! in CreateChildControls procedure. At least its row and cell children.
		/// </summary>
		/// <param name="columnsPerRow">The count of columns per row. With 0-th index representing the top table row and each following entry representing the next table row.</param>
		public static void CreateTableStructure(HtmlTable table, Int32[] columnsPerRow)
		{
			table.Rows.Clear();

			Int32 rows = columnsPerRow.Length;

			for (Int32 rowIdx = 0; rowIdx < rows; rowIdx++)
			{
				HtmlTableRow row = new HtmlTableRow();
				Int32 columns = columnsPerRow[rowIdx];
				for (Int32 colIdx = 0; colIdx < columns; colIdx++)
				{
					HtmlTableCell cell = new HtmlTableCell();
					row.Cells.Add(cell);
				}

				table.Rows.Add(row);
			}
		}

		/// <summary>
		/// Returns table cell by its position in the specified table.
		/// </summary>
		/// <param name="table">The table.</param>
		/// <param name="row">Zero-based index of the row.</param>
		/// <param name="column">Zero-based index of the column.</param>
		/// <returns>The cell.</returns>
		public static HtmlTableCell GetTableCell(this HtmlTable table, Int32 row, Int32 column)
		{
			if (row < 0 || row >= table.Rows.Count)
			{
				throw new ArgumentOutOfRangeException("row");
			}

			if (column < 0 || column >= table.Rows[row].Cells.Count)
			{
				throw new ArgumentOutOfRangeException("column");
			}

			return table.Rows[row].Cells[column];
		}

		/// <summary>
		/// Returns table row by its position in the specified table.
		/// </summary>
		/// <param name="table">The table.</param>
		/// <param name="row">Zero-based index of the row.</param>
		/// <returns>The row.</returns>
		public static HtmlTableRow GetTableRow(this HtmlTable table, Int32 row)
		{
			if (row < 0 || row >= table.Rows.Count)
			{
				throw new ArgumentOutOfRangeException("row");
			}

			return table.Rows[row];
		}

		/// <summary>
		/// Determines whether the specified control is inside a WebPart (any Parent control is a WebPart).
		/// </summary>
		/// <param name="control">The control.</param>
		/// <returns>
		///  <c>true</c> if the specified control is in WebPart; otherwise, <c>false</c>.
		/// </returns>
		public static Boolean IsControlInWebPart(Control control)
		{
			Control current = control;

			while (current != null)
			{
				if (current is HKBControlBase)
				{
					HKBControlBase webPart = current as HKBControlBase;
					return webPart.InWebPart;
				}

				current = current.Parent;
			}

			return false;
		}
	}
}
