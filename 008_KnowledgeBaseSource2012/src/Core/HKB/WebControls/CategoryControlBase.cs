using System;
using System.Web.UI;
using DevExpress.XtraPrinting;
using Microsoft.SharePoint;

using HarePoint.KnowledgeBase.WebParts;

namespace HarePoint.KnowledgeBase.WebControls
{
    /// <summary>
    /// The base class for all HarePoint Knowledge Base's web controls that show Article Category Details.
    /// </summary>
    public abstract class CategoryControlBase : CategoriesListControlBase
    {
        private Int32? categoryId;

        /// <summary>
        /// Gets ID of category to be displayed.
        /// </summary>
        public Int32 CategoryId
        {
            get
            {
                if (categoryId != null)
                {
                    return (Int32)categoryId;
                }

                Int32 tmpCategoryId;

                String tmpCategoryIdStr = this.Page.Request["HkbCategoryID"];
                if (Int32.TryParse(tmpCategoryIdStr, out tmpCategoryId))
                {
                    categoryId = tmpCategoryId;
                }
                else
                {
                    categoryId = -1;
                }

                return (Int32)categoryId;
            }
        }
    }
}
