/*
 * Shows an article's comments and, for users allowed to comment, a form to post a comment with a
 * 1-to-5 rating. CreateChildControls builds the optional round panel with a text box, a rating
 * control and a post button. It then fills a table from HKBComment items whose ArticleId lookup
 * matches this article. Posting runs AddRatingAndComment, which reopens the site under elevated
 * privileges, adds the comment item and updates the article's running rating totals in
 * HKBStatistics. The response then ends with a script that reloads the page.
 */
using System;
using System.Linq;
using System.Web.UI.HtmlControls;
using DevExpress.Web.ASPxRatingControl;
using DevExpress.Web.ASPxEditors;
using DevExpress.Web.ASPxRoundPanel;
using System.Web.UI.WebControls;
using System.Web.UI;
using Microsoft.SharePoint;
using HarePoint.KnowledgeBase.DevExpressUtils;
using HarePoint.KnowledgeBase.Utils;
using HarePoint.KnowledgeBase.Extensions;
using System.Web;
using Microsoft.SharePoint.Utilities;

namespace HarePoint.KnowledgeBase.WebControls
{
    public class ArticleCommentsClientControl : ArticleControlBase
    {
        #region private vars

        /// <summary>
        /// Created only when the user may comment, in the same branch as the post button whose
        /// handler reads them.
        /// </summary>
        private ASPxRatingControl ratingControl;
        TextBox textComment;

        #endregion private vars

        #region method CreateChildControls

        protected override void CreateChildControls()
        {
            HtmlGenericControl divComments = new HtmlGenericControl("div");
            divComments.Style.Add(HtmlTextWriterStyle.PaddingBottom, "8px");

            HtmlGenericControl divAddComment = new HtmlGenericControl("div");
            divAddComment.Style.Add(HtmlTextWriterStyle.Padding, "8px");
            // Without comment permission the form is skipped and only the comment list is
            // rendered.
            bool editPermission = LocalConfig.CanCurrentUserCommentArticles(SPContext.Current);
            if (editPermission)
            {
                ASPxRoundPanel panel = new ASPxRoundPanel();
                panel.ID = panel.ClientInstanceName = "roundPanelComments";
                panel.HeaderText = ResourceUtils.GetLocalizedString("StrAddComment");
                panel.HeaderImage.Url = "/_layouts" + Globals.NewHivePrefix + "/images/HarePoint/KnowledgeBase/Comment32x32.png";
                panel.HeaderStyle.VerticalAlign = VerticalAlign.Middle;
                panel.HeaderStyle.HorizontalAlign = HorizontalAlign.Center;
                panel.HeaderStyle.Font.Bold = true;
                panel.HeaderStyle.Font.Size = new FontUnit(14);
                panel.HeaderStyle.ForeColor = System.Drawing.Color.SteelBlue;
                panel.Width = new Unit("450px");
                panel.Style.Add(HtmlTextWriterStyle.PaddingTop, "8px");
                panel.Style.Add(HtmlTextWriterStyle.PaddingBottom, "8px");
                panel.Controls.Add(divAddComment);

                textComment = new TextBox();
                textComment.ID = "textComment";
                textComment.Width = new Unit("100%");
                divAddComment.Controls.Add(textComment);

                ratingControl = new ASPxRatingControl();
                ratingControl.ID = ratingControl.ClientInstanceName = "ratingControlComments";
                ratingControl.ItemCount = 5;
                ratingControl.ReadOnly = false;
                // Zero means no rating chosen; AddRating ignores values outside 1 to ItemCount, so
                // a comment can be posted without a rating.
                ratingControl.Value = 0;
                ratingControl.ToolTip = string.Format(ResourceUtils.GetLocalizedString("StrRateArticleTooltip"));
                divAddComment.Controls.Add(ratingControl);

                ASPxButton button = DevExpressControlCreator.CreateButton("buttonPost",
                    ResourceUtils.GetLocalizedString("StrPostComment"), ResourceUtils.GetLocalizedString("StrPostCommentDesc"));
                // The postback runs btnPost_Click; the controls are recreated with the same IDs on
                // that postback, which is what lets their posted values and the click be restored.
                button.AutoPostBack = true;
                button.Click += new EventHandler(btnPost_Click);
                divAddComment.Controls.Add(button);

                divComments.Controls.Add(panel);
            }

            HtmlGenericControl divCommentList = new HtmlGenericControl("div");
            divCommentList.Style.Add(HtmlTextWriterStyle.Padding, "8px");
            
            HtmlTable commentTable = new HtmlTable();
            // LoadComments runs while child controls are created, before any click handler, so a
            // just-posted comment is missing from this list until the reload in btnPost_Click.
            LoadComments(commentTable);

            divCommentList.Controls.Add(commentTable);
            divComments.Controls.Add(divCommentList);
            Controls.Add(divComments); 
        }

