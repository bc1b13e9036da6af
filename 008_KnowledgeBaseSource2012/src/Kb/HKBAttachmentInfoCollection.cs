/*
 * Manages attachment records kept as items in the "HKBAttachment" list, each linked to an article
 * through its "ArticleId" lookup. LoadFromArticleItem reads one article's attachments in Created
 * order and keys them by UniqueId. Sets of attachment ids travel as strings in which each GUID is
 * followed by ';'. UpdateListOfIds edits such a string, CreateStringListOfIds builds one from a
 * collection, and CreateListOfIdsFromString parses one. UpdateItemsByArticleListItem uses such a
 * string to bring the list in line with the UI: it deletes the article's unreferenced attachments
 * and points every referenced one at the article.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.ObjectModel;
using Microsoft.SharePoint;
using HarePoint.KnowledgeBase.Configuration;
using HarePoint.KnowledgeBase.Diagnostics;
using HarePoint.KnowledgeBase.Utils;
using Microsoft.SharePoint.Administration;
using HarePoint.KnowledgeBase.Extensions;

namespace HarePoint.KnowledgeBase.Data
{
    /// <summary>
    /// Keyed by UniqueId, so adding a second info with the same UniqueId throws ArgumentException.
    /// </summary>
    [Serializable]
    public class HKBAttachmentInfoCollection : KeyedCollection<Guid, HKBAttachmentInfo>
    {
        protected override Guid GetKeyForItem(HKBAttachmentInfo item)
        {
            return item.UniqueId;
        }

        /// <summary>
        /// Throws ArgumentNullException for a null web or item, and InvalidOperationException
        /// (after logging) when the list is missing. Each Url is built from the item name and the
        /// web only.
        /// </summary>
        public static HKBAttachmentInfoCollection LoadFromArticleItem(SPWeb kbWeb, SPListItem articleItem)
        {
            HKBAttachmentInfoCollection result = new HKBAttachmentInfoCollection();
            if (kbWeb == null)
                throw new ArgumentNullException("kbWeb");
            if (articleItem == null)
                throw new ArgumentNullException("articleItem");

            SPList attachemntsList = kbWeb.TryGetList("HKBAttachment");
            if (attachemntsList == null)
            {
                string errorMessage = string.Format("Unable to find list: {0}", "HKBAttachment");
                HKBLog.WriteVerbose(TraceSeverity.High, errorMessage);
                throw new InvalidOperationException(errorMessage);
            }

            SPQuery query = new SPQuery();
            // LookupId='TRUE' makes Eq compare the lookup's numeric id rather than its display
            // text. For article ID 7 the filter value is 7.
            string queryFormat = string.Format(
                "<OrderBy><FieldRef Name='{0}'/></OrderBy>" +
                "<Where><Eq><FieldRef Name='{1}' LookupId='TRUE'/><Value Type='Lookup'>{2}</Value></Eq></Where>",
                "Created",
                "ArticleId",
                articleItem.ID);
            query.Query = queryFormat;
            SPListItemCollection items = attachemntsList.GetItems(query);
            foreach (SPListItem item in items)
            {
                // A missing FriendlyName becomes an empty string, so callers never see null there.
                object friendlyName = item["FriendlyName"];

                HKBAttachmentInfo ai = new HKBAttachmentInfo()
                {
                    UniqueId = item.UniqueId,
                    Name = item.Name,
                    Url = UrlUtils.CreateAttachmentUrl(null, kbWeb, item.Name, null),
                    FriendlyName = (friendlyName == null ? string.Empty : friendlyName.ToString())
                };
                result.Add(ai);
            }

            return result;
        }

        /// <summary>
        /// Deletes all attachments for the specified article
        /// </summary>
        /// <param name="kbWeb"></param>
        /// <param name="articleId"></param>
        public static void DeleteAttachemntsForArticle(SPWeb kbWeb, int articleId)
        {
            if (kbWeb == null)
                throw new ArgumentNullException("kbWeb");
            // Only negative ids are rejected, so id 0 still runs the query.
            if (articleId < 0)
                throw new ArgumentException("articleItem");

            // Every failure, including a missing list, is logged and swallowed, so the caller gets
            // no sign that nothing was deleted.
            try
            {
                SPList attachemntsList = kbWeb.TryGetList("HKBAttachment");
                if (attachemntsList == null)
                {
                    string errorMessage = string.Format("Unable to find list: {0}", "HKBAttachment");
                    HKBLog.WriteVerbose(TraceSeverity.High, errorMessage);
                    throw new InvalidOperationException(errorMessage);
                }

                SPQuery query = new SPQuery();
                string queryFormat = string.Format(
                    "<OrderBy><FieldRef Name='{0}'/></OrderBy>" +
                    "<Where><Eq><FieldRef Name='{1}' LookupId='TRUE'/><Value Type='Lookup'>{2}</Value></Eq></Where>",
                    "Created",
                    "ArticleId",
                    articleId);
                query.Query = queryFormat;
                SPListItemCollection items = attachemntsList.GetItems(query);
                int count = items.Count;
                // Walks from the last index down, so removing an item never shifts the position of
                // an item not yet visited.
                for (int i = count - 1; i >= 0; i--)
                {
                    items[i].Delete();
                }
            }
            catch (Exception ex)
            {
                HKBLog.WriteException(ex, "Unable to delete article attachments. ArticleId: {0}", articleId);
            }
        }

        /// <summary>
        /// Ids are lowercased and the test is a case-sensitive ordinal Contains, so the string must
        /// hold ids in lowercase. For example, adding g to "" gives "g;", and adding g again leaves
        /// it unchanged. Removing uses Replace on "g;", which drops every occurrence.
        /// </summary>
        public static string UpdateListOfIds(string listOfIds, Guid attachmentUniqueId, bool add)
        {
            if (listOfIds == null)
                listOfIds = string.Empty;
            string attStr = attachmentUniqueId.ToString().ToLower();

            if (add)
            {
                if (!listOfIds.Contains(attStr))
                {
                    listOfIds = string.Concat(listOfIds, attStr, ';');
                }
            }
            else
            {
                if (listOfIds.Contains(attStr))
                {
                    listOfIds = listOfIds.Replace(attStr + ';', string.Empty);
                }
            }
            return listOfIds;
        }

        /// <summary>
        /// Guid formatting yields lowercase hex in the hyphenated form, which matches what
        /// UpdateListOfIds writes. An empty collection gives "".
        /// </summary>
        public string CreateStringListOfIds()
        {
            StringBuilder sb = new StringBuilder();
            foreach (HKBAttachmentInfo info in this)
            {
                sb.AppendFormat("{0};", info.UniqueId);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Null or empty input gives an empty list. The trailing ';' leaves an empty token, which
        /// RemoveEmptyEntries drops. Any other token that is not a GUID makes the Guid constructor
        /// throw FormatException.
        /// </summary>
        public static List<Guid> CreateListOfIdsFromString(string listOfIds)
        {
            List<Guid> result = new List<Guid>();
            if (string.IsNullOrEmpty(listOfIds))
                return result;

            string[] ids = listOfIds.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string id in ids)
            {
                result.Add(new Guid(id));
            }
            return result;
        }

        /// <summary>
        /// The id string is parsed first, so a malformed one throws before any item is changed.
        /// articleItem is used only to find the current attachments. articleId and articleTitle
        /// form the lookup value written to each referenced item.
        /// </summary>
        public static void UpdateItemsByArticleListItem(SPWeb kbWeb, SPListItem articleItem, int articleId, string articleTitle, string listOfReferredAttachmentIds)
        {
            if (kbWeb == null)
                throw new ArgumentNullException("kbWeb");
            if (articleItem == null)
                throw new ArgumentNullException("articleItem");

            List<Guid> referredItems = CreateListOfIdsFromString(listOfReferredAttachmentIds);

            SPList attachemntsList = kbWeb.TryGetList("HKBAttachment");
            if (attachemntsList == null)
            {
                string errorMessage = string.Format("Unable to find list: {0}", "HKBAttachment");
                HKBLog.WriteVerbose(TraceSeverity.High, errorMessage);
                throw new InvalidOperationException(errorMessage);
            }
            HKBAttachmentInfoCollection existingAttachments = LoadFromArticleItem(kbWeb, articleItem);

            // Delete items from list which do not match those included in UI
            foreach (HKBAttachmentInfo info in existingAttachments)
            {
                // Attachments the UI no longer lists are deleted from the list. An id that no
                // longer resolves is only traced.
                if (!referredItems.Contains(info.UniqueId))
                {
                    SPListItem existingItem = attachemntsList.GetItemByUniqueId(info.UniqueId);
                    if (existingItem == null)
                        HKBLog.WriteTrace(TraceSeverity.Medium, "Unknown existingItem in attachemnts: {0}", info.UniqueId);
                    else
                        existingItem.Delete();
                }
            }

            // Add new and (or) update existing items
            foreach (Guid referredId in referredItems)
            {
                // Referred ids not found in the list are traced at Medium severity and skipped.
                // They do not stop the loop.
                SPListItem referredItem = attachemntsList.GetItemByUniqueId(referredId);
                if (referredItem == null)
                    HKBLog.WriteTrace(TraceSeverity.Medium, "Unknown referredItem in attachemnts: {0}", referredId);
                else
                {
                    // Updata referred item to show that it is attached to an article now
                    referredItem["ArticleId"] = new SPFieldLookupValue(articleId, articleTitle);
                    // Items already linked to this article are rewritten too, so each referenced
                    // item gets one Update call.
                    referredItem.Update();
                }
            }
        }
    }
}
