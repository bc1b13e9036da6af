using System;
using System.Web.UI;
using DevExpress.Web.ASPxEditors;
using Microsoft.SharePoint.Utilities;
using HarePoint.KnowledgeBase.Data;
using HarePoint.KnowledgeBase.DevExpressUtils;
using HarePoint.KnowledgeBase.Utils;

namespace HarePoint.KnowledgeBase.WebControls
{
    /// <summary>
    /// Asks whether to delete the category (HkbCategoryID) and deletes it; a category that still has articles is not
    /// deleted.
    /// </summary>
    public class CategoryDeleteClientControl : CategoryControlBase
    {
        private HKBCategoryInfo category;

        protected override void CreateChildControls()
        {
            if (!LocalConfig.UserRoles.CanCurrentUserEditCategories())
            {
                SPUtility.HandleAccessDenied(new UnauthorizedAccessException("Access to the Knowledge Base category deleting is denied"));
            }

            category = HKBCategoryInfoCollection.LoadFromList(KbWeb, true).TryGetByListItemId(CategoryId);
            if (category == null)
            {
                Controls.Add(DevExpressControlCreator.CreateLabel(ResourceUtils.GetLocalizedString("StrUnknownCategory")));
                return;
            }

            if (category.ItemCount > 0)
            {
                Controls.Add(DevExpressControlCreator.CreateLabel(string.Format("The category {0} has {1} articles and cannot be deleted.", SPHttpUtility.HtmlEncode(category.Name), category.ItemCount)));
                return;
            }

            Controls.Add(new LiteralControl(string.Format("<p>Delete the category {0}?</p>", SPHttpUtility.HtmlEncode(category.Name))));
            ASPxButton buttonDelete = DevExpressControlCreator.CreateButton("buttonDelete", "Delete", "Delete the category");
            buttonDelete.Click += buttonDelete_Click;
            Controls.Add(buttonDelete);
        }

        private void buttonDelete_Click(object sender, EventArgs e)
        {
            HKBCategoryInfoCollection.DeleteCategory(KbWeb, CategoriesList, CategoryId);
            ModalDialogUtils.CommitPopupDialog(Context, UrlUtils.CreateCategoriesUrl(Page, KbWeb, InWebPart));
        }
    }
}
