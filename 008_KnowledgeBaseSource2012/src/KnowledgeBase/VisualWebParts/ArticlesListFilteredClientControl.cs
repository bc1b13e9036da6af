/*
 * Renders a rounded panel listing up to five knowledge base articles, chosen by Mode as top rated,
 * most viewed or recently added. CreateChildControls builds a two-entry outer table and calls one
 * fill method. That method nests a three-cell-per-row table in the outer table's row 1, column 0.
 * Each fill method queries SharePoint for up to 100 rows sorted descending and skips rows lacking
 * a usable title, URL or date. It writes an icon, a link and a detail label per row until five
 * rows are filled. The outer table is then wrapped in a DevExpress round panel with a localized
 * header and an icon.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using HarePoint.KnowledgeBase.Diagnostics;
using HarePoint.KnowledgeBase.DevExpressUtils;
using HarePoint.KnowledgeBase.Extensions;
using HarePoint.KnowledgeBase.Utils;
using Microsoft.SharePoint;
using DevExpress.Web.ASPxRoundPanel;

namespace HarePoint.KnowledgeBase.WebControls
{
    /// <summary>
    /// Mode is read in CreateChildControls both to pick the query and to name the panel. With a
    /// value outside the three enum members, no rows are filled and the panel header stays unset.
    /// </summary>
    public class ArticlesListFilteredClientControl : ArticlesListControlBase
    {
        /// <summary>
        /// TopRated is 0, so a control whose Mode is never set lists top rated articles.
        /// </summary>
        public enum ArticlesListFilteredMode
        {
            TopRated = 0,
            MostViewed,
            RecentlyAdded
        }

        public ArticlesListFilteredMode Mode { get; set; }

        protected override void CreateChildControls()
        {
            // Upper bound on listed rows. Each fill method also uses it as the size of the nested
            // table's row array.
            const int articlesCount = 5;
            // Two one-cell rows. Every fill method puts its nested table into row 1, column 0,
            // leaving row 0 empty.
            var table = WebControlUtils.CreateTable(new[] { 1, 1 });
            table.Width = "100%";

            // Only the query and fill step is guarded. A failure is logged with the mode name and
            // rethrown, so the panel is never added.
            try
            {
                if (Mode == ArticlesListFilteredMode.TopRated)
                {
                    GetTopRatedArticles(articlesCount, table);
                }
                else if (Mode == ArticlesListFilteredMode.MostViewed)
                {
                    GetMostViewedArticles(articlesCount, table);
                }
                else if (Mode == ArticlesListFilteredMode.RecentlyAdded)
                {
                    GetRecentlyAddedArticles(articlesCount, table);
                }
            }
            catch (Exception ex)
            {
                HKBLog.WriteException(ex, "Unable to get {0} articles", Mode);
                // A bare throw keeps the original stack trace of the SharePoint or lookup failure.
                throw;
            }

            table.CellSpacing = 2;

            var panel = new ASPxRoundPanel();
            // The enum name is appended, for example "roundPanelMostViewed", so controls with
            // different modes on one page get distinct IDs and client names.
            panel.ID = panel.ClientInstanceName = "roundPanel" + Mode;

            // Each mode gets its own localized header text but the same 32x32 article icon.
            if (Mode == ArticlesListFilteredMode.TopRated)
            {                
                panel.HeaderText = ResourceUtils.GetLocalizedString("StrTopRatedArticles");
                panel.HeaderImage.Url = "/_layouts" + Globals.NewHivePrefix + "/images/HarePoint/KnowledgeBase/Article32x32.png";
            }
            else if (Mode == ArticlesListFilteredMode.MostViewed)
            {
                panel.HeaderText = ResourceUtils.GetLocalizedString("StrMostViewedArticles");
                panel.HeaderImage.Url = "/_layouts" + Globals.NewHivePrefix + "/images/HarePoint/KnowledgeBase/Article32x32.png";
            }
            else if (Mode == ArticlesListFilteredMode.RecentlyAdded)
            {
                panel.HeaderText = ResourceUtils.GetLocalizedString("StrRecentlyAddedArticles");
                panel.HeaderImage.Url = "/_layouts" + Globals.NewHivePrefix + "/images/HarePoint/KnowledgeBase/Article32x32.png";
            }

            panel.HeaderStyle.VerticalAlign = VerticalAlign.Middle;
            panel.HeaderStyle.HorizontalAlign = HorizontalAlign.Center;
            panel.HeaderStyle.Font.Bold = true;
            panel.HeaderStyle.Font.Size = new FontUnit(14);
            panel.HeaderStyle.ForeColor = Color.SteelBlue;
            panel.Width = new Unit("90%");
            panel.Style.Add(HtmlTextWriterStyle.PaddingBottom, "8px");
            panel.Style.Add(HtmlTextWriterStyle.PaddingLeft, "8px");
            panel.Style.Add(HtmlTextWriterStyle.PaddingRight, "8px");

            // Nesting order is outer table inside the round panel, inside a div, which is the
            // control's only child added here.
            panel.Controls.Add(table);
            var root = new HtmlGenericControl("div");
            root.Controls.Add(panel);
            Controls.Add(root);
        }

        /// <summary>
        /// Lists articles by their statistics row's AverageRating, highest first. It reads the
        /// statistics list with a left join to the article list, so title and ID come from the
        /// article each statistics row points to.
        /// </summary>
        private void GetTopRatedArticles(int count, HtmlTable tableRoot)
        {
            // One entry per nested-table row, each 3, matching the icon, link and label cells
            // addressed below as columns 0 to 2.
            var columns = new int[count];
            for (int i = 0; i < columns.Length; i++)
            {
                columns[i] = 3;
            }

            var table = WebControlUtils.CreateTable(columns);
            table.Width = "100%";
            WebControlUtils.GetTableCell(tableRoot, 1, 0).Controls.Add(table);

            SPWeb web = KbWeb;
            var statList = web.TryGetList("Lists/HKBStatistics");

            var query = new SPQuery();
            string q = string.Format(@"<OrderBy><FieldRef Name='{0}' Ascending='FALSE' /></OrderBy>", "AverageRating");
            query.Query = q;
            // Fetches up to 100 rows although only count are shown, leaving room for rows skipped
            // later for lacking a title or URL.
            query.RowLimit = (uint)100;
            // Joins the statistics row's ArticleId lookup to the article list's ID. The ListAlias
            // is then reused as List in the projected fields.
            query.Joins = string.Format(@"
<Join Type='LEFT' ListAlias='{0}'>
    <Eq>
        <FieldRef Name='{1}' RefType='ID' />
        <FieldRef List='{0}' Name='ID' />
    </Eq>
 </Join>
", "Lists/HKBArticle", "ArticleId");

            // Exposes the joined article's Title and ID as lookup-typed fields named
            // ArticleArticleTitle and ArticleArticleID. These names are read from each result item
            // below.
            query.ProjectedFields = string.Format(@"
<Field 
    Name='ArticleArticleTitle' 
    Type='Lookup' 
    List='{0}' 
    ShowField='{1}' />
<Field 
    Name='ArticleArticleID' 
    Type='Lookup' 
    List='{0}' 
    ShowField='ID' />
", "Lists/HKBArticle",
                "Title");

            query.ViewFields = string.Format(@"
<FieldRef Name='ArticleArticleTitle' />
<FieldRef Name='ArticleArticleID' />
<FieldRef Name='{0}' />
<FieldRef Name='{1}' />
",
                "AverageRating",
                "NumberOfRating");

            var res = statList.GetItems(query);

            // Starts at -1 so the first row is 0. A skipped row decrements it again, so the next
            // usable row reuses the slot. Example: A usable, B untitled, C usable puts A in row 0
            // and C in row 1.
            int currentArticle = -1;
            foreach (SPListItem i in res)
            {
                currentArticle++;
                // After row count-1 is filled, the next item raises the counter to count and the
                // loop stops.
                if (currentArticle >= count)
                {
                    break;
                }

                var articleTitle = string.Empty;
                object articleTitleLookupObject = i["ArticleArticleTitle"];
                object articleIdLookupObject = i["ArticleArticleID"];

                string url = string.Empty;

                // With no joined article ID, both url and title stay empty and the item is skipped
                // below.
                if (articleIdLookupObject != null)
                {
                    // The projected ID field is a lookup value, so its LookupValue is the article
                    // ID as text. That text is used both for the URL and for the numeric title
                    // lookup.
                    var articleIdLookup = new SPFieldLookupValue(articleIdLookupObject.ToString());
                    url = UrlUtils.CreateArticleUrl(Page, KbWeb, articleIdLookup.LookupValue, InWebPart);

                    int articleId;
                    // The moderation-aware title is preferred. The projected plain title is used
                    // only when the ID text is not an integer.
                    if (int.TryParse(articleIdLookup.LookupValue, out articleId))
                    {
                        articleTitle = Data.HKBArticleInfoCollection.GetArticleTitleWithModerationStatus(ArticlesList, articleId);
                    }
                    else if (articleTitleLookupObject != null)
                    {
                        var articleTitleLookup = new SPFieldLookupValue(articleTitleLookupObject.ToString());
                        articleTitle = articleTitleLookup.LookupValue;
                    }
                }

                if (string.IsNullOrEmpty(articleTitle) || string.IsNullOrEmpty(url))
                {
                    currentArticle--;
                    continue;
                }

                // The URL is attribute-encoded and the title HTML-encoded before both go into a
                // raw LiteralControl.
                var link = string.Format("<a href=\"{0}\">{1}</a>", HttpUtility.HtmlAttributeEncode(url), HttpUtility.HtmlEncode(articleTitle));

                object ratingObject = i["AverageRating"];
                var rating = 0.0;
                // Any value that is not a double, including a missing one, counts as 0.
                if (ratingObject != null && ratingObject is double)
                {
                    rating = (double)ratingObject;
                }

                object votesObject = i["NumberOfRating"];
                var votes = 0.0;
                if (votesObject != null && votesObject is double)
                {
                    votes = (double)votesObject;
                }
                
                WebControlUtils.GetTableCell(table, currentArticle, 0).Controls.Add(new LiteralControl("<img src=\"/_layouts" + Globals.NewHivePrefix + "/images/HarePoint/KnowledgeBase/Article16x16.png\" alt=\"article\" height=\"16\" width=\"16\">"));
                WebControlUtils.GetTableCell(table, currentArticle, 1).Controls.Add(new LiteralControl(link));
                // The rating shows one decimal and votes are truncated to int. For example, 3.67
                // and 12.0 give "Rating: 3.7/5 from 12 Votes."
                WebControlUtils.GetTableCell(table, currentArticle, 2).Controls.Add(DevExpressControlCreator.CreateLabel(string.Format("Rating: {0:0.0}/5 from {1} Votes.", rating, (int)votes)));

                // set width
                WebControlUtils.GetTableCell(table, currentArticle, 0).Width = "5%";
                // The three cells split the row 5/60/35 percent.
                WebControlUtils.GetTableCell(table, currentArticle, 1).Width = "60%";
                WebControlUtils.GetTableCell(table, currentArticle, 2).Width = "35%";

                // set style
                WebControlUtils.GetTableCell(table, currentArticle, 2).Style.Add(
                    HtmlTextWriterStyle.TextOverflow, "ellipsis");
                // Together with ellipsis and nowrap, this keeps the detail label on one line and
                // cuts overflow with "…".
                WebControlUtils.GetTableCell(table, currentArticle, 2).Style.Add(
                    HtmlTextWriterStyle.Overflow, "hidden");
                WebControlUtils.GetTableCell(table, currentArticle, 2).Style.Add(
                    HtmlTextWriterStyle.WhiteSpace, "nowrap");
                WebControlUtils.GetTableCell(table, currentArticle, 2).Style.Add(
                    HtmlTextWriterStyle.TextAlign, "left");
            }
        }

        /// <summary>
        /// Same layout and row-counting scheme as the top rated list, but sorted by the statistics
        /// row's ViewCount. The joined article's Created value is also projected for the "since"
        /// text.
        /// </summary>
        private void GetMostViewedArticles(int count, HtmlTable tableRoot)
        {
            var columns = new int[count];
            for (int i = 0; i < columns.Length; i++)
            {
                columns[i] = 3;
            }

            var table = WebControlUtils.CreateTable(columns);
            table.Width = "100%";
            WebControlUtils.GetTableCell(tableRoot, 1, 0).Controls.Add(table);

            SPWeb web = KbWeb;
            var statList = web.TryGetList("Lists/HKBStatistics");

            var query = new SPQuery();
            string q = string.Format(@"<OrderBy><FieldRef Name='{0}' Ascending='FALSE' /></OrderBy>", "ViewCount");
            query.Query = q;
            query.RowLimit = (uint)100;
            query.Joins = string.Format(@"
<Join Type='LEFT' ListAlias='{0}'>
    <Eq>
        <FieldRef Name='{1}' RefType='ID' />
        <FieldRef List='{0}' Name='ID' />
    </Eq>
 </Join>
", "Lists/HKBArticle", "ArticleId");

            // The third projected field carries the article's Created value as a lookup, read
            // below as ArticleArticleCreated.
            query.ProjectedFields = string.Format(@"
<Field 
    Name='ArticleArticleTitle' 
    Type='Lookup' 
    List='{0}' 
    ShowField='{1}' />
<Field 
    Name='ArticleArticleID' 
    Type='Lookup' 
    List='{0}' 
    ShowField='ID' />
<Field 
    Name='ArticleArticleCreated' 
    Type='Lookup' 
    List='{0}' 
    ShowField='{2}' />
",
                "Lists/HKBArticle",
                "Title",
                "Created");

            query.ViewFields = string.Format(@"
<FieldRef Name='ArticleArticleTitle' />
<FieldRef Name='ArticleArticleID' />
<FieldRef Name='ArticleArticleCreated' />
<FieldRef Name='{0}' />
",
                "ViewCount");

            var res = statList.GetItems(query);

            // Same slot reuse as in the top rated list: skipped rows decrement the counter so
            // table rows stay contiguous.
            int currentArticle = -1;
            foreach (SPListItem i in res)
            {
                currentArticle++;
                if (currentArticle >= count)
                {
                    break;
                }

                var articleTitle = string.Empty;
                object articleTitleLookupObject = i["ArticleArticleTitle"];
                object articleIdLookupObject = i["ArticleArticleID"];
                object createdLookupObject = i["ArticleArticleCreated"];

                string link = string.Empty;
                string url = string.Empty;
                string created = string.Empty;

                if (articleIdLookupObject != null)
                {
                    var articleIdLookup = new SPFieldLookupValue(articleIdLookupObject.ToString());
                    url = UrlUtils.CreateArticleUrl(Page, KbWeb, articleIdLookup.LookupValue, InWebPart);

                    int articleId;
                    if (int.TryParse(articleIdLookup.LookupValue, out articleId))
                    {
                        articleTitle = Data.HKBArticleInfoCollection.GetArticleTitleWithModerationStatus(ArticlesList, articleId);
                    }
                    else if (articleTitleLookupObject != null)
                    {
                        var articleTitleLookup = new SPFieldLookupValue(articleTitleLookupObject.ToString());
                        articleTitle = articleTitleLookup.LookupValue;
                    }                   
                }

                // The created text is the lookup's display value. If DateTime.Parse rejects it,
                // the raw text is kept instead of the short date.
                if (createdLookupObject != null)
                {
                    var createdLookup = new SPFieldLookupValue(createdLookupObject.ToString());
                    created = createdLookup.LookupValue;
                    try
                    {
                        // ToShortDateString follows the current thread culture.
                        created = DateTime.Parse(created).ToShortDateString();
                    }
                    catch
                    {
                        // ignored
                    }
                }

                // Only title and URL decide skipping. A missing Created value still shows the row,
                // with an empty date after "since".
                if (string.IsNullOrEmpty(articleTitle) || string.IsNullOrEmpty(url))
                {
                    currentArticle--;
                    continue;
                }

                link = string.Format("<a href=\"{0}\">{1}</a>", HttpUtility.HtmlAttributeEncode(url), HttpUtility.HtmlEncode(articleTitle));

                object viewsObject = i["ViewCount"];
                var views = 0.0;
                // A ViewCount that is not a double shows as 0. A whole double such as 42.0 prints
                // as "42".
                if (viewsObject != null && viewsObject is double)
                {
                    views = (double)viewsObject;
                }

                WebControlUtils.GetTableCell(table, currentArticle, 0).Controls.Add(new LiteralControl("<img src=\"/_layouts" + Globals.NewHivePrefix + "/images/HarePoint/KnowledgeBase/Article16x16.png\" alt=\"article\" height=\"16\" width=\"16\">"));
                WebControlUtils.GetTableCell(table, currentArticle, 1).Controls.Add(new LiteralControl(link));
                WebControlUtils.GetTableCell(table, currentArticle, 2).Controls.Add(DevExpressControlCreator.CreateLabel(string.Format("Viewed {0} times since {1}.", views, created)));

                // set width
                WebControlUtils.GetTableCell(table, currentArticle, 0).Width = "5%";
                WebControlUtils.GetTableCell(table, currentArticle, 1).Width = "60%";
                WebControlUtils.GetTableCell(table, currentArticle, 2).Width = "35%";

                // set style
                WebControlUtils.GetTableCell(table, currentArticle, 2).Style.Add(
                    HtmlTextWriterStyle.TextOverflow, "ellipsis");
                WebControlUtils.GetTableCell(table, currentArticle, 2).Style.Add(
                    HtmlTextWriterStyle.Overflow, "hidden");
                WebControlUtils.GetTableCell(table, currentArticle, 2).Style.Add(
                    HtmlTextWriterStyle.WhiteSpace, "nowrap");
                WebControlUtils.GetTableCell(table, currentArticle, 2).Style.Add(
                    HtmlTextWriterStyle.TextAlign, "left");
            }
        }

        /// <summary>
        /// Reads the article list directly, newest Created first, without the statistics join.
        /// Title and URL come from each article item itself.
        /// </summary>
        private void GetRecentlyAddedArticles(int count, HtmlTable tableRoot)
        {
            var columns = new int[count];
            for (int i = 0; i < columns.Length; i++)
            {
                columns[i] = 3;
            }

            var table = WebControlUtils.CreateTable(columns);
            table.Width = "100%";
            WebControlUtils.GetTableCell(tableRoot, 1, 0).Controls.Add(table);

            var web = KbWeb;
            var list = web.TryGetList("Lists/HKBArticle");

            var query = new SPQuery
                        {
                            Query = string.Format(@"<OrderBy><FieldRef Name='{0}' Ascending='FALSE' /></OrderBy>", "Created"),
                            RowLimit = (uint)100
                        };

            var res = list.GetItems(query);
            
            int currentArticle = -1;
            foreach (SPListItem i in res)
            {
                currentArticle++;
                if (currentArticle >= count)
                {
                    break;
                }

                var title = string.Empty;
                var url = string.Empty;

                // The URL is built from the item ID and is always set here, so only the title is
                // checked before use.
                title = Data.HKBArticleInfoCollection.GetArticleTitleWithModerationStatus(i);
                url = UrlUtils.CreateArticleUrl(Page, KbWeb, i.ID, InWebPart);

                if (string.IsNullOrEmpty(title))
                {
                    currentArticle--;
                    continue;
                }

                var link = string.Format("<a href=\"{0}\">{1}</a>", HttpUtility.HtmlAttributeEncode(url), HttpUtility.HtmlEncode(title));

                object createdObject = i["Created"];

                DateTime created = DateTime.MinValue;
                // Created must be a DateTime. Otherwise MinValue remains and acts as a marker that
                // skips the row at the next check.
                if (createdObject != null && createdObject is DateTime)
                {
                    created = (DateTime)createdObject;
                }

                if (created == DateTime.MinValue)
                {
                    currentArticle--;
                    continue;
                }
                
                WebControlUtils.GetTableCell(table, currentArticle, 0).Controls.Add(new LiteralControl("<img src=\"/_layouts" + Globals.NewHivePrefix + "/images/HarePoint/KnowledgeBase/Article16x16.png\" alt=\"article\" height=\"16\" width=\"16\">"));
                WebControlUtils.GetTableCell(table, currentArticle, 1).Controls.Add(new LiteralControl(link));
                // Date and time use the current culture's short formats.
                WebControlUtils.GetTableCell(table, currentArticle, 2).Controls.Add(DevExpressControlCreator.CreateLabel(string.Format("Added on {0} at {1}.", created.ToShortDateString(), created.ToShortTimeString())));

                // set width
                WebControlUtils.GetTableCell(table, currentArticle, 0).Width = "5%";
                WebControlUtils.GetTableCell(table, currentArticle, 1).Width = "60%";
                WebControlUtils.GetTableCell(table, currentArticle, 2).Width = "35%";

                // set style
                WebControlUtils.GetTableCell(table, currentArticle, 2).Style.Add(
                    HtmlTextWriterStyle.TextOverflow, "ellipsis");
                WebControlUtils.GetTableCell(table, currentArticle, 2).Style.Add(
                    HtmlTextWriterStyle.Overflow, "hidden");
                WebControlUtils.GetTableCell(table, currentArticle, 2).Style.Add(
                    HtmlTextWriterStyle.WhiteSpace, "nowrap");
                WebControlUtils.GetTableCell(table, currentArticle, 2).Style.Add(
                    HtmlTextWriterStyle.TextAlign, "left");
            }
        }
    }
}
