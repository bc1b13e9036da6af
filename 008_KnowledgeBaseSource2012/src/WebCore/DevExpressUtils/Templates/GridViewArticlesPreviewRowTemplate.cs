using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using DevExpress.Web.ASPxGridView;
using HarePoint.KnowledgeBase.Data;
using HarePoint.KnowledgeBase.Utils;
using Microsoft.SharePoint.Utilities;

namespace HarePoint.KnowledgeBase.DevExpressUtils.Templates
{
    /// <summary>
    /// The preview row of an article in article grids: its title linked to the article, its summary and who added it when.
    /// </summary>
    public class GridViewArticlesPreviewRowTemplate : ITemplate
    {
        public void InstantiateIn(Control container)
        {
            GridViewPreviewRowTemplateContainer c = (GridViewPreviewRowTemplateContainer)container;
            HKBArticleInfo rowInfo = c.Grid.GetRow(c.VisibleIndex) as HKBArticleInfo;
            if (rowInfo == null)
            {
                return;
            }

            HtmlTable previewTable = WebControlUtils.CreateTable(new int[] { 2, 2, 2 });
            previewTable.GetTableCell(0, 0).Controls.Add(new LiteralControl("<img src=\"/_layouts" + Globals.NewHivePrefix + "/images/HarePoint/KnowledgeBase/Article32x32.png\" alt=\"article\" height=\"32\" width=\"32\">"));
            previewTable.GetTableCell(0, 0).Width = "34px";
            previewTable.GetTableCell(0, 1).Controls.Add(new LiteralControl(string.Format("<a href=\"{0}\" ><b>{1}</b></a>", UrlUtils.CreateArticleUrl(null, null, rowInfo.ListItemId, null), HttpUtility.HtmlEncode(rowInfo.Title))));

            string summary = SPHttpUtility.HtmlEncode(HtmlUtils.RemoveHtmlTags(rowInfo.ArticleSummary));
            previewTable.GetTableCell(1, 1).Controls.Add(new LiteralControl((summary.Length > 195 ? summary.Substring(0, 195) + "..." : summary) + "&nbsp;"));

            string author = string.IsNullOrEmpty(rowInfo.Author) ? string.Empty : SPFieldUserGridItemTemplate.GetSPUserInfoHtml(rowInfo.Author);
            previewTable.GetTableCell(2, 1).Controls.Add(new LiteralControl(string.Format("Added on {0} at {1} by {2}", rowInfo.Created.ToShortDateString(), rowInfo.Created.ToShortTimeString(), author)));
            container.Controls.Add(previewTable);
        }
    }
}
