/*
 * Provides the edit form for a knowledge base article template inside a SharePoint page or dialog.
 * CreateChildControls builds the title, category, summary, content and tags inputs, calls LoadData
 * to fill them, lays them out in a sectioned table, and then checks that the user may edit
 * templates. LoadData picks the mode: an existing template found by ArticleTemplateId, or else a
 * new one, optionally prefilled from a template to copy or from an article named in the query
 * string. On Save, SaveData writes the inputs to the templates list using the mode flag set during
 * loading, and a successful save closes the dialog with a redirect to the saved template.
 */
using System;
using System.Web.UI;
using Microsoft.SharePoint;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using DevExpress.Web.ASPxHtmlEditor;
using HarePoint.KnowledgeBase.Utils;
using HarePoint.KnowledgeBase.DevExpressUtils;
using DevExpress.Web.ASPxEditors;
using HarePoint.KnowledgeBase.Diagnostics;
using HarePoint.KnowledgeBase.Extensions;
using Microsoft.SharePoint.Administration;
using HarePoint.KnowledgeBase.Data;
using HarePoint.KnowledgeBase.Ribbon;
using System.Linq;

namespace HarePoint.KnowledgeBase.WebControls
{
    /// <summary>
    /// Relies on the base class for ArticleTemplateId, ArticleTemplatesList, KbWeb, LocalConfig and
    /// InWebPart; its own state is the input controls and the flags below.
    /// </summary>
    public class ArticleTemplateEditClientControl : ArticleTemplateControlBase
    {
        /// <summary>
        /// Set by LoadData on every request while child controls are created, which is before the
        /// Save click handler runs, so SaveData can read it to choose between adding and updating
        /// an item.
        /// </summary>
        private bool isNewArticleTemplate = false;
        private bool isCopyArticleTemplate = false;
        private bool isNewArticleTemplateFromArticle = false;
        /// <summary>
        /// Stays at -1 unless SaveData reaches item.Update; the click handler uses this sentinel to
        /// decide whether to close the dialog.
        /// </summary>
        private int savedArticleTemplateId = -1;

        public ArticleTemplateEditClientControl()
        { }

        #region control event handling
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // add the ribbon
            var hkbRibbon = new HKBRibbon(KbWeb, LocalConfig, ArticleTemplateId);
            // Added in PreRender, after the child controls and their data exist, with the current
            // template id passed to the ribbon.
            hkbRibbon.Add(Page);
        }
        #endregion

