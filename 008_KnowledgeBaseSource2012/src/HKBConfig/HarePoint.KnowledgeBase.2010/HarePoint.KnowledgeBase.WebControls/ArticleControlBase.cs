/*
 * Exposes the article ID named by the current request to controls built on the articles list base.
 * The ID is read once and then cached for the lifetime of this control instance.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using HarePoint.KnowledgeBase.Diagnostics;
using HarePoint.KnowledgeBase.Extensions;
using HarePoint.KnowledgeBase.Utils;

namespace HarePoint.KnowledgeBase.WebControls
{
    public abstract class ArticleControlBase : ArticlesListControlBase
    {
        #region Properties

        /// <summary>
        /// Gets the ID of HKBArticle item.
        /// </summary>
        public int ArticleId
        {
            get
            {
                // Once this field is set, later reads return the cached value and skip the request
                // lookup.
                if (articleId != null)
                {
                    return articleId.Value;
                }

                int idOfArticle;
                string articleIdInQueryString = this.Page.Request["HkbArticleID"];
                if (Int32.TryParse(articleIdInQueryString, out idOfArticle))
                {
                    articleId = idOfArticle;
                }
                else
                {
                    // A missing or non-numeric value, such as "abc", gives -1, so callers always
                    // receive an int instead of an exception.
                    articleId = -1;
                }

                return articleId.Value;
            }
        }

        #endregion
        #region Members

        /// <summary>
        /// Null until the first read of ArticleId; after that it holds the parsed ID or -1.
        /// </summary>
        private int? articleId;

        #endregion
    }
}
