using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using DevExpress.Web.ASPxEditors;
using DevExpress.Web.ASPxHtmlEditor;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using HarePoint.KnowledgeBase.Data;
using HarePoint.KnowledgeBase.DevExpressUtils;
using HarePoint.KnowledgeBase.Diagnostics;
using HarePoint.KnowledgeBase.Extensions;
using HarePoint.KnowledgeBase.Ribbon;
using HarePoint.KnowledgeBase.Utils;

namespace HarePoint.KnowledgeBase.WebControls
{
    /// <summary>
    /// Creates or edits an article (HkbArticleID): title, category, summary, content, tags and attached files. A new
    /// article may start as a copy of another (HkbArticleCopyID) or from a template (HkbArticleNewSrcIdParam).
    /// </summary>
    public class ArticleEditClientControl : ArticleControlBase
    {
        private bool isNewArticle;
        private int savedArticleId = -1;
        private ASPxTextBox textTitle;
        private ASPxComboBox comboCategory;
        private ASPxHtmlEditor htmlEditorSummary;
        private ASPxHtmlEditor htmlEditorContent;
        private ASPxTextBox textTags;
        private HiddenField attachmentIds;
        private CheckBoxList attachmentsToRemove;
        private FileUpload attachmentUpload;
        private ASPxButton buttonSave;

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            HKBRibbon hkbRibbon = new HKBRibbon(KbWeb, LocalConfig, ArticleId);
            hkbRibbon.Add(Page);
        }

        protected override void CreateChildControls()
        {
            if (!LocalConfig.UserRoles.CanCurrentUserEditArticles())
            {
                SPUtility.HandleAccessDenied(new UnauthorizedAccessException("Access to the Knowledge Base article editing is denied"));
            }

            InputSectionUtils.AddSectionCss(Page);
            HtmlTable primaryTable = WebControlUtils.CreateTable(new[] { 2, 2, 2, 2, 2, 2, 1 });
            InputSectionUtils.FillSectionTable(primaryTable);

            string imgFolder = "/_layouts" + Globals.NewHivePrefix + "/HarePoint/KnowledgeBase/UploadImages/";
            textTitle = new ASPxTextBox { ID = "textTitle", Width = Unit.Percentage(100) };
            comboCategory = new ASPxComboBox { ID = "comboCategory" };
            htmlEditorSummary = new ASPxHtmlEditor { ID = "htmlEditorSummary", Width = Unit.Percentage(100) };
            htmlEditorSummary.SettingsImageUpload.UploadImageFolder = imgFolder;
            htmlEditorContent = new ASPxHtmlEditor { ID = "htmlEditorContent", Width = Unit.Percentage(100) };
            htmlEditorContent.SettingsImageUpload.UploadImageFolder = imgFolder;
            textTags = new ASPxTextBox { ID = "textTags", Width = Unit.Percentage(100) };
            attachmentIds = new HiddenField { ID = "attachmentIds" };
            attachmentsToRemove = new CheckBoxList { ID = "attachmentsToRemove" };
            attachmentUpload = new FileUpload { ID = "attachmentUpload" };
            buttonSave = DevExpressControlCreator.CreateButton("buttonSave", ResourceUtils.GetLocalizedString("StrSave"), "Save the article");
            buttonSave.Click += buttonSave_Click;

            LoadData();

            AddSection(primaryTable, 0, "StrArticleTitle", textTitle);
            AddSection(primaryTable, 1, "StrArticleCategory", comboCategory);
            AddSection(primaryTable, 2, "StrArticleSummary", htmlEditorSummary);
            AddSection(primaryTable, 3, "StrArticleContent", htmlEditorContent);
            AddSection(primaryTable, 4, "StrArticleTags", textTags);
            Panel attachments = new Panel();
            attachments.Controls.Add(attachmentsToRemove);
            attachments.Controls.Add(attachmentUpload);
            attachments.Controls.Add(attachmentIds);
            InputSectionUtils.FillSectionDescriptionCell(primaryTable.GetTableCell(5, 0), ResourceUtils.GetLocalizedString("StrAttachments"), string.Empty);
            InputSectionUtils.FillSectionInputCell(primaryTable.GetTableCell(5, 1), attachments);
            primaryTable.GetTableCell(6, 0).Controls.Add(buttonSave);
            Controls.Add(primaryTable);
        }

        private static void AddSection(HtmlTable table, int row, string titleKey, Control input)
        {
            InputSectionUtils.FillSectionDescriptionCell(table.GetTableCell(row, 0), ResourceUtils.GetLocalizedString(titleKey), ResourceUtils.GetLocalizedString(titleKey + "Desc"));
            InputSectionUtils.FillSectionInputCell(table.GetTableCell(row, 1), input);
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            SaveData();
            if (savedArticleId >= 0)
            {
                ModalDialogUtils.CommitPopupDialog(Context, UrlUtils.CreateArticleUrl(Page, KbWeb, savedArticleId, InWebPart));
            }
        }

