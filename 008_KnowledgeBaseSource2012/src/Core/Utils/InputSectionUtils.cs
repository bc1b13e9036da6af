using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace HarePoint.KnowledgeBase.Utils
{
	/// <summary>
	/// Lays out forms as SharePoint's input form sections: a title and description on the left, the input on the right,
	/// sections parted by lines.
	/// </summary>
	public static class InputSectionUtils
	{
		private const string CssKey = "HarePoint.KnowledgeBase.InputSection";

		public static void AddSectionCss(Page page)
		{
			if (page.Header != null && page.Header.FindControl(CssKey) == null)
			{
				page.Header.Controls.Add(new LiteralControl(
					"<style type=\"text/css\">" +
					".hkb-section-table { border-collapse: collapse; width: 100%; }" +
					".hkb-section-line { border-top: 1px solid #d8d8d8; height: 1px; padding: 0; }" +
					".hkb-section-description { vertical-align: top; width: 30%; padding: 8px 16px 8px 0; }" +
					".hkb-section-description h3 { font-size: 1.1em; margin: 0 0 4px 0; }" +
					".hkb-section-input { vertical-align: top; padding: 8px 0; }" +
					"</style>") { ID = CssKey });
			}
		}

		public static void FillSectionTable(HtmlTable table)
		{
			table.Attributes["class"] = "hkb-section-table";
		}

		public static void FillSectionLineCell(HtmlTableCell cell)
		{
			cell.ColSpan = 2;
			cell.Attributes["class"] = "hkb-section-line";
		}

		public static void FillSectionDescriptionCell(HtmlTableCell cell, string title, string description)
		{
			cell.Attributes["class"] = "hkb-section-description";
			cell.Controls.Add(new LiteralControl(string.Format("<h3>{0}</h3><div>{1}</div>", title, description)));
		}

		public static void FillSectionInputCell(HtmlTableCell cell, Control control)
		{
			cell.Attributes["class"] = "hkb-section-input";
			cell.Controls.Add(control);
		}
	}
}