        void btnPost_Click(object sender, EventArgs e)
        {
            AddRatingAndComment();
            // The script navigates to the same URL as a fresh GET, so the list is rebuilt with the
            // new comment and a browser refresh does not repost the form. Response.End stops the
            // rest of the page lifecycle after the script is flushed.
            Context.Response.Write("<script type='text/javascript'>window.location.href=window.location.href;</script>");
            Context.Response.Flush();
            Context.Response.End();
        }

        #endregion method CreateChildControls

        #region method OnInit

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
        }

        #endregion method OnInit

        #region method LoadComments

        /// <summary>
        /// Adds a header row and then one row per comment, oldest first, since the CAML OrderBy on
        /// Created has no Ascending attribute. With no matching comments the table stays empty and
        /// no header is added.
        /// </summary>
        private void LoadComments(HtmlTable table)
        {
            SPList commentList = KbWeb.TryGetList("Lists/HKBComment");
            SPQuery query = new SPQuery();
            // Matches on the lookup ID of ArticleId, so the numeric ArticleId is inserted directly
            // into the CAML.
            string queryString =
                "<OrderBy>" +
                "<FieldRef Name='Created'/>" +
                "</OrderBy>" +

                "<Where>" +
                    "<Eq>" +
                        "<FieldRef Name='ArticleId' LookupId='TRUE'/>" +
                        "<Value Type='Lookup'>" + ArticleId + "</Value>" +
                    "</Eq>" +
                "</Where>";
            query.Query = queryString;
            SPListItemCollection items = commentList.GetItems(query);
            if (items.Count > 0)
            {
                HtmlTableRow commentRowHeader = new HtmlTableRow();
                HtmlTableCell commentCellHeader = new HtmlTableCell();
                commentCellHeader.Controls.Add(new LiteralControl(string.Format("<h1>{0}</h1>", ResourceUtils.GetLocalizedString("StrCommentsHeader"))));
                commentRowHeader.Cells.Add(commentCellHeader);
                table.Rows.Add(commentRowHeader);
            }
            else
                return;

            foreach (SPListItem item in items)
            {
                // Author holds the stored user field text, which SPFieldUserValue parses to get
                // the display name in LookupValue.
                string authorString = item["Author"].ToString();
                SPFieldUserValue author = new SPFieldUserValue(KbWeb, authorString);

                HtmlTableRow commentRow = new HtmlTableRow();
                HtmlTableCell commentCell = new HtmlTableCell();
                // Row 0 holds the icon and the title; cell (1,1) puts author and creation time
                // under the title.
                HtmlTable titleTable = WebControlUtils.CreateTable(new int[] { 2, 2 });
                commentCell.Controls.Add(titleTable);
                commentRow.Cells.Add(commentCell);

                WebControlUtils.GetTableCell(titleTable, 0, 0).Controls.Add(new LiteralControl("<img src=\"/_layouts" + Globals.NewHivePrefix + "/images/HarePoint/KnowledgeBase/Comment16x16.png\" alt=\"comment\" height=\"16\" width=\"16\">"));
                WebControlUtils.GetTableCell(titleTable, 0, 0).Width = "18px";
                WebControlUtils.GetTableCell(titleTable, 0, 1).Controls.Add(new LiteralControl(string.Format("<h3>{0}</h3>",
                    HttpUtility.HtmlEncode(item["Title"].ToString()))));

                WebControlUtils.GetTableCell(titleTable, 1, 1).Controls.Add(new LiteralControl(string.Format("{0} ({1})",
                    author.LookupValue,
                    item["Created"].ToString())));

                table.Rows.Add(commentRow);
            }
        }

        #endregion method LoadComments

