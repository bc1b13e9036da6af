/*
 * Shows a paged list of knowledge base articles, picked either by a Base64-encoded tag or by a
 * numeric category id from the request. CreateChildControls loads the article collection and
 * builds a two-cell table holding an HTML-encoded heading and a bordered panel that contains a
 * DevExpress grid. GridInitialize then configures and binds that grid, and OnLoad calls it again,
 * so the grid and articles fields are shared between these steps. If anything in the build throws,
 * the partial output is replaced with the exception text. OnPreRender adds a ribbon tied to the
 * current category id.
 */
using System;
using System.Text;
using HarePoint.KnowledgeBase.Utils;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using HarePoint.KnowledgeBase.Data;
using System.Web.UI;
using DevExpress.Web.ASPxGridView;
using System.Web.UI.WebControls;
using HarePoint.KnowledgeBase.DevExpressUtils;
using System.Web.UI.HtmlControls;
using HarePoint.KnowledgeBase.DevExpressUtils.Templates;
using DevExpress.Web.ASPxEditors;
using Microsoft.SharePoint.WebControls;
using HarePoint.KnowledgeBase.Extensions;
using HarePoint.KnowledgeBase.Diagnostics;
using DevExpress.Web.ASPxPanel;
using DevExpress.Web.ASPxClasses;
using HarePoint.KnowledgeBase.Ribbon;

namespace HarePoint.KnowledgeBase.WebControls
{
    public class ArticlesListClientControl : ArticlesListControlBase
    {
        /// <summary>
        /// The id is read from the HkbCategoryID request value once and then cached in the nullable
        /// field. A missing or non-numeric value gives -1, so "12" yields 12 and "abc" yields -1.
        /// </summary>
        public int CategoryId
        {
            get
            {
                if (categoryId != null)
                {
                    return categoryId.Value;
                }
                string idString = Page.Request["HkbCategoryID"];
                int result;
                if (Int32.TryParse(idString, out result))
                {
                    categoryId = result;
                }
                else
                {
                    categoryId = -1;
                }
                return categoryId.Value;
            }
        }

        /// <summary>
        /// Null means the request has not been read yet; after the first read it always holds a
        /// value.
        /// </summary>
        private int? categoryId = null;
        private ASPxGridView grid;
        private LiteralControl headerControl;
        private HKBArticleInfoCollection articles;

        protected override void CreateChildControls()
        {                        
            string exceptionString = null;
            try
            {

                // A non-empty tag takes priority, and the category id is then not used for
                // loading. The ribbon still uses the category id.
                string tagString = Page.Request["HkbTag"];                
                string title = ResourceUtils.GetLocalizedString(@"StrArticles") + @" - "; 

                if (string.IsNullOrEmpty(tagString))
                {
                    //load articles by category id                    
                    articles = HKBArticleInfoCollection.LoadArticlesFromListFilteredByCategory(this.LocalConfig, this.KbWeb, CategoryId);
                    
                    // The heading looks up the category only in the categories of the loaded
                    // collection. If the id is not found there, including -1, the heading shows
                    // the unknown-category label.
                    HKBCategoryInfo category = articles.Categories.TryGetByListItemId(CategoryId);

                    if (category != null)
                    {
                        title += category.Name;                        
                    }
                    else
                    {
                        title += ResourceUtils.GetLocalizedString(@"StrUnknownCategory");                        
                    }
                }
                else
                {
                    //load articles by tag
                    string decodedTag = Encoding.Default.GetString(Convert.FromBase64String(tagString));

                    // The tag was decoded above with the system default code page. Malformed
                    // Base64 throws FormatException, which the catch below turns into the error
                    // output.
                    articles = HKBArticleInfoCollection.LoadArticlesFromListFilteredByTag(this.LocalConfig, this.KbWeb, decodedTag);

                    if (!string.IsNullOrEmpty(decodedTag))
                    {
                        title += decodedTag;
                    }
                    else
                    {
                        title += ResourceUtils.GetLocalizedString(@"StrUnknownTag");                        
                    }
                }

                HtmlTable table = WebControlUtils.CreateTable(new int[] { 1, 1 });
                table.Width = "100%";

                grid = new ASPxGridView();             

                ASPxPanel panel = new ASPxPanel();
                panel.Border.BorderWidth = 1;
                panel.Controls.Add(grid);

                // The title is HTML-encoded because its tag text comes straight from the request.
                headerControl = new LiteralControl(
                    string.Format("<h1>{0}</h1>", SPHttpUtility.HtmlEncode(title))                        
                    );

                // The header goes into cell (0,0) and the grid panel into cell (1,0).
                WebControlUtils.GetTableCell(table, 0, 0).Controls.Add(headerControl);
                WebControlUtils.GetTableCell(table, 1, 0).Controls.Add(panel);

                this.Controls.Add(table);
                GridInitialize();
                
            }
            catch (Exception e)
            {
                exceptionString = e.ToString();                
            }

            if (!string.IsNullOrEmpty(exceptionString))
            {
                // Clearing removes any partly built table, so only the error text is rendered.
                this.Controls.Clear();
                this.Controls.Add(new LiteralControl("Error: " + exceptionString));
            }
        }



        protected override void OnLoad(EventArgs e)
        {
            // The IE compatibility mode is set before the grid is configured for this request.
            ASPxWebControl.SetIECompatibilityMode(8, this);            
            // GridInitialize returns at once while grid is still null, so this call only takes
            // effect once CreateChildControls has created the grid. It then binds again to the
            // same articles field.
            GridInitialize();                       
            base.OnLoad(e);                        

            if (Page.IsPostBack)
            {                
                if (OperationType == @"HkbDeleteCategory")
                {
                }
            }
        }

