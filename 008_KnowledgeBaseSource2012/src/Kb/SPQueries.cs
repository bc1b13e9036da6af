/*
 * Loads knowledge-base articles and article templates from two SharePoint lists into collections
 * keyed by list item ID, and offers helpers that read moderation status, delete an article, or
 * move it to another category. Each filtered loader builds a CAML query and hands it to
 * LoadItemsFromListWithQuery. That method first loads the category collection, then runs the query
 * and maps each list item to an info object, resolving the category lookup through the collection
 * it just loaded. Article loading also drops unapproved articles the current user may not see and
 * appends the moderation status to their titles; template loading keeps every item.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using HarePoint.KnowledgeBase.Configuration;
using HarePoint.KnowledgeBase.Diagnostics;
using Microsoft.SharePoint.Administration;
using System.Collections.ObjectModel;
using HarePoint.KnowledgeBase.Utils;
using HarePoint.KnowledgeBase.Extensions;

namespace HarePoint.KnowledgeBase.Data
{
    /// <summary>
    /// Plain data holder for one article; CreateInfoFromListItem fills every property except Url.
    /// </summary>
    public class HKBArticleInfo
    {
        public int ListItemId { get; set; }
        public string Url { get; set; }
        public string Title { get; set; }
        public string ArticleCategory { get; set; }
        public string ArticleTagsString { get; set; }
        public string ArticleSummary { get; set; }
        public string ArticleContent { get; set; }
        public string Author { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public bool IsApproved { get; set; }
        public string ModerationStatus { get; set; }
    }

    /// <summary>
    /// Items are keyed by ListItemId, so adding two items with the same ID throws an
    /// ArgumentException from KeyedCollection.
    /// </summary>
    public class HKBArticleInfoCollection : KeyedCollection<int, HKBArticleInfo>
    {
        /// <summary>
        /// Null on a collection created with new; LoadItemsFromListWithQuery assigns it before any
        /// item is converted, because CreateInfoFromListItem resolves category lookups through it.
        /// </summary>
        public HKBCategoryInfoCollection Categories { get; private set; }

        protected override int GetKeyForItem(HKBArticleInfo item)
        {
            return item.ListItemId;
        }

        /// <summary>
        /// Returns null for an unknown ID instead of letting the indexer throw
        /// KeyNotFoundException.
        /// </summary>
        public HKBArticleInfo TryGetByListItemId(int id)
        {
            if (Contains(id))
                return base[id];
            return null;
        }

        public static HKBArticleInfoCollection LoadArticlesFromListFilteredByCategory(HKBLocalConfig kbConfig, SPWeb kbWeb, int categoryId)
        {
            SPQuery query = new SPQuery();
            // Sorts by Created ascending and matches items whose ArticleCategory lookup ID equals
            // categoryId; LookupId='TRUE' compares the stored ID rather than the display text, so
            // categoryId 7 yields <Value Type='Lookup'>7</Value>.
            string queryFormat = string.Format(
                "<OrderBy><FieldRef Name='{0}'/></OrderBy>" +
                "<Where><Eq><FieldRef Name='{1}' LookupId='TRUE'/><Value Type='Lookup'>{2}</Value></Eq></Where>",
                "Created",
                "ArticleCategory",
                categoryId);
            query.Query = queryFormat;
            return LoadItemsFromListWithQuery(kbConfig, kbWeb, query);
        }

        public static HKBArticleInfoCollection LoadArticlesFromListFilteredByTag(HKBLocalConfig kbConfig, SPWeb kbWeb, string tag)
        {
            SPQuery query = new SPQuery();
            // The tag is XML-escaped so characters such as < or & cannot break the CAML, and it is
            // wrapped in semicolons so "net" is searched as ";net;" and does not match inside
            // ";dotnet;". A tag matches only if the stored string carries a semicolon on both
            // sides of it.
            string queryFormat = string.Format(
                "<OrderBy><FieldRef Name='{0}'/></OrderBy>" +
                "<Where><Contains><FieldRef Name='{1}' /><Value Type='Text'>{2}</Value></Contains></Where>",
                "Created",
                "ArticleTagsString",
                ";" + System.Security.SecurityElement.Escape(tag) + ";");
            query.Query = queryFormat;
            return LoadItemsFromListWithQuery(kbConfig, kbWeb, query);
        }

        /// <summary>
        /// Public entry point that accepts any caller-built query; result order follows the query's
        /// OrderBy. It throws ArgumentNullException for a null web and InvalidOperationException
        /// when the article list is missing.
        /// </summary>
        public static HKBArticleInfoCollection LoadItemsFromListWithQuery(HKBLocalConfig kbConfig, SPWeb kbWeb, SPQuery query)
        {
            if (kbWeb == null)
                throw new ArgumentNullException("kbWeb");

            HKBArticleInfoCollection results = new HKBArticleInfoCollection();

            // Fill Categories colection for to build path like: category/category/article
            results.Categories = HKBCategoryInfoCollection.LoadFromList(kbWeb, false);

            // Load Articles
            SPList articleList = kbWeb.TryGetList("Lists/HKBArticle");
            // The missing list is logged at High severity before the exception propagates to the
            // caller.
            if (articleList == null)
            {
                string errorMessage = string.Format("Unable to find list: {0}", "Lists/HKBArticle");
                HKBLog.WriteVerbose(TraceSeverity.High, errorMessage);
                throw new InvalidOperationException(errorMessage);
            }
            // Each returned item is converted first, because the visibility check relies on the
            // IsApproved value computed during conversion.
            SPListItemCollection items = articleList.GetItems(query);
            foreach (SPListItem item in items)
            {
                HKBArticleInfo info = CreateInfoFromListItem(item, results);
                if (CanCurrentUserViewArticle(kbConfig, kbWeb, info))
                    results.Add(info);
            }

            return results;
        }

        /// <summary>
        /// Reads fields by internal name and maps null values to string.Empty or DateTime.MinValue.
        /// A category whose lookup ID is not in Categories leaves ArticleCategory empty. Unlike the
        /// template version, parsing the lookup is not wrapped in try, so a malformed lookup value
        /// propagates out of the loader.
        /// </summary>
        private static HKBArticleInfo CreateInfoFromListItem(SPListItem item, HKBArticleInfoCollection allArticles)
        {
            object si_articleContent = item["ArticleContent"];
            object si_articleSummary = item["ArticleSummary"];
            object si_articleAuthor = item["Author"];
            object si_created = item["Created"];
            object si_modified = item["Modified"];
            object si_articleTagsString = item["ArticleTagsString"];
            object si_articleCategory = item["ArticleCategory"];
            HKBCategoryInfo category = null;
            if (si_articleCategory != null)
            {
                // SPFieldLookupValue parses the "id;#text" form, so "5;#Networking" gives LookupId
                // 5; the name shown comes from the loaded category, not from the lookup text.
                SPFieldLookupValue categoryLookup = new SPFieldLookupValue(si_articleCategory.ToString());
                if (allArticles.Categories.Contains(categoryLookup.LookupId))
                    category = allArticles.Categories[categoryLookup.LookupId];
            }

            // Title comes from item.Name, not the Title field. Author keeps the raw user field
            // string that CanCurrentUserViewArticle later parses. An item without
            // ModerationInformation, as in a list with moderation off, counts as approved.
            HKBArticleInfo info = new HKBArticleInfo()
            {
                ListItemId = item.ID,
                Title = item.Name,
                ArticleCategory = (category == null) ? string.Empty : category.Name,
                ArticleContent = (si_articleContent == null ? string.Empty : si_articleContent.ToString()),
                ArticleSummary = (si_articleSummary == null ? string.Empty : si_articleSummary.ToString()),
                ArticleTagsString = (si_articleTagsString == null ? string.Empty : si_articleTagsString.ToString()),
                Created = (si_created == null ? DateTime.MinValue : (DateTime)si_created),
                Modified = (si_modified == null ? DateTime.MinValue : (DateTime)si_modified),
                Author = (si_articleAuthor == null ? string.Empty : si_articleAuthor.ToString()),
                IsApproved = item.ModerationInformation == null || item.ModerationInformation.Status == SPModerationStatusType.Approved,
                ModerationStatus = item.ModerationInformation == null ? SPModerationStatusType.Approved.ToString() : item.ModerationInformation.Status.ToString()
            };
            // ModerationInformation is non-null here, because IsApproved is false only when it
            // exists; a pending article "Setup" becomes "Setup [Moderation Status: Pending]".
            if (!info.IsApproved)
                info.Title = string.Concat(info.Title, ' ', ConvertModerationStatusToString(item.ModerationInformation.Status));
            return info;
        }

        /// <summary>
        /// Approved articles are visible to everyone and anonymous users see no unapproved ones.
        /// The author needs the Manager or MyPages role, and anyone else needs Manager. An author
        /// who holds neither role therefore cannot see their own unapproved article.
        /// </summary>
        private static bool CanCurrentUserViewArticle(HKBLocalConfig kbConfig, SPWeb kbWeb, HKBArticleInfo articleInfo)
        {
            if (articleInfo.IsApproved)
                return true;
            // Show unapproved pages only to the author and Manager
            if (kbWeb.CurrentUser == null)
                return false;
            // Parses the stored "id;#name" user value against the web; User is null when it cannot
            // be resolved, and the current user is then treated as a non-author.
            SPFieldUserValue authorUserValue = new SPFieldUserValue(kbWeb, articleInfo.Author);
            SPUser articleAuthorUser = authorUserValue.User;
            if (articleAuthorUser != null && kbWeb.CurrentUser.ID == articleAuthorUser.ID)
            {
                // current user id the author
                if (kbConfig.UserRoles.IsUserInRole(kbWeb.CurrentUser, HKBUserRoles.UserRole.Manager) ||
                    kbConfig.UserRoles.IsUserInRole(kbWeb.CurrentUser, HKBUserRoles.UserRole.MyPages))
                    return true; // can see
            }
            else
            {
                // current user is not the author - show only for Manager
                if (kbConfig.UserRoles.IsUserInRole(kbWeb.CurrentUser, HKBUserRoles.UserRole.Manager))
                    return true; // can see
            }
            return false;
        }

        public static string ConvertModerationStatusToString(SPModerationStatusType status)
        {
            // Pending produces "[Moderation Status: Pending]"; both title builders use this
            // suffix.
            return "[Moderation Status: " + status.ToString() + ']';
        }

        /// <summary>
        /// Any exception, such as a missing item or an item without ModerationInformation, yields
        /// null, so callers cannot tell those cases apart.
        /// </summary>
        public static SPModerationStatusType? GetModerationStatusForArticle(SPList articlesList, int articleId)
        {
            try
            {
                SPListItem articleItem = articlesList.GetItemById(articleId);
                return articleItem.ModerationInformation.Status;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A missing item and an item with an empty title both return string.Empty.
        /// </summary>
        public static string GetArticleTitleWithModerationStatus(SPList articlesList, int articleId)
        {
            try
            {
                SPListItem article = articlesList.GetItemById(articleId);
                return GetArticleTitleWithModerationStatus(article);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Unlike the loaders, this reads the Title field rather than item.Name. An item without
        /// ModerationInformation is treated as approved and gets no suffix.
        /// </summary>
        public static string GetArticleTitleWithModerationStatus(SPListItem articleItem)
        {
            if (articleItem == null)
                return string.Empty;
            SPModerationStatusType status = SPModerationStatusType.Approved;
            if (articleItem.ModerationInformation != null)
                status = articleItem.ModerationInformation.Status;
            string title = (articleItem["Title"] == null) ? string.Empty : articleItem["Title"].ToString();
            if (status == SPModerationStatusType.Approved)
                return title;
            return string.Concat(title, ' ', ConvertModerationStatusToString(status));
        }

        /// <summary>
        /// Deletes article and all connected attachments
        /// </summary>
        /// <param name="kbWeb"></param>
        /// <param name="articlesList"></param>
        /// <param name="articleId"></param>
        public static void DeleteArticle(SPWeb kbWeb, SPList articlesList, int articleId)
        {
            // Steps run in order: delete the list item, then its attachments, then its statistics.
            // Any exception is logged and swallowed, so a failure stops the remaining steps
            // without the caller knowing; for example, the item can be gone while attachments
            // remain.
            try
            {
                if (articleId < 0)
                    return; // Template or no item yet
                SPListItem articleItem = articlesList.GetItemById(articleId);
                articleItem.Delete();
                HKBAttachmentInfoCollection.DeleteAttachemntsForArticle(kbWeb, articleId);
                HKBStatisticsInfo.DeleteStatisticsForArticle(kbWeb, articleId);
            }
            catch (Exception ex)
            {
                HKBLog.WriteException(ex, "Unable to delete article");
            }
        }

        /// <summary>
        /// Moves the article to another category
        /// </summary>
        /// <param name="kbWeb"></param>
        /// <param name="articlesList"></param>
        /// <param name="articleId"></param>
        /// <param name="categoryId"></param>
        /// <param name="categoryTitle"></param>
        public static void MoveArticleToCategory(SPWeb kbWeb, SPList articlesList, int articleId, 
                                                 int categoryId, string categoryTitle)
        {
            try
            {
                if (articleId < 0)
                    return; // Template or no item yet
                SPListItem articleItem = articlesList.GetItemById(articleId);
                // The lookup value is built from the given ID and title, which are not checked
                // against the category list here; SharePoint stores it as "id;#title".
                SPFieldLookupValue newCategory = new SPFieldLookupValue(categoryId, categoryTitle);
                articleItem["ArticleCategory"] = newCategory;
                // Update commits the field change; if any step throws, the exception is logged and
                // swallowed and the item keeps its old category.
                articleItem.Update();
            }
            catch (Exception ex)
            {
                HKBLog.WriteException(ex, "Unable to delete article");
            }
        }
    }

    /// <summary>
    /// Data holder for one template; it has the same fields as HKBArticleInfo minus the moderation
    /// ones, and Url is not filled by the loader.
    /// </summary>
    public class HKBArticleTemplateInfo
    {
        public int ListItemId { get; set; }
        public string Url { get; set; }
        public string Title { get; set; }
        public string ArticleCategory { get; set; }
        public string ArticleTagsString { get; set; }
        public string ArticleSummary { get; set; }
        public string ArticleContent { get; set; }
        public string Author { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
    }

    /// <summary>
    /// Same keyed structure as the article collection; duplicate ListItemIds throw on Add.
    /// </summary>
    public class HKBArticleTemplateInfoCollection : KeyedCollection<int, HKBArticleTemplateInfo>
    {
        public HKBCategoryInfoCollection Categories { get; private set; }

        protected override int GetKeyForItem(HKBArticleTemplateInfo item)
        {
            return item.ListItemId;
        }

        public HKBArticleTemplateInfo TryGetByListItemId(int id)
        {
            if (Contains(id))
                return base[id];
            return null;
        }

        /// <summary>
        /// An empty SPQuery has no Where clause and no OrderBy, so every template item is returned
        /// in the list's default order.
        /// </summary>
        public static HKBArticleTemplateInfoCollection LoadAllTemplatesFromList(SPWeb kbWeb)
        {
            SPQuery query = new SPQuery();
            HKBArticleTemplateInfoCollection results = LoadItemsFromListWithQuery(kbWeb, query);
            return results;
        }

        public static HKBArticleTemplateInfoCollection LoadTemplatesFromListFilteredByCategory(SPWeb kbWeb, int categoryId)
        {
            SPQuery query = new SPQuery();
            string queryFormat = string.Format(
                "<OrderBy><FieldRef Name='{0}'/></OrderBy>" +
                "<Where><Eq><FieldRef Name='{1}' LookupId='TRUE'/><Value Type='Lookup'>{2}</Value></Eq></Where>",
                "Created",
                "ArticleCategory",
                categoryId);
            query.Query = queryFormat;
            return LoadItemsFromListWithQuery(kbWeb, query);
        }

        public static HKBArticleTemplateInfoCollection LoadTemplatesFromListFilteredByTag(SPWeb kbWeb, string tag)
        {
            SPQuery query = new SPQuery();
            string queryFormat = string.Format(
                "<OrderBy><FieldRef Name='{0}'/></OrderBy>" +
                "<Where><Contains><FieldRef Name='{1}' /><Value Type='Text'>{2}</Value></Contains></Where>",
                "Created",
                "ArticleTagsString",
                ";" + System.Security.SecurityElement.Escape(tag) + ";");
            query.Query = queryFormat;
            return LoadItemsFromListWithQuery(kbWeb, query);
        }

        /// <summary>
        /// Private counterpart of the article loader; it throws the same exceptions for a null web
        /// or a missing list, but adds every item with no moderation or visibility check.
        /// </summary>
        private static HKBArticleTemplateInfoCollection LoadItemsFromListWithQuery(SPWeb kbWeb, SPQuery query)
        {
            if (kbWeb == null)
                throw new ArgumentNullException("kbWeb");

            HKBArticleTemplateInfoCollection results = new HKBArticleTemplateInfoCollection();

            // Fill Categories collection
            results.Categories = HKBCategoryInfoCollection.LoadFromList(kbWeb, false);

            // Load Article Templates
            SPList articleList = kbWeb.TryGetList("Lists/HKBArticleTemplate");
            if (articleList == null)
            {
                string errorMessage = string.Format("Unable to find list: {0}", "Lists/HKBArticleTemplate");
                HKBLog.WriteVerbose(TraceSeverity.High, errorMessage);
                throw new InvalidOperationException(errorMessage);
            }
            SPListItemCollection items = articleList.GetItems(query);
            foreach (SPListItem item in items)
            {
                HKBArticleTemplateInfo info = CreateInfoFromListItem(item, results);
                results.Add(info);
            }

            return results;
        }

        private static HKBArticleTemplateInfo CreateInfoFromListItem(SPListItem item, HKBArticleTemplateInfoCollection allArticles)
        {
            object si_articleContent = item["ArticleContent"];
            object si_articleSummary = item["ArticleSummary"];
            object si_articleAuthor = item["Author"];
            object si_created = item["Created"];
            object si_modified = item["Modified"];
            object si_articleTagsString = item["ArticleTagsString"];
            object si_articleCategory = item["ArticleCategory"];
            HKBCategoryInfo category = null;
            if (si_articleCategory != null)
            {
                // A lookup value that fails to parse is ignored, leaving category null and
                // ArticleCategory empty, so one bad item does not abort the whole load.
                try
                {
                    SPFieldLookupValue categoryLookup = new SPFieldLookupValue(si_articleCategory.ToString());
                    if (allArticles.Categories.Contains(categoryLookup.LookupId))
                        category = allArticles.Categories[categoryLookup.LookupId];
                }
                catch { }
            }

            // Author keeps the raw user field string, and Title comes from item.Name as in the
            // article loader.
            HKBArticleTemplateInfo info = new HKBArticleTemplateInfo()
            {
                ListItemId = item.ID,
                Title = item.Name,
                ArticleCategory = (category == null) ? string.Empty : category.Name,
                ArticleContent = (si_articleContent == null ? string.Empty : si_articleContent.ToString()),
                ArticleSummary = (si_articleSummary == null ? string.Empty : si_articleSummary.ToString()),
                ArticleTagsString = (si_articleTagsString == null ? string.Empty : si_articleTagsString.ToString()),
                Created = (si_created == null ? DateTime.MinValue : (DateTime)si_created),
                Modified = (si_modified == null ? DateTime.MinValue : (DateTime)si_modified),
                Author = (si_articleAuthor == null ? string.Empty : si_articleAuthor.ToString()),
            };
            return info;
        }
    }
}