        private void LoadData()
        {
            foreach (HKBCategoryInfo category in HKBCategoryInfoCollection.LoadFromList(KbWeb, false))
            {
                comboCategory.Items.Add(new ListEditItem(category.Name, category.ListItemId.ToString()));
            }

            SPListItem item = TryGetItem(ArticlesList, ArticleId);
            isNewArticle = item == null;
            if (item != null)
            {
                LoadFromItem(item);
                HKBAttachmentInfoCollection attachments = HKBAttachmentInfoCollection.LoadFromArticleItem(KbWeb, item);
                foreach (HKBAttachmentInfo attachment in attachments)
                {
                    attachmentsToRemove.Items.Add(new ListItem("Remove " + attachment.FriendlyName, attachment.UniqueId.ToString()));
                }

                if (!Page.IsPostBack)
                {
                    attachmentIds.Value = attachments.CreateStringListOfIds();
                }

                return;
            }

            int sourceId;
            SPListItem copied = Int32.TryParse(Page.Request["HkbArticleCopyID"], out sourceId) ? TryGetItem(ArticlesList, sourceId) : null;
            SPListItem template = Int32.TryParse(Page.Request["HkbArticleNewSrcIdParam"], out sourceId) ? TryGetItem(KbWeb.TryGetList("Lists/HKBArticleTemplate"), sourceId) : null;
            if (copied != null || template != null)
            {
                LoadFromItem(copied ?? template);
                if (copied != null)
                {
                    textTitle.Text += " - Copy";
                }
            }
        }

        private static SPListItem TryGetItem(SPList list, int id)
        {
            try
            {
                return list == null || id < 0 ? null : list.GetItemById(id);
            }
            catch (Exception exc)
            {
                HKBLog.WriteException(exc, "Unable to get item {0}", id);
                return null;
            }
        }

        private void LoadFromItem(SPListItem item)
        {
            if (Page.IsPostBack)
            {
                return;
            }

            textTitle.Text = Convert.ToString(item["Title"]);
            htmlEditorSummary.Html = Convert.ToString(item["ArticleSummary"]);
            htmlEditorContent.Html = Convert.ToString(item["ArticleContent"]);
            if (item["ArticleCategory"] != null)
            {
                string categoryId = new SPFieldLookupValue(item["ArticleCategory"].ToString()).LookupId.ToString();
                foreach (ListEditItem listItem in comboCategory.Items)
                {
                    if (listItem.Value as string == categoryId)
                    {
                        comboCategory.SelectedIndex = listItem.Index;
                    }
                }
            }

            textTags.Text = HKBTagInfoCollection.LoadTagsAsString(item, "ArticleTags");
        }

        private void SaveData()
        {
            if (string.IsNullOrEmpty(textTitle.Text))
            {
                return;
            }

            SPListItem item = isNewArticle ? ArticlesList.AddItem() : ArticlesList.GetItemById(ArticleId);
            item["Title"] = textTitle.Text;
            item["ArticleSummary"] = htmlEditorSummary.Html;
            item["ArticleContent"] = htmlEditorContent.Html;
            if (comboCategory.SelectedItem != null)
            {
                item["ArticleCategory"] = new SPFieldLookupValue(int.Parse(comboCategory.SelectedItem.Value as string), comboCategory.SelectedItem.Text);
            }

            HKBTagInfoCollection.SaveTagsFromString(textTags.Text, item, "ArticleTags", "ArticleTagsString");
            item.Update();
            savedArticleId = item.ID;

            string ids = attachmentIds.Value;
            foreach (ListItem removed in attachmentsToRemove.Items)
            {
                if (removed.Selected)
                {
                    ids = HKBAttachmentInfoCollection.UpdateListOfIds(ids, new Guid(removed.Value), false);
                }
            }

            if (attachmentUpload.HasFile)
            {
                SPList library = KbWeb.TryGetList("HKBAttachment");
                string fileName = string.Format("{0}_{1}", Guid.NewGuid().ToString("N"), System.IO.Path.GetFileName(attachmentUpload.FileName));
                SPListItem attachment = library.RootFolder.Files.Add(fileName, attachmentUpload.FileBytes).Item;
                attachment["FriendlyName"] = System.IO.Path.GetFileName(attachmentUpload.FileName);
                attachment.Update();
                ids = HKBAttachmentInfoCollection.UpdateListOfIds(ids, attachment.UniqueId, true);
            }

            HKBAttachmentInfoCollection.UpdateItemsByArticleListItem(KbWeb, item, item.ID, textTitle.Text, ids);
        }
    }
}
