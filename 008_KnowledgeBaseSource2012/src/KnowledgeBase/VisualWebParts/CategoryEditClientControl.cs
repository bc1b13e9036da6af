/*
 * Edits a knowledge base category's title and description, or creates a category when none is
 * found at CategoryId. CreateChildControls builds the text boxes and save button, fills them
 * through LoadData and then checks the user's edit permission. The save click writes the item
 * through SaveData and, if that stored an ID, commits the popup dialog with the URL of that
 * category's articles. OnPreRender adds the ribbon.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using DevExpress.Web.ASPxEditors;
using HarePoint.KnowledgeBase.Diagnostics;
using HarePoint.KnowledgeBase.DevExpressUtils;
using HarePoint.KnowledgeBase.Ribbon;
using HarePoint.KnowledgeBase.Utils;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Security.Principal;

namespace HarePoint.KnowledgeBase.WebControls
{
    public class CategoryEditClientControl : CategoryControlBase
    {
        #region members
        /// <summary>
        /// Set by LoadData. SaveData reads it to choose between adding a new item and updating the
        /// existing one.
        /// </summary>
        private bool isNewCategory;
        /// <summary>
        /// Stays -1 until SaveData succeeds. CommitPopupDialog does nothing while it is negative,
        /// for example after an empty title.
        /// </summary>
        int savedCategoryId = -1;
        #endregion

        #region buttons etc
        private ASPxButton buttonSave;
        private ASPxTextBox textTitle;
        private ASPxTextBox textDecription; 
        #endregion

        #region methods

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
        }

         protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // render Ribbon
            HKBRibbon ribbon = new HKBRibbon(KbWeb, LocalConfig, CategoryId);
            ribbon.Add(Page);
        }

        protected override void CreateChildControls()
        {

            var table = WebControlUtils.CreateTable(new[] { 1, 1, 1, 1, 1 });

            textTitle = new ASPxTextBox();
            textTitle.Width = new Unit("95%");
            textDecription = new ASPxTextBox();
            textDecription.Width = new Unit("95%");
            buttonSave = DevExpressControlCreator.CreateButton("buttonSave", ResourceUtils.GetLocalizedString("StrSaveCategory"), ResourceUtils.GetLocalizedString("StrSaveCategoryDesc"));
            buttonSave.Click += new EventHandler(buttonSave_Click);

            // Runs after the text boxes exist, since it writes their Text.
            LoadData();

            WebControlUtils.GetTableCell(table, 0, 0).Controls.Add(DevExpressControlCreator.CreateLabel(ResourceUtils.GetLocalizedString("StrCategoryTitle")));
            WebControlUtils.GetTableCell(table, 1, 0).Controls.Add(textTitle);
            WebControlUtils.GetTableCell(table, 2, 0).Controls.Add(DevExpressControlCreator.CreateLabel(ResourceUtils.GetLocalizedString("StrCategoryDescription")));
            WebControlUtils.GetTableCell(table, 3, 0).Controls.Add(textDecription);
            WebControlUtils.GetTableCell(table, 4, 0).Controls.Add(buttonSave);
            Controls.Add(table);

            // The check runs after the controls are built. A user without category edit rights is
            // passed to SharePoint's access-denied handling.
            if (!LocalConfig.UserRoles.CanCurrentUserEditCategories())
            {
                SPUtility.HandleAccessDenied(new UnauthorizedAccessException("Access to the Knowledge Base category editing is denied"));
                
            }
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            SaveData();
            // Commits only when SaveData stored an ID. An empty title leaves the dialog open.
            CommitPopupDialog();
        }

        private void CommitPopupDialog()
        {
            if (savedCategoryId >= 0)
            {
                string url = UrlUtils.CreateArticlesUrl(Page, KbWeb, savedCategoryId, InWebPart);
                ModalDialogUtils.CommitPopupDialog(Context, url);
            }
        }

        private void LoadData()
        {
            SPListItem item = null;

            // A failing GetItemById, such as an unknown ID, is logged and leaves item null. The
            // form then switches to new-category mode.
            try
            {
                item = CategoriesList.GetItemById(CategoryId);
            }
            catch (Exception exc)
            {
                HKBLog.WriteException(exc, "Unable to get category item id");
            }

            if (item != null)
            {
                isNewCategory = false;
                var title = item["Title"];
                if (title != null)
                {
                    textTitle.Text = title.ToString();
                }

                var description = item["Description"];
                if (description != null)
                {
                    textDecription.Text = description.ToString();
                }
            }
            else
            {
                textTitle.Text = "";
                textDecription.Text = "";
                isNewCategory = true;
            }
        }

        private void SaveData()
        {
            try
            {
                // An empty title returns silently, saving nothing and leaving savedCategoryId
                // unchanged.
                if (string.IsNullOrEmpty(textTitle.Text))
                {
                    return;
                }

                SPListItem item = null;

                if (isNewCategory)
                {
                    item = CategoriesList.AddItem();
                }
                else
                {
                    item = CategoriesList.GetItemById(CategoryId);
                }

                item["Title"] = textTitle.Text;
                item["Description"] = textDecription.Text;
                item.Update();

                // Read after Update, so a newly added item already carries its list-assigned ID.
                savedCategoryId = item.ID;
            }
            catch (Exception ex)
            {
                HKBLog.WriteException(ex, "Unable to save category");
                throw;
            }
        } 
        
        #endregion
    }
}