        #region creation of controls
        protected override void CreateChildControls()
        {
            InputSectionUtils.AddSectionCss(Page);
            // The sixteen entries alternate 1 and 2; the layout below uses rows 0 to 11, putting a
            // separator line in the first cell of each even row, a description and an input in
            // each odd row, and the Save button alone in row 11.
            var primaryTable = WebControlUtils.CreateTable(
                new[] { 1, 2, 1, 2, 1, 2, 1, 2, 1, 2, 1, 2, 1, 2, 1, 2 }
                );
            InputSectionUtils.FillSectionTable(primaryTable);

            // Both HTML editors upload images into this same layouts folder, whose path includes
            // the hive prefix from Globals.
            string imgFolder = "/_layouts" + Globals.NewHivePrefix + "/HarePoint/KnowledgeBase/UploadImages/";

            htmlEditorContent = new ASPxHtmlEditor();
            htmlEditorContent.ID = htmlEditorContent.ClientInstanceName = "htmlEditorContent";
            htmlEditorContent.Width = Unit.Percentage(100);
            htmlEditorContent.SettingsImageUpload.UploadImageFolder = imgFolder;

            htmlEditorSummary = new ASPxHtmlEditor
            {
                Width = Unit.Percentage(100),
            };
            htmlEditorSummary.SettingsImageUpload.UploadImageFolder = imgFolder;
            htmlEditorSummary.ID = htmlEditorSummary.ClientInstanceName = "this.htmlEditorSummary";

            textTitle = new ASPxTextBox
            {
                Width = Unit.Percentage(100),
            };

            comboCategory = new ASPxComboBox();

            buttonSave = DevExpressControlCreator.CreateButton("buttonSave", ResourceUtils.GetLocalizedString("StrSave"), ResourceUtils.GetLocalizedString("StrSaveArticleTemplate"));
            buttonSave.Click += new EventHandler(buttonSave_Click);

            textTags = new ASPxTextBox
            {
                Width = Unit.Percentage(100),
            };

            // Must run after every input control is constructed, because loading writes into
            // textTitle, both editors, comboCategory and textTags.
            LoadData();

            InputSectionUtils.FillSectionLineCell(primaryTable.GetTableCell(0, 0));
            InputSectionUtils.FillSectionDescriptionCell(primaryTable.GetTableCell(1, 0), ResourceUtils.GetLocalizedString("StrArticleTitle"), ResourceUtils.GetLocalizedString("StrArticleTitleDesc"));
            InputSectionUtils.FillSectionInputCell(primaryTable.GetTableCell(1, 1), textTitle);

            InputSectionUtils.FillSectionLineCell(primaryTable.GetTableCell(2, 0));
            InputSectionUtils.FillSectionDescriptionCell(primaryTable.GetTableCell(3, 0), ResourceUtils.GetLocalizedString("StrArticleCategory"), ResourceUtils.GetLocalizedString("StrArticleCategoryDesc"));
            InputSectionUtils.FillSectionInputCell(primaryTable.GetTableCell(3, 1), comboCategory);

            InputSectionUtils.FillSectionLineCell(primaryTable.GetTableCell(4, 0));
            InputSectionUtils.FillSectionDescriptionCell(primaryTable.GetTableCell(5, 0), ResourceUtils.GetLocalizedString("StrArticleSummary"), ResourceUtils.GetLocalizedString("StrArticleSummaryDesc"));
            primaryTable.GetTableRow(5).Height = "250px";
            InputSectionUtils.FillSectionInputCell(primaryTable.GetTableCell(5, 1), htmlEditorSummary);

            InputSectionUtils.FillSectionLineCell(primaryTable.GetTableCell(6, 0));
            InputSectionUtils.FillSectionDescriptionCell(primaryTable.GetTableCell(7, 0), ResourceUtils.GetLocalizedString("StrArticleContent"), ResourceUtils.GetLocalizedString("StrArticleContentDesc"));
            InputSectionUtils.FillSectionInputCell(primaryTable.GetTableCell(7, 1), htmlEditorContent);

            InputSectionUtils.FillSectionLineCell(primaryTable.GetTableCell(8, 0));
            InputSectionUtils.FillSectionDescriptionCell(primaryTable.GetTableCell(9, 0), ResourceUtils.GetLocalizedString("StrArticleTags"), ResourceUtils.GetLocalizedString("StrArticleTagsDesc"));
            InputSectionUtils.FillSectionInputCell(primaryTable.GetTableCell(9, 1), textTags);

            InputSectionUtils.FillSectionLineCell(primaryTable.GetTableCell(10, 0));
            primaryTable.GetTableCell(11, 0).Controls.Add(buttonSave);

            Controls.Add(primaryTable);

            // The check runs after the form is built, so a user without edit rights is passed to
            // SharePoint's access-denied handling.
            if (!LocalConfig.UserRoles.CanCurrentUserEditArticleTemplates())
            {
                SPUtility.HandleAccessDenied(new UnauthorizedAccessException("Access to the Knowledge Base article templatee editing is denied"));
            }
        }
        #endregion

        #region event handling code
        /// <summary>
        /// An empty title makes SaveData return without saving, which leaves savedArticleTemplateId
        /// at -1 and keeps the dialog open; a failure while saving is logged and rethrown, so
        /// CommitPopupDialog is not reached.
        /// </summary>
        private void buttonSave_Click(object sender, EventArgs e)
        {
            SaveData();
            if (savedArticleTemplateId != -1)
                CommitPopupDialog();
        }
        #endregion

        #region utility functions
        /// <summary>
        /// Builds the URL of the template that was just saved and hands it to the modal dialog
        /// helper together with the current context.
        /// </summary>
        private void CommitPopupDialog()
        {
            var redirectUrl = UrlUtils.CreateArticleTemplateUrl(Page, KbWeb, savedArticleTemplateId, InWebPart);
            ModalDialogUtils.CommitPopupDialog(Context, redirectUrl);
        }
        #endregion