        #region method AddRatingAndComment
        private void AddRatingAndComment()
        {
            // The user is captured before elevation so the comment and rating are attributed to
            // them even though the writes run with elevated rights.
            SPUser user = KbWeb.CurrentUser;

            SPSecurity.CodeToRunElevated work = delegate()
            {
                try
                {
                    // An SPSite and SPWeb opened inside the delegate carry the elevated identity,
                    // unlike the existing KbWeb objects; both are disposed by the using blocks.
                    using (SPSite site = new SPSite(KbWeb.Site.ID))
                    {
                        using (SPWeb elevatedWeb = site.OpenWeb(KbWeb.ID))
                        {
                            AddComment(elevatedWeb, user, textComment.Text);
                            AddRating(elevatedWeb, user, Convert.ToDouble(ratingControl.Value));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures from either write are logged here and not rethrown, so the page
                    // still reloads; if AddComment throws, AddRating is not attempted.
                    Diagnostics.HKBLog.WriteException(ex, "Unable to add command/rating info");
                }
            };
            SPSecurity.RunWithElevatedPrivileges(work);
        }

        /// <summary>
        /// Empty text posts nothing. The text is HTML-encoded before storage and saved with the
        /// user and article ID; AllowUnsafeUpdates is turned on for the update and then set back to
        /// its previous value.
        /// </summary>
        private void AddComment(SPWeb kbWeb, SPUser user, string comment)
        {
            if (string.IsNullOrEmpty(comment))
            {
                return;
            }

            comment = HttpUtility.HtmlEncode(comment);

            try
            {
                bool isUpdated = kbWeb.AllowUnsafeUpdates;
                kbWeb.AllowUnsafeUpdates = true;

                SPList ratingList = kbWeb.TryGetList("Lists/HKBComment");
                SPListItem ratingItem;
                ratingItem = ratingList.AddItem();

                ratingItem["Author"] = user;
                ratingItem["Title"] = comment;
                ratingItem["ArticleId"] = ArticleId;
                ratingItem.Update();

                kbWeb.AllowUnsafeUpdates = isUpdated;
            }
            catch (Exception ex)
            {
                Diagnostics.HKBLog.WriteException(ex, "Unable to add comment");
                // Rethrown so the handler in AddRatingAndComment sees the failure and skips the
                // rating.
                throw;
            }
        }

        /// <summary>
        /// Keeps one statistics item per article with running totals. Example: a stored TotalRating
        /// of 12 and NumberOfRating of 3, plus a new rating of 5, give 4 ratings, a total of 17 and
        /// an AverageRating of 4.25. A first rating creates the item with ViewCount 0, so count is
        /// 1 and total and average both equal the rating.
        /// </summary>
        private void AddRating(SPWeb kbWeb, SPUser user, double ratingValue)
        {
            if (!(ratingValue > 0 && ratingValue <= ratingControl.ItemCount))
            {
                return;
            }

            try
            {
                SPList statList = kbWeb.TryGetList("Lists/HKBStatistics");

                bool isUpdated = kbWeb.AllowUnsafeUpdates;
                kbWeb.AllowUnsafeUpdates = true;
                SPQuery query = new SPQuery();
                string queryString =
                    "<Where>" +
                        "<Eq>" +
                            "<FieldRef Name='ArticleId' LookupId='TRUE'/>" +
                            "<Value Type='Lookup'>" + ArticleId + "</Value>" +
                        "</Eq>" +
                    "</Where>";
                query.Query = queryString;
                SPListItemCollection items = statList.GetItems(query);
                SPListItem statItem = null;

                int numberOfRating = 0;
                double totalRating = 0, averageRating = 0;
                if (items.Count == 0)
                {
                    statItem = statList.AddItem();
                    statItem["Title"] = ArticleId.ToString();
                    statItem["ArticleId"] = ArticleId;
                    statItem["ViewCount"] = 0;
                }
                else
                {
                    // When several items match, only the first is updated.
                    statItem = items[0];

                    // ReSharper disable PossibleInvalidCastExceptionInForeachLoop
                    if (statItem["TotalRating"] != null)
                        totalRating = (double)statItem["TotalRating"];
                    // NumberOfRating is read back as a double and narrowed to int.
                    if (statItem["NumberOfRating"] != null)
                        numberOfRating = (int)(double)statItem["NumberOfRating"];
                    // ReSharper restore PossibleInvalidCastExceptionInForeachLoop
                }

                //Calculating number and total of all ratings
                numberOfRating++;
                totalRating += ratingValue;

                averageRating = totalRating / numberOfRating;

                statItem["TotalRating"] = totalRating;
                statItem["NumberOfRating"] = numberOfRating;
                statItem["AverageRating"] = averageRating;
                statItem.Update();

                kbWeb.AllowUnsafeUpdates = isUpdated;
            }
            catch (Exception ex)
            {
                Diagnostics.HKBLog.WriteException(ex, "Unable to add rating info");
                throw;
            }
        }

        #endregion method AddRatingAndComment
    }
}
