/*
 * Renders the read-only details page of one article template from the template list. The header
 * shows the template's title, a category link and tag links, and the stored article HTML appears
 * below it. The ribbon is added during pre-render, keyed by the current template id, and
 * CreateChildControls builds the layout from the item that id selects. On a postback whose
 * operation type asks for deletion, OnLoad deletes the template named by the operation argument
 * and then redirects to the template list page. The category and tag links lead to the article
 * list filtered by that category or tag.
 */
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using DevExpress.Web.ASPxClasses;
using DevExpress.Web.ASPxClasses.Internal;
using DevExpress.Web.ASPxPopupControl;
using DevExpress.Web.ASPxRoundPanel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using HarePoint.KnowledgeBase.Data;
using HarePoint.KnowledgeBase.DevExpressUtils;
using HarePoint.KnowledgeBase.Diagnostics;
using HarePoint.KnowledgeBase.Extensions;
using HarePoint.KnowledgeBase.Utils;
using SPWeb = Microsoft.SharePoint.SPWeb;
using Microsoft.SharePoint.Utilities;
using HarePoint.KnowledgeBase.Ribbon;

namespace HarePoint.KnowledgeBase.WebControls
{
    public class ArticleTemplateDetailsClientControl : ArticleTemplateControlBase
    {
        /// <summary>
        /// Holds the container whose inner HTML is the template's stored content. It is set only
        /// when the item loads.
        /// </summary>
        private HtmlGenericControl html;

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            HKBRibbon ribbon;
            // A new ribbon is built on every request from the same template id the page renders,
            // and it is registered on the page before rendering.
            ribbon = new HKBRibbon(KbWeb, LocalConfig, ArticleTemplateId);
            ribbon.Add(Page);
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            SPListItem item = null;
            // Any failure to read the item is logged and handled like a missing item, so the
            // control shows a plain label instead of throwing.
            try
            {
                item = ArticleTemplatesList.GetItemById(this.ArticleTemplateId);
            }
            catch (Exception ex)
            {
                HKBLog.WriteException(ex, "Unable to get article template item");
            }
            if (item == null)
            {
                this.Controls.Add(DevExpressControlCreator.CreateLabel("Unknown article tempate"));
                return;
            }

            // The outer table holds the header table in cell (0,0) and the article body in cell
            // (1,0). The header table puts the title, category and tags in cells (0,0), (1,0) and
            // (2,0).
            HtmlTable mainTable = WebControlUtils.CreateTable(new int[] { 1, 1 });
            HtmlTable headerTable = WebControlUtils.CreateTable(new int[] { 1, 1, 1, 1 });

            WebControlUtils.GetTableCell(mainTable, 0, 0).Controls.Add(headerTable);
            WebControlUtils.GetTableCell(mainTable, 0, 0).Style.Add(HtmlTextWriterStyle.VerticalAlign, "top");

            // The title is HTML-encoded, and a null field gives an empty heading.
            string propertyContent = item["Title"] == null ? string.Empty : item["Title"].ToString();
            WebControlUtils.GetTableCell(headerTable, 0, 0).Controls.Add(new LiteralControl(string.Format(@"<h1>{0}</h1>", HttpUtility.HtmlEncode(propertyContent))));
            WebControlUtils.GetTableCell(headerTable, 1, 0).Controls.Add(new LiteralControl(ResourceUtils.GetLocalizedString("StrCategory") + ":&nbsp;" + GetCategoryUrl(item)));
            WebControlUtils.GetTableCell(headerTable, 2, 0).Controls.Add(new LiteralControl(ResourceUtils.GetLocalizedString("StrTags") + ":&nbsp;" + GetTags(item)));

            html = new HtmlGenericControl();
            html.Style.Add(HtmlTextWriterStyle.Width, "800px");
            html.Style.Add("max-width", "800px");
            // The content field holds HTML and is placed into the page as markup, not encoded, so
            // its formatting shows. The inner element is capped at 800px inside an 850px div.
            propertyContent = item["ArticleContent"] == null ? string.Empty : item["ArticleContent"].ToString();
            html.InnerHtml = propertyContent;
            HtmlGenericControl articleDiv = new HtmlGenericControl("div");
            articleDiv.Style.Add(HtmlTextWriterStyle.Width, "850px");
            articleDiv.Controls.Add(html);
            WebControlUtils.GetTableCell(mainTable, 1, 0).Controls.Add(articleDiv);

            this.Controls.Add(mainTable);
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Deletion runs only on postbacks that carry this operation type. The id to delete
            // comes from the operation argument, not from the id this page displays.
            if (this.Page.IsPostBack && this.OperationType == "HkbDeleteArticleTemplate")
            {
                DeleteSelectedArticleTemplate();
            }
        }

        private void DeleteSelectedArticleTemplate()
        {
            try
            {
                int idOfTemplateToBeDeleted;
                // A non-numeric argument ends the operation without deleting or redirecting.
                if (!Int32.TryParse(this.OperationArgument, out idOfTemplateToBeDeleted))
                {
                    return;
                }

                SPListItem item = this.ArticleTemplatesList.GetItemById(idOfTemplateToBeDeleted);
                // The item is deleted before the redirect URL is built. A failure in either step
                // is logged by the catch below, and no redirect happens.
                item.Delete();

                string redirectUrl = UrlUtils.CreateArticleTemplatesUrl(this.Page, this.KbWeb, this.InWebPart);

                string path;
                string queryString;
                // The redirect call takes the path and the query string separately, so the list
                // URL is split first.
                UrlUtils.SplitUrlToPathAndArgs(redirectUrl, out path, out queryString);

                SPUtility.Redirect(path, SPRedirectFlags.Default, Context, queryString);
            }
            catch (Exception ex)
            {
                HKBLog.WriteException(ex, "Unable to delete article template");
            }
        }

        private string GetCategoryUrl(SPListItem item)
        {
            string categoryUrl = string.Empty;

            object fieldValue = item["ArticleCategory"];
            
            // A null category field returns an empty string, which leaves only the label in the
            // header.
            if (fieldValue != null)
            {
                // A lookup value has the form id;#text. For example, 5;#Hardware gives LookupId 5,
                // which selects the article list filter, and LookupValue Hardware, which becomes
                // the encoded link text.
                SPFieldLookupValue category = new SPFieldLookupValue(fieldValue.ToString());
                string url = UrlUtils.CreateArticlesUrl(this.Page, this.KbWeb, category.LookupId, this.InWebPart);

                string displayName = HttpUtility.HtmlEncode(category.LookupValue);
                categoryUrl = string.Format(@"<a href=""{0}"">{1}</a>", url, displayName);
            }

            return categoryUrl;
        }

        private string GetTags(SPListItem articleItem)
        {
            HKBTagInfoCollection tags = HKBTagInfoCollection.LoadTags(articleItem, "ArticleTags");

            StringBuilder tagLinks = new StringBuilder();

            // Each tag becomes a link followed by a semicolon and a space, the last one included.
            // Two tags give two links, each trailed by a separator, and no tags give an empty
            // string.
            foreach (HKBTagInfo tag in tags)
            {
                string tagUrl = UrlUtils.CreateArticlesUrlByTag(this.Page, KbWeb, tag.Tag, InWebPart);
                tagLinks.AppendFormat(@"<a href=""{0}"">{1}</a>; ", HttpUtility.HtmlAttributeEncode(tagUrl), HttpUtility.HtmlEncode(tag.Tag));
            }

            return tagLinks.ToString();
        }
    }
}