        #region data access methods
        /// <summary>
        /// Categories are filled first, because selecting the stored category needs the combo items
        /// to exist. Any failure to fetch ArticleTemplateId, including an id with no matching item,
        /// is logged and treated as a new template.
        /// </summary>
        private void LoadData()
        {
            // Populate the categories
            PopulateCategories();

            SPListItem item = null;
            try
            {
                item = ArticleTemplatesList.GetItemById(ArticleTemplateId);
            }
            catch (Exception exc) { HKBLog.WriteException(exc, "Unable to get article item id"); }

            if (item != null)
            {
                isNewArticleTemplate = false;
                LoadDataFromArticleTemplateListItem(item);
            }
            else
            {
                textTitle.Text = "";
                isNewArticleTemplate = true;
                // The copy step runs before the from-article step. If both query parameters are
                // present, the article's non-null fields overwrite the copied ones, and " -
                // (template)" is appended to whatever title results.
                isCopyArticleTemplate = TryCopyArticleTemplate();
                isNewArticleTemplateFromArticle = TryCreateArticleTemplateFromArticle();
            }
        }

        /// <summary>
        /// Each field is copied only when the item holds a value, so an empty column keeps what the
        /// control already shows; tags are always overwritten from ArticleTags.
        /// </summary>
        private void LoadDataFromArticleTemplateListItem(SPListItem item)
        {
            if (item == null)
                return;

            var objTitle = item["Title"];
            if (objTitle != null)
                textTitle.Text = objTitle.ToString();

            var objArticleSummary = item["ArticleSummary"];
            if (objArticleSummary != null)
                htmlEditorSummary.Html = objArticleSummary.ToString();

            var objContent = item["ArticleContent"];
            if (objContent != null)
                htmlEditorContent.Html = objContent.ToString();

            var objCategory = item["ArticleCategory"];
            if (objCategory != null)
            {
                // The stored value is a lookup string such as "3;#Hardware". Its LookupId 3 is
                // compared as text with each combo item's value and the first match is selected;
                // with no match the selection is left as it was.
                var catLookupValue = new SPFieldLookupValue(objCategory.ToString());

                foreach (ListEditItem listItem in comboCategory.Items)
                {
                    if (listItem.Value as string == catLookupValue.LookupId.ToString())
                    {
                        comboCategory.SelectedIndex = listItem.Index;
                        break;
                    }
                }
            }

            textTags.Text = HKBTagInfoCollection.LoadTagsAsString(item, "ArticleTags");
        }

        /// <summary>
        /// Reads the same column names as the template loader, so an article item fills the form
        /// the same way a template does.
        /// </summary>
        private void LoadDataFromArticleListItem(SPListItem item)
        {
            if (item == null)
                return;

            var objTitle = item["Title"];
            if (objTitle != null)
                textTitle.Text = objTitle.ToString();

            var objArticleSummary = item["ArticleSummary"];
            if (objArticleSummary != null)
                htmlEditorSummary.Html = objArticleSummary.ToString();

            var objContent = item["ArticleContent"];
            if (objContent != null)
                htmlEditorContent.Html = objContent.ToString();

            var objCategory = item["ArticleCategory"];
            if (objCategory != null)
            {
                var catLookupValue = new SPFieldLookupValue(objCategory.ToString());

                foreach (ListEditItem listItem in comboCategory.Items)
                {
                    if (listItem.Value as string == catLookupValue.LookupId.ToString())
                    {
                        comboCategory.SelectedIndex = listItem.Index;
                        break;
                    }
                }
            }

            textTags.Text = HKBTagInfoCollection.LoadTagsAsString(item, "ArticleTags");
        }

        private bool TryCopyArticleTemplate()
        {
            try
            {
                int copyArticleTemplateId;

                // A missing or non-numeric HkbArticleTemplateCopyID returns false and leaves the
                // form empty; a numeric id with no matching item throws, is logged, and also
                // returns false.
                if (!Int32.TryParse(Page.Request["HkbArticleTemplateCopyID"], out copyArticleTemplateId))
                {
                    return false;
                }

                var item = ArticleTemplatesList.GetItemById(copyArticleTemplateId);

                LoadDataFromArticleTemplateListItem(item);

                // The suffix is added only to a non-empty title, e.g. "Setup guide" becomes "Setup
                // guide - Copy"; saving creates a new item because isNewArticleTemplate is already
                // true.
                if (!String.IsNullOrEmpty(textTitle.Text))
                {
                    textTitle.Text += " - Copy";
                }

                return true;
            }
            catch (Exception exc)
            {
                HKBLog.WriteException(exc, "Unable to copy article template");
                return false;
            }
        }

