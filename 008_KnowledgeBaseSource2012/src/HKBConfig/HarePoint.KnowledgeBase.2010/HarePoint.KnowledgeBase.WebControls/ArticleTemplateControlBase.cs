/*
 * Gives template controls the ID in the HkbArticleTemplateID request value, parsed on first access
 * and kept in a nullable field for later reads.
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
    public abstract class ArticleTemplateControlBase : ArticleTemplatesListControlBase
    {
        #region Properties

        /// <summary>
        /// Gets the ID of HKBArticleTemplate item.
        /// </summary>
        public int ArticleTemplateId
        {
            get
            {
                // A set field means the request was already parsed, so the stored result is
                // returned unchanged.
                if (articleId != null)
                {
                    return articleId.Value;
                }

                int idOfArticleTemplate;
                string articleIdInQueryString = this.Page.Request["HkbArticleTemplateID"];
                if (Int32.TryParse(articleIdInQueryString, out idOfArticleTemplate))
                {
                    articleId = idOfArticleTemplate;
                }
                else
                {
                    // An absent or unparsable value, such as an empty string, is stored as -1 and
                    // is not re-read on later calls.
                    articleId = -1;
                }

                return articleId.Value;
            }
        }

        #endregion
        #region Members

        /// <summary>
        /// Null until ArticleTemplateId is first read; after that it holds the parsed ID or -1.
        /// </summary>
        private int? articleId;

        #endregion
    }
}
