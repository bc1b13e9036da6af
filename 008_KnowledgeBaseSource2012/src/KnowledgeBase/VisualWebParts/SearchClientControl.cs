using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using DevExpress.Web.ASPxEditors;
using DevExpress.Web.ASPxGridView;
using HarePoint.KnowledgeBase.Data;
using HarePoint.KnowledgeBase.DevExpressUtils;
using HarePoint.KnowledgeBase.DevExpressUtils.Templates;
using HarePoint.KnowledgeBase.Ribbon;
using HarePoint.KnowledgeBase.Search;
using HarePoint.KnowledgeBase.Utils;

namespace HarePoint.KnowledgeBase.WebControls
{
    /// <summary>
    /// Searches the articles with the Knowledge Base's query string (words, "phrases", AND, OR, NOT, tag=, title=,
    /// category=) and lists those found.
    /// </summary>
    public class SearchClientControl : ArticlesListControlBase
    {
        private ASPxTextBox textQuery;
        private ASPxGridView grid;
        private Label message;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            this.ID = "articleSearch";
        }

        protected override void CreateChildControls()
        {
            textQuery = new ASPxTextBox { ID = "textQuery", Width = Unit.Percentage(60) };
            ASPxButton buttonSearch = DevExpressControlCreator.CreateButton("buttonSearch", "Search", "Search the articles");
            buttonSearch.Click += buttonSearch_Click;
            message = new Label { ID = "message" };
            grid = new ASPxGridView { ID = "grid", KeyFieldName = "ListItemId", Width = Unit.Percentage(100) };
            grid.Templates.DataRow = new GridViewEmptyDataRowTemplate();
            grid.Templates.PreviewRow = new GridViewArticlesPreviewRowTemplate();
            grid.Settings.ShowPreview = true;
            grid.Settings.ShowColumnHeaders = false;
            grid.Visible = false;
            grid.DataBinding += grid_DataBinding;

            Controls.Add(textQuery);
            Controls.Add(buttonSearch);
            Controls.Add(new LiteralControl("<br />"));
            Controls.Add(message);
            Controls.Add(grid);
        }

        private void buttonSearch_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(textQuery.Text))
            {
                message.Text = "Enter the words to search for.";
                return;
            }

            ViewState["SearchQuery"] = textQuery.Text;
            HKBArticleInfoCollection found = (HKBArticleInfoCollection)new ArticleSearcher(LocalConfig).SearchItems(KbWeb, textQuery.Text);
            message.Text = string.Format("{0} articles found.", found.Count);
            grid.DataSource = found;
            grid.DataBind();
            grid.Visible = found.Count > 0;
        }

        private void grid_DataBinding(object sender, EventArgs e)
        {
            string query = ViewState["SearchQuery"] as string;
            if (grid.DataSource == null && !string.IsNullOrWhiteSpace(query))
                grid.DataSource = new ArticleSearcher(LocalConfig).SearchItems(KbWeb, query);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            HKBRibbon ribbon = new HKBRibbon(KbWeb, LocalConfig, -1);
            ribbon.Add(Page);
        }
    }
}