        private bool TryCreateArticleTemplateFromArticle()
        {
            try
            {
                int sourceArticleId;

                // The source article id comes from the HkbArticleTemplateNewSrcIdParam request
                // value, and the article is read from the web's Lists/HKBArticle list; if that
                // list is missing, this returns false.
                if (!Int32.TryParse(Page.Request["HkbArticleTemplateNewSrcIdParam"], out sourceArticleId))
                {
                    return false;
                }

                var list = KbWeb.TryGetList("Lists/HKBArticle");
                if (list == null)
                {
                    return false;
                }

                var item = list.GetItemById(sourceArticleId);
                if (item == null)
                {
                    return false;
                }
                
                LoadDataFromArticleListItem(item);

                if (!string.IsNullOrEmpty(textTitle.Text))
                {
                    // For example, an article titled "VPN setup" prefills the new template as "VPN
                    // setup - (template)".
                    textTitle.Text += " - (template)";
                }

                return true;
            }
            catch (Exception exc)
            {
                HKBLog.WriteException(exc, "Unable to create article template from article");
                return false;
            }
        }

        private void SaveData()
        {
            // A blank title is the only required-field check; returning here saves nothing and
            // leaves savedArticleTemplateId at -1.
            try
            {
                // check if required fields are filled out
                if (string.IsNullOrEmpty(textTitle.Text))
                    return;

                SPListItem item = null;
                // In update mode ArticleTemplateId must still resolve to an item; if it does not,
                // the lookup throws and the catch logs and rethrows.
                if (isNewArticleTemplate)
                {
                    item = ArticleTemplatesList.AddItem();
                }
                else
                {
                    // we're updating
                    item = ArticleTemplatesList.GetItemById(ArticleTemplateId);
                }

                item["Title"] = textTitle.Text;
                item["ArticleContent"] = htmlEditorContent.Html;
                item["ArticleSummary"] = htmlEditorSummary.Html;

                // set the selected category
                if (comboCategory.SelectedItem != null)
                {
                    // The selected value is parsed back to the integer lookup id and paired with
                    // its display text, e.g. value "3" and text "Hardware". With no selection the
                    // category column is left unchanged.
                    var lfv = new SPFieldLookupValue(int.Parse(comboCategory.SelectedItem.Value as string), comboCategory.SelectedItem.Text);
                    item["ArticleCategory"] = lfv;
                }

                // The single tags text box is written to two fields, ArticleTags and
                // ArticleTagsString.
                HKBTagInfoCollection.SaveTagsFromString(textTags.Text, item, "ArticleTags", "ArticleTagsString");

                item.Update();

                // item.ID is read after Update, by which point a newly added item has its assigned
                // id.
                savedArticleTemplateId = item.ID;
            }
            catch (Exception exc) { HKBLog.WriteException(exc, "Unable to save article template"); throw; }
        }

        private void PopulateCategories()
        {
            // Populate the categories
            comboCategory.Items.Clear();
            // The list is cleared first, so repeated calls do not duplicate entries. Each category
            // becomes an item with its name as text and its list item id as value, which is the
            // value that lookup ids are matched against and parsed from.
            var categories = HKBCategoryInfoCollection.LoadFromList(KbWeb, false);
            foreach (var category in categories)
            {
                var item = new ListEditItem(category.Name, category.ListItemId);
                comboCategory.Items.Add(item);
            }
        }
        #endregion

        #region ArticleTemplateEdit controls
        /// <summary>
        /// These are created in CreateChildControls; LoadData and SaveData assume they already
        /// exist.
        /// </summary>
        private ASPxHtmlEditor htmlEditorContent;
        private ASPxButton buttonSave;
        private ASPxHtmlEditor htmlEditorSummary;
        private ASPxTextBox textTitle;
        private ASPxComboBox comboCategory;
        private ASPxTextBox textTags;
        #endregion
    }
}
