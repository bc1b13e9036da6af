/*
 * Builds the page for a single knowledge base article and handles the delete, approve and reject
 * actions posted back from it. CreateChildControls loads the list item and lays out nested HTML
 * tables holding the title, category link, tags, raw article HTML, an info panel, attachments and
 * comments. OnLoad reads the posted operation type and argument, changes the item, and then
 * redirects. OnPreRender adds the ribbon for the current article. GetCategoryUrl also stores the
 * category id, which the delete action uses to choose where to redirect.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using HarePoint.KnowledgeBase.Utils;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint;
using HarePoint.KnowledgeBase.DevExpressUtils;
using System.Web.UI.HtmlControls;
using HarePoint.KnowledgeBase.Data;
using HarePoint.KnowledgeBase.Diagnostics;

namespace HarePoint.KnowledgeBase.WebControls {
    /// <summary>
    /// Renders knowledge base article: content, attachments, comments.
    /// </summary>
    public class ArticleDetailsClientControl : ArticleControlBase {
        /// <summary>
        /// Holds the article body; its InnerHtml is filled from the ArticleContent field in
        /// CreateChildControls.
        /// </summary>
        private HtmlGenericControl html;
        private ArticleInfoClientControl articleInfo;
        /// <summary>
        /// Set only as a side effect of GetCategoryUrl; stays 0 if that has not run or the article
        /// has no category.
        /// </summary>
        private int categoryId;

        /// <summary>
        /// OnPreRender event. Add the ribbon to the web page.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPreRender(EventArgs e) {
            base.OnPreRender(e);

            // Built after base.OnPreRender, so it uses the same KbWeb, LocalConfig and ArticleId
            // the rest of the control read.
            var ribbon = new HarePoint.KnowledgeBase.Ribbon.HKBRibbon(this.KbWeb, this.LocalConfig, this.ArticleId);
            ribbon.Add(Page);
        }

        /// <summary>
        /// Render child controls.
        /// </summary>
        protected override void CreateChildControls() {
            base.CreateChildControls();

            SPListItem item = null;
            try {
                // Any lookup failure, such as an id missing from the list, is logged and leaves
                // item null instead of breaking the page.
                item = ArticlesList.GetItemById(this.ArticleId);
            } catch (Exception exc) {
                HarePoint.KnowledgeBase.Diagnostics.HKBLog.WriteException(exc, "Unable to get article item id");
            }

            // Without an item, only a label is rendered; none of the tables, child controls or the
            // category id are created.
            if (item == null) {
                this.Controls.Add(DevExpressControlCreator.CreateLabel("Unknown article"));
                return;
            }

            // main table : 
            // --------------------------------------------
            // | attachments table | info control
            // | comments
            //
            // attachments table:
            // Title
            // Category
            // Tags
            // Article content
            HtmlTable mainTable = WebControlUtils.CreateTable(new[] { 1, 1, 1, 1 });
            // One row with two cells: the title block goes in column 0 and the info panel in
            // column 1.
            HtmlTable topTable = WebControlUtils.CreateTable(new[] { 2 });
            // Rows 0 to 2 receive the title, category and tags; the fourth row stays empty.
            HtmlTable titleTable = WebControlUtils.CreateTable(new[] { 1, 1, 1, 1 });

            // articles attachments & title & tags: 
            WebControlUtils.GetTableCell(mainTable, 0, 0).Controls.Add(topTable);
            // Top-aligns the title and info row so a tall info panel does not push the title down.
            WebControlUtils.GetTableCell(mainTable, 0, 0).Style.Add(HtmlTextWriterStyle.VerticalAlign, "top");

            HtmlGenericControl titleCellContainer = new HtmlGenericControl("div");
            // Marks the block with the print class also used on the content div below.
            titleCellContainer.Attributes["class"] = "ml-print-tag";
            titleCellContainer.Style.Add(HtmlTextWriterStyle.Width, "100%");
            titleCellContainer.Controls.Add(titleTable);

            WebControlUtils.GetTableCell(topTable, 0, 0).Controls.Add(titleCellContainer);
            WebControlUtils.GetTableCell(topTable, 0, 0).Style.Add(HtmlTextWriterStyle.VerticalAlign, "top");

            // get article inforamtion
            articleInfo = new ArticleInfoClientControl();
            articleInfo.KbWeb = this.KbWeb;
            articleInfo.InWebPart = this.InWebPart;
            WebControlUtils.GetTableCell(topTable, 0, 1).Controls.Add(articleInfo);
            // Fixes the info column's width so the title cell takes the remaining space.
            WebControlUtils.GetTableCell(topTable, 0, 1).Width = "300px";

            // article title
            string articleTitle = HKBArticleInfoCollection.GetArticleTitleWithModerationStatus(item);
            // The title, which may include a moderation status, is HTML-encoded so any markup in
            // it shows as text.
            WebControlUtils.GetTableCell(titleTable, 0, 0).Controls.Add(new LiteralControl(string.Format("<h1>{0}</h1>", HttpUtility.HtmlEncode(articleTitle))));

            // category reference
            WebControlUtils.GetTableCell(titleTable, 1, 0).Controls.Add(new LiteralControl(ResourceUtils.GetLocalizedString("StrCategory") + ":&nbsp;" + GetCategoryUrl(item)));

            // Tag links come back already built as HTML and are joined directly onto the localized
            // label.
            WebControlUtils.GetTableCell(titleTable, 2, 0).Controls.Add(new LiteralControl(ResourceUtils.GetLocalizedString("StrTags") + ":&nbsp;" + GetTags(item)));

            //  article content
            html = new HtmlGenericControl();
            // An empty ArticleContent field gives an empty body instead of a
            // NullReferenceException.
            string innerHtml = item["ArticleContent"] == null ? string.Empty : item["ArticleContent"].ToString();
            // Assigned as markup, so stored HTML renders as formatting, unlike the encoded title.
            html.InnerHtml = innerHtml;
            HtmlGenericControl div = new HtmlGenericControl("div");
            div.Controls.Add(html);
            div.Attributes["class"] = "ml-print-tag";
            WebControlUtils.GetTableCell(mainTable, 1, 0).Controls.Add(div);

            // article attachments
            ArticleAttachmentsClientControl attachmentsControl = new ArticleAttachmentsClientControl();
            attachmentsControl.KbWeb = KbWeb;
            attachmentsControl.InWebPart = InWebPart;
            // Row 2 of the main table holds attachments and row 3 holds comments, both sharing
            // this control's KbWeb and InWebPart.
            WebControlUtils.GetTableCell(mainTable, 2, 0).Controls.Add(attachmentsControl);

            // article commnets
            ArticleCommentsClientControl commentsControl = new ArticleCommentsClientControl();
            commentsControl.KbWeb = KbWeb;
            commentsControl.InWebPart = InWebPart;
            WebControlUtils.GetTableCell(mainTable, 3, 0).Controls.Add(commentsControl);

            // add table with content to controls array
            this.Controls.Add(mainTable);
        }

        /// <summary>
        /// Page_Init event.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnInit(EventArgs e) {
            base.OnInit(e);
        }

        /// <summary>
        /// Raises the System.Web.UI.Control.Load event.
        /// </summary>
        /// <param name="e">The System.EventArgs object that contains the event data.</param>
        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            // Actions run only on postback; a normal GET just displays the article. An unknown
            // operation type does nothing.
            if (Page.IsPostBack) {
                // check operation type
                if (this.OperationType == "HkbDeleteArticle") {
                    DeleteSelectedArticle();
                } else if (this.OperationType == "HkbApproveArticle") {
                    ApproveSelectedArticle(true);
                } else if (this.OperationType == "HkbRejectArticle") {
                    ApproveSelectedArticle(false);
                }
            }
        }

        /// <summary>
        /// Delete article.
        /// </summary>
        private void DeleteSelectedArticle() {
            try {
                int articleId;
                // A non-numeric argument ends the action silently, with no change and no redirect.
                if (!int.TryParse(this.OperationArgument, out articleId)) {
                    return;
                }
                HKBArticleInfoCollection.DeleteArticle(this.KbWeb, this.ArticlesList, articleId);

                // Goes back to the article list of this.categoryId, which is 0 unless
                // GetCategoryUrl set it earlier in the request.
                string redirectUrl = UrlUtils.CreateArticlesUrl(this.Page, this.KbWeb, this.categoryId, this.InWebPart);
                string relativeUrl;
                string queryString;
                UrlUtils.SplitUrlToPathAndArgs(redirectUrl, out relativeUrl, out queryString);
                // The URL is split so that SPUtility.Redirect gets the path and the query string
                // as separate arguments.
                SPUtility.Redirect(relativeUrl, SPRedirectFlags.Default, this.Context, queryString);
            } catch (Exception exc) {
                // Errors are only logged; the user stays on the current page with no message
                // shown.
                HKBLog.WriteException(exc, "Unable to delete article");
            }
        }

        /// <summary>
        /// Approve article.
        /// </summary>
        /// <param name="approve">True when need approve false otherwise</param>
        private void ApproveSelectedArticle(bool approve) {
            try {
                int articleId;
                if (!int.TryParse(this.OperationArgument, out articleId)) {
                    return;
                }
                SPListItem item = this.ArticlesList.GetItemById(articleId);
                // ModerationInformation is null when the list has no content approval, so no
                // status is set and no update is made, but the redirect still happens.
                if (item.ModerationInformation != null) {
                    if (approve) {
                        item.ModerationInformation.Status = SPModerationStatusType.Approved;
                    } else {
                        // Rejecting sets Denied; the item is kept rather than deleted.
                        item.ModerationInformation.Status = SPModerationStatusType.Denied;
                    }

                    item.Update();
                }


                // Reloads the same article so the new moderation status is shown.
                string redirectUrl = UrlUtils.CreateArticleUrl(this.Page, this.KbWeb, articleId, new bool?(this.InWebPart));
                string relativeUrl;
                string queryString;
                UrlUtils.SplitUrlToPathAndArgs(redirectUrl, out relativeUrl, out queryString);
                SPUtility.Redirect(relativeUrl, SPRedirectFlags.Default, this.Context, queryString);
            } catch (Exception exc) {
                // The log message is chosen by the approve flag, so approve and reject failures
                // can be told apart.
                HKBLog.WriteException(exc, approve ? "Unable to approve article" : "Unable to reject article");
            }
        }

        /// <summary>
        /// Returns an anchor to the category's article list, or an empty string when
        /// ArticleCategory is null. The lookup text, for example "5;#Networking", gives LookupId 5
        /// for the URL and "Networking" as the encoded link text.
        /// </summary>
        private string GetCategoryUrl(SPListItem item) {
            string html = string.Empty;
            object categoryFieldValue = item["ArticleCategory"];
            if (categoryFieldValue != null) {
                SPFieldLookupValue lookup = new SPFieldLookupValue(categoryFieldValue.ToString());
                // Remembering the id here lets a later delete redirect to this category.
                categoryId = lookup.LookupId;
                string url = HarePoint.KnowledgeBase.Utils.UrlUtils.CreateArticlesUrl(this.Page, this.KbWeb, lookup.LookupId, this.InWebPart);
                string title = HttpUtility.HtmlEncode(lookup.LookupValue);
                html = string.Format("<a href=\"{0}\">{1}</a>", url, title);
            }

            return html;
        }

        /// <summary>
        /// Builds one link per tag from the ArticleTags field; with no tags the result is an empty
        /// string.
        /// </summary>
        private string GetTags(SPListItem articleItem) {
            HKBTagInfoCollection tags = HKBTagInfoCollection.LoadTags(articleItem, "ArticleTags");

            StringBuilder sb = new StringBuilder();

            foreach (HKBTagInfo tag in tags) {
                string url = HarePoint.KnowledgeBase.Utils.UrlUtils.CreateArticlesUrlByTag(this.Page, this.KbWeb, tag.Tag, this.InWebPart);
                // Each link is followed by "; ", so tags A and B give "<a>A</a>; <a>B</a>; " with
                // a trailing separator.
                sb.AppendFormat("<a href=\"{0}\">{1}</a>; ", url, HttpUtility.HtmlEncode(tag.Tag));
            }

            return sb.ToString();
        }
    }
}