        /// <summary>
        /// Parses OperationArgument as the category id and returns silently if it is not numeric.
        /// It deletes the item from the Lists/HKBCategory list and redirects to the categories
        /// page. Any exception is logged and not rethrown.
        /// </summary>
        private void DeleteSelectedCategory()
        {
            try
            {

                int idToDelete;
                if (!Int32.TryParse(OperationArgument, out idToDelete))
                {
                    return;
                }

                SPList categoryList = this.KbWeb.TryGetList("Lists/HKBCategory");
                HKBCategoryInfoCollection.DeleteCategory(KbWeb, categoryList, idToDelete);
                
                string redirectUrl = UrlUtils.CreateCategoriesUrl(this.Page, KbWeb, InWebPart);
                string redirectPath;
                string redirectArgs;
                // SPUtility.Redirect takes the path and the query string as separate arguments.
                UrlUtils.SplitUrlToPathAndArgs(redirectUrl, out redirectPath, out redirectArgs);
                SPUtility.Redirect(redirectPath, SPRedirectFlags.Default, this.Context, redirectArgs);

            }
            catch (Exception e)
            {
                HKBLog.WriteException(e, "Unable to delete category");
            }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // A fixed ID gives child controls, including the grid, a predictable client id prefix.
            this.ID = "articlesList";
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // In tag views, or when no numeric id was supplied, the ribbon receives -1.
            HKBRibbon ribbon = new HarePoint.KnowledgeBase.Ribbon.HKBRibbon(this.KbWeb, this.LocalConfig, this.CategoryId);
            ribbon.Add(this.Page);


        }

        private void GridInitialize()
        {
            if (grid == null)
            {
                return;
            }
            grid.ID = "grid";

            grid.Width = Unit.Percentage(100);

            grid.SettingsLoadingPanel.Text = ResourceUtils.GetLocalizedString(@"StrLoading");
            

            // Columns are generated from the data source during DataBind, and the loop at the end
            // hides all of them. Rows are drawn only by the templates set below.
            grid.AutoGenerateColumns = true;
            grid.SettingsBehavior.AllowSelectByRowClick = true;
            
            grid.Border.BorderWidth = Unit.Pixel(0);
            grid.Settings.GridLines = GridLines.None;            
            grid.ClientInstanceName = "grid";

            // View state is turned off when the control is hosted in a web part.
            grid.EnableViewState = !InWebPart;


            // Rows are keyed by ListItemId, so each article needs a unique value there.
            grid.KeyFieldName = @"ListItemId";
            // Seven articles are shown per page.
            grid.SettingsPager.PageSize = 7;            
            grid.Styles.DetailRow.Wrap = DevExpress.Utils.DefaultBoolean.True;

            grid.SettingsText.Title = ResourceUtils.GetLocalizedString(@"StrArticles");

            //sizing
            grid.SettingsBehavior.ColumnResizeMode = ColumnResizeMode.NextColumn;
            
            //cookies
            grid.SettingsCookies.Enabled = true;
            // Widths, filtering, sorting and paging are kept in the cookie, but column order is
            // not. The cookie id is a fixed string, so every instance shares the same saved state.
            grid.SettingsCookies.StoreColumnsVisiblePosition = false;
            grid.SettingsCookies.StoreColumnsWidth = true;
            grid.SettingsCookies.StoreFiltering = true;
            grid.SettingsCookies.StoreGroupingAndSorting = true;
            grid.SettingsCookies.StorePaging = true;
            grid.SettingsCookies.CookiesID = String.Format("HarePointKnowledgeBaseGridArticlesSessionSaver");
            
            // Binding runs before the templates are assigned, and the templates are set again on
            // every call.
            grid.DataSource = this.articles;
            grid.DataBind();


            // The data row template replaces the default cell rendering. The preview row template
            // shows the article content because ShowPreview is enabled below.
            grid.Templates.DataRow = new GridViewEmptyDataRowTemplate();
            grid.Templates.PreviewRow = new GridViewArticlesPreviewRowTemplate();
                                       
            
            grid.SettingsDetail.ShowDetailRow = false;

            grid.Settings.ShowPreview = true;
            grid.Settings.ShowColumnHeaders = false;
            grid.Settings.ShowFilterBar = GridViewStatusBarMode.Visible;
            
            
            grid.Settings.ShowFilterRow = false;
            grid.Settings.ShowFilterRowMenu = false;
            grid.Settings.ShowFooter = false;
            grid.Settings.ShowGroupButtons = false;
            grid.Settings.ShowGroupedColumns = false;
            grid.Settings.ShowGroupFooter = GridViewGroupFooterMode.Hidden;
            grid.Settings.ShowGroupPanel = false;
            grid.Settings.ShowHeaderFilterBlankItems = false;
            grid.Settings.ShowHeaderFilterButton = false;            
            grid.Settings.ShowStatusBar = GridViewStatusBarMode.Visible;
            grid.Settings.ShowTitlePanel = false;                        
            // This overrides the earlier true value, so clicking a row does not select it.
            grid.SettingsBehavior.AllowSelectByRowClick = false;

            

            foreach (GridViewColumn col in grid.Columns)
            {                                
                col.Visible = false;
            }
        }


    }
}
