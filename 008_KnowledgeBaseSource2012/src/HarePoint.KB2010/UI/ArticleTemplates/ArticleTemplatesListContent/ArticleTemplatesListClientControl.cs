/*
 * Renders a SharePoint knowledge-base page listing article templates in a DevExpress grid,
 * optionally narrowed to one category taken from the HkbCategoryID request value.
 * CreateChildControls loads the template collection and builds a table holding a localized heading
 * and a bordered panel with the grid. It then configures and binds the grid through
 * GridInitialize, which OnLoad also calls once the grid exists. All columns are hidden and headers
 * are turned off, so each record is shown only through the nested preview-row template: an icon, a
 * linked title, a trimmed summary and an added-by line. OnPreRender adds the knowledge-base ribbon
 * to the page.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using DevExpress.Web.ASPxGridView;
using DevExpress.Web.ASPxGridView.Export;
using DevExpress.Data;
using DevExpress.Web.ASPxEditors;
using DevExpress.Web.ASPxClasses;
using DevExpress.Web.ASPxPanel;
using HarePoint.KnowledgeBase.DevExpressUtils.Templates;
using HarePoint.KnowledgeBase.Utils;
using HarePoint.KnowledgeBase.Data;
using HarePoint.KnowledgeBase.DevExpressUtils;
using Microsoft.SharePoint.Administration;
using HarePoint.KnowledgeBase.Diagnostics;
using HarePoint.KnowledgeBase.Ribbon;

namespace HarePoint.KnowledgeBase.WebControls
{
    public class ArticleTemplatesListClientControl : ArticleTemplatesListControlBase
    {
        #region myControls

        ASPxGridView grid;

        LiteralControl headerControl;

        /// <summary>
        /// Filled in CreateChildControls and used as the grid's data source on every GridInitialize
        /// call; it stays null if loading throws.
        /// </summary>
        HKBArticleTemplateInfoCollection articleTemplates;

        #endregion myControls

        #region properties

        /// <summary>
        /// Cache for CategoryId so the request is read once per control instance; null means not
        /// yet read.
        /// </summary>
        int? categoryId;
        /// <summary>
        /// Returns the HkbCategoryID request value as an integer, or -1 when it is missing or not a
        /// valid integer; for example "12" gives 12 and "abc" gives -1.
        /// </summary>
        public int CategoryId
        {
            get
            {
                if (categoryId != null)
                    return (int)categoryId;

                int result;
                string categoryIdString = Page.Request["HkbCategoryID"];
                if (Int32.TryParse(categoryIdString, out result))
                {
                    categoryId = result;
                }
                else
                {
                    categoryId = -1;
                }

                return (int)categoryId;
            }
        }

        #endregion properties

        #region CreateChildControls

        protected override void CreateChildControls()
        {
            string exceptionText = null;
            try
            {
                // Zero and above filter by category; the -1 fallback loads every template in the
                // list.
                if (CategoryId >= 0)
                {
                    articleTemplates = HKBArticleTemplateInfoCollection.LoadTemplatesFromListFilteredByCategory(KbWeb, CategoryId);
                }
                else
                {
                    articleTemplates = HKBArticleTemplateInfoCollection.LoadAllTemplatesFromList(KbWeb);
                }
                
                // Cells (0,0) and (1,0) below receive the heading and the grid panel.
                HtmlTable table = WebControlUtils.CreateTable(new int[] { 1, 1 });
                
                table.Width = "100%";
                
                grid = new ASPxGridView();
                ASPxPanel panel = new ASPxPanel();
                panel.Border.BorderWidth = 1;
                panel.Controls.Add(grid);

                headerControl = new LiteralControl("<h1>" + ResourceUtils.GetLocalizedString("StrArticleTemplates") + "</h1>");
                WebControlUtils.GetTableCell(table, 0, 0).Controls.Add(headerControl);
                WebControlUtils.GetTableCell(table, 1, 0).Controls.Add(panel);
                Controls.Add(table);

                // GridInitialize returns early while grid is null, so whichever of this call and
                // the one in OnLoad runs after the grid is built does the configuration and
                // binding.
                GridInitialize();
            }
            catch (Exception ex)
            {
                // Any failure in loading or building is caught so the page still renders; the
                // partly built controls are then replaced by the exception text.
                exceptionText = ex.ToString();
            }
            if (!string.IsNullOrEmpty(exceptionText))
            {
                // Removes whatever was added before the failure so only the error message is
                // rendered.
                Controls.Clear();
                Controls.Add(new LiteralControl("Error: " + exceptionText));
            }
        }

        #endregion CreateChildControls

        #region OnLoad

        protected override void OnLoad(EventArgs e)
        {
            ASPxWebControl.SetIECompatibilityMode(8, this);
            // Does nothing if child controls have not been created yet, because grid is still
            // null.
            GridInitialize();
            base.OnLoad(e);
        }

        #endregion OnLoad

        #region OnInit

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            ID = "articleTemplatesList";
        }

        #endregion OnInit

        #region OnPreRender

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // The ribbon is registered on the page at pre-render, after the control tree has been
            // built.
            HKBRibbon ribbon = new HKBRibbon(KbWeb, LocalConfig);
            ribbon.Add(Page);
        }

        #endregion OnPreRender

        #region GridInitialize

        /// <summary>
        /// Can run more than once per request: every setting is reassigned and the data rebound
        /// each time.
        /// </summary>
        private void GridInitialize()
        {
            if (grid == null)
                return;
            grid.ID = "grid";

            grid.Width = new Unit(100, UnitType.Percentage);
            grid.SettingsLoadingPanel.Text = ResourceUtils.GetLocalizedString("StrLoading");

            grid.AutoGenerateColumns = true;
            grid.SettingsBehavior.AllowSelectByRowClick = true;
            grid.Border.BorderWidth = new Unit(0);
            grid.Settings.GridLines = GridLines.None;

            grid.ClientInstanceName = "grid";
            // View state is kept only outside a web part; otherwise the grid depends on rebinding
            // from articleTemplates on each request.
            grid.EnableViewState = !InWebPart;

            grid.KeyFieldName = "ListItemId";
            // Seven templates per page.
            grid.SettingsPager.PageSize = 7;
            grid.Styles.DetailRow.Wrap = DevExpress.Utils.DefaultBoolean.True;
            grid.SettingsText.Title = ResourceUtils.GetLocalizedString("StrArticleTemplates");

            grid.SettingsBehavior.ColumnResizeMode = ColumnResizeMode.NextColumn;
            // Paging, filtering, sorting, grouping and column widths are kept in a cookie under
            // the fixed CookiesID, which is the same for every instance of this list.
            grid.SettingsCookies.Enabled = true;
            grid.SettingsCookies.StoreColumnsVisiblePosition = false;
            grid.SettingsCookies.StoreColumnsWidth = true;
            grid.SettingsCookies.StoreFiltering = true;
            grid.SettingsCookies.StoreGroupingAndSorting = true;
            grid.SettingsCookies.StorePaging = true;
            grid.SettingsCookies.CookiesID = string.Format("HarePointKnowledgeBaseGridArticleTemplatesSessionSaver");

            grid.DataSource = articleTemplates;
            grid.DataBind();

            // Data rows use GridViewEmptyDataRowTemplate and ShowPreview is on, so each record's
            // visible content comes from the preview-row template.
            grid.Templates.DataRow = new HarePoint.KnowledgeBase.DevExpressUtils.Templates.GridViewEmptyDataRowTemplate();
            grid.Templates.PreviewRow = new GridViewArticleTemplatesPreviewRowTemplate();

            grid.SettingsDetail.ShowDetailRow = false;
            grid.Settings.ShowPreview = true;
            grid.Settings.ShowColumnHeaders = false;
            grid.Settings.ShowFilterBar = GridViewStatusBarMode.Hidden;
            grid.Settings.ShowFilterRow = false;
            grid.Settings.ShowFilterRowMenu = false;
            grid.Settings.ShowFooter = false;
            grid.Settings.ShowGroupButtons = false;
            grid.Settings.ShowGroupedColumns = false;
            grid.Settings.ShowGroupFooter = GridViewGroupFooterMode.Hidden;
            grid.Settings.ShowGroupPanel = false;
            grid.Settings.ShowHeaderFilterBlankItems = false;
            grid.Settings.ShowHeaderFilterButton = false;
            grid.Settings.ShowStatusBar = GridViewStatusBarMode.Hidden;
            grid.Settings.ShowTitlePanel = false;
            grid.SettingsBehavior.AllowSelectByRowClick = false;
            foreach (GridViewColumn column in grid.Columns)
            {
                column.Visible = false;
            }
        }

        #endregion GridInitialize

        #region AInnerClasses

        /// <summary>
        /// Builds one record's preview: a 32px icon cell beside an inner table holding the title
        /// link, the summary and the added-by line.
        /// </summary>
        public class GridViewArticleTemplatesPreviewRowTemplate : ITemplate
        {
            #region InstantiateIn

            public void InstantiateIn(Control container)
            {
                GridViewPreviewRowTemplateContainer c = (GridViewPreviewRowTemplateContainer)container;
                // GetRow returns the object bound at this visible index; anything other than
                // HKBArticleTemplateInfo is traced and leaves the preview empty.
                object row = c.Grid.GetRow(c.VisibleIndex);
                HKBArticleTemplateInfo rowInfo = row as HKBArticleTemplateInfo;
                if (rowInfo == null)
                {
                    HKBLog.WriteTrace(TraceSeverity.High, "Invalid row type in {0}. Real type {1}. Expected type: {2}", GetType(), row == null ? null : row.GetType(), typeof(HKBArticleTemplateInfo));
                    return;
                }

                HtmlGenericControl previewMain = new HtmlGenericControl("div");
                previewMain.Style.Add(HtmlTextWriterStyle.Padding, "2px");
                // The fixed 65px height keeps every preview row the same size whatever the summary
                // length.
                previewMain.Style.Add(HtmlTextWriterStyle.Height, "65px");
                previewMain.Style.Add("max-height", "65px");
                container.Controls.Add(previewMain);

                HtmlTable previewTable = WebControlUtils.CreateTable(new int[] { 2 });
                previewMain.Controls.Add(previewTable);

                HtmlTable previewInnerTable = new HtmlTable();
                previewInnerTable.Width = "100%";

                WebControlUtils.GetTableCell(previewTable, 0, 0).Controls.Add(new LiteralControl("<img src=\"/_layouts" + Globals.NewHivePrefix + "/images/HarePoint/KnowledgeBase/ArticleTemplate32x32.png\" alt=\"article\" height=\"32\" width=\"32\">"));
                WebControlUtils.GetTableCell(previewTable, 0, 0).Width = "34px";
                WebControlUtils.GetTableCell(previewTable, 0, 1).Controls.Add(previewInnerTable);

                GridViewColumnCollection allColumns = c.Grid.Columns;

                HtmlTableRow previewHeaderRow = EnsureHeaderRow(rowInfo, allColumns);
                previewInnerTable.Rows.Add(previewHeaderRow);

                HtmlTableRow previewHeaderBody = EnsureBodyRow(rowInfo, allColumns);
                previewInnerTable.Rows.Add(previewHeaderBody);

                HtmlTableRow previewHeaderFooter = EnsureFooterRow(rowInfo, allColumns);
                previewInnerTable.Rows.Add(previewHeaderFooter);
            }

            /// <summary>
            /// Produces "Added on {date} at {time} by {author}" from Created and Author. The date
            /// is formatted with the UI culture's "g" pattern and then parsed back with the
            /// thread's culture; when Created is DateTime.MinValue the text "unknown" does not
            /// parse, parsedDate stays DateTime.MinValue, and that value is what is displayed.
            /// </summary>
            HtmlTableRow EnsureFooterRow(HKBArticleTemplateInfo rowInfo, GridViewColumnCollection allColumns)
            {
                HtmlTableRow row = new HtmlTableRow();
                HtmlTableCell cell = new HtmlTableCell();
                row.Cells.Add(cell);
                cell.Attributes.Add("class", "ms-vb2");
                cell.Style.Add(HtmlTextWriterStyle.VerticalAlign, "baseline");

                // An empty Author leaves the "by" part blank.
                string authorString = !string.IsNullOrEmpty(rowInfo.Author) ?
                    SPFieldUserGridItemTemplate.GetSPUserInfoHtml(rowInfo.Author)
                    : string.Empty;

                string lastModified = rowInfo.Created > DateTime.MinValue ?
                    rowInfo.Created.ToString("g", System.Threading.Thread.CurrentThread.CurrentUICulture)
                    : "unknown";

                LiteralControl literal = new LiteralControl();
                cell.Controls.Add(literal);
                DateTime parsedDate = DateTime.MinValue;
                DateTime.TryParse(lastModified, out parsedDate);
                literal.Text = "Added on " + string.Format("{0} at {1} by {2}",
                    parsedDate.ToShortDateString(),
                    parsedDate.ToShortTimeString(),
                    authorString
                    );

                return row;
            }


            /// <summary>
            /// Shows the summary as plain text: simple HTML is converted to text, remaining tags
            /// are stripped, and the result is HTML-encoded before being cut.
            /// </summary>
            HtmlTableRow EnsureBodyRow(HKBArticleTemplateInfo rowInfo, GridViewColumnCollection allColumns)
            {
                HtmlTableRow row = new HtmlTableRow();
                HtmlTableCell cell = new HtmlTableCell();
                row.Cells.Add(cell);
                cell.Style.Add(HtmlTextWriterStyle.VerticalAlign, "baseline");
                cell.Attributes.Add("class", "ms-vb2");

                string summary = rowInfo.ArticleSummary;

                if (!string.IsNullOrEmpty(summary))
                {
                    summary = SPHttpUtility.HtmlEncode(
                        HtmlUtils.RemoveHtmlTags(SPHttpUtility.ConvertSimpleHtmlToText(summary, -1)));
                }

                // Example: a 300-character encoded summary becomes its first 195 characters plus
                // "...", 198 in all; null or shorter summaries pass unchanged.
                if (summary != null && summary.Length > 195)
                {
                    summary = summary.Substring(0, 195) + "...";
                }

                LiteralControl li = new LiteralControl();
                cell.Controls.Add(li);
                // The cell also clips visually at 400px on one line with a CSS ellipsis, apart
                // from the 195-character cut.
                cell.Style.Add(HtmlTextWriterStyle.TextOverflow, "ellipsis");
                cell.Style.Add(HtmlTextWriterStyle.Overflow, "hidden");
                cell.Style.Add(HtmlTextWriterStyle.WhiteSpace, "nowrap");
                cell.Style.Add("max-width", "400px");
                // The trailing &nbsp; keeps the cell from being empty when there is no summary.
                li.Text = summary + "&nbsp;";


                return row;
            }

            /// <summary>
            /// Renders the title as a bold link to the template page built from its ListItemId.
            /// </summary>
            HtmlTableRow EnsureHeaderRow(HKBArticleTemplateInfo rowInfo, GridViewColumnCollection allColumns)
            {
                HtmlTableRow row = new HtmlTableRow();
                HtmlTableCell cell = new HtmlTableCell();
                row.Cells.Add(cell);
                cell.Attributes.Add("class", "ms-vb2");
                cell.Style.Add(HtmlTextWriterStyle.VerticalAlign, "baseline");

                string url = UrlUtils.CreateArticleTemplateUrl(null, null, rowInfo.ListItemId, null);

                LiteralControl linkUrl = new LiteralControl();
                cell.Controls.Add(linkUrl);
                string title = rowInfo.Title;
                // Titles over 145 characters become 145 characters plus "..." before encoding, so
                // the ellipsis is part of the encoded text.
                if (title.Length > 145)
                {
                    title = title.Substring(0, 145) + "...";
                }
                linkUrl.Text = string.Format("<a href=\"{0}\" ><b>{1}</b></a>", url, HttpUtility.HtmlEncode(title));

                return row;
            }
            #endregion InstantiateIn

        }

        #endregion AInnerClasses
    }
}
