/*
 * Reads the category list of a knowledge-base web into a collection keyed by each category's list
 * item ID. When details are requested, a second pass over the article list counts how many
 * articles point at each category through their lookup field. The count step needs the keyed
 * collection to be filled first, because it finds categories by ID. Category deletion is a
 * separate static helper that logs failures instead of throwing them.
 */
using System;
using Microsoft.SharePoint;
using HarePoint.KnowledgeBase.Extensions;
using HarePoint.KnowledgeBase.Diagnostics;
using Microsoft.SharePoint.Administration;


namespace HarePoint.KnowledgeBase.Data
{
    public class HKBCategoryInfoCollection : System.Collections.ObjectModel.KeyedCollection<int, HKBCategoryInfo>
    {
        /// <summary>
        /// The SharePoint item ID is the key, so adding two categories with the same ID throws from
        /// the base collection.
        /// </summary>
        protected override int GetKeyForItem(HKBCategoryInfo item)
        {
            return item.ListItemId;
        }

        public static HKBCategoryInfoCollection LoadFromList(SPWeb kbWeb, bool withDetails)
        {
            if (kbWeb == null)
                throw new ArgumentNullException("kbWeb");

            HKBCategoryInfoCollection result = new HKBCategoryInfoCollection();

            // A missing list is logged and then raised as InvalidOperationException rather than
            // returning an empty collection.
            SPList list = kbWeb.TryGetList("Lists/HKBCategory");
            if (list == null)
            {
                string msg = string.Format("Unable to find list: {0}", "Lists/HKBCategory");
                HKBLog.WriteVerbose(TraceSeverity.High, msg);
                throw new InvalidOperationException(msg);
            }
            SPQuery query = new SPQuery();
            SPListItemCollection items = list.GetItems(query);

            foreach (SPListItem item in items)
            {
                object desc = item["Description"];

                HKBCategoryInfo categoryInfo = new HKBCategoryInfo
                {
                    ListItemId = item.ID,
                    Name = item.Name,
                    Description = (desc != null) ? desc.ToString() : string.Empty,
                    ItemCount = 0
                };
                result.Add(categoryInfo);
            }

            if (withDetails)
                LoadDetails(kbWeb, result);
            return result;
        }

        /// <summary>
        /// Every article with a category lookup adds one to that category's count; for example a
        /// stored value "3;#Network" parses to lookup ID 3. Articles whose ID is not in the
        /// collection are skipped.
        /// </summary>
        private static void LoadDetails(SPWeb kbWeb, HKBCategoryInfoCollection result)
        {
            SPList list = kbWeb.TryGetList("Lists/HKBArticle");
            SPQuery query = new SPQuery();
            SPListItemCollection items = list.GetItems(query);

            foreach (SPListItem item in items)
            {
                object category = item["ArticleCategory"];
                if (category != null)
                {
                    SPFieldLookupValue lookupValue = new SPFieldLookupValue(category.ToString());
                    HKBCategoryInfo categoryInfo = result.TryGetByListItemId(lookupValue.LookupId);
                    if (categoryInfo != null)
                    {
                        categoryInfo.ItemCount++;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null instead of throwing KeyNotFoundException when the ID is absent.
        /// </summary>
        public HKBCategoryInfo TryGetByListItemId(int id)
        {
            if (Contains(id))
                return this[id];
            return null;
        }

        public static void DeleteCategory(SPWeb kbWeb, SPList categoriesList, int categoryId)
        {
            // Negative IDs are ignored without any call to the list.
            if (categoryId < 0)
                return;

            try
            {
                SPListItem item = categoriesList.GetItemById(categoryId);
                item.Delete();
            }
            catch (Exception ex)
            {
                HKBLog.WriteException(ex, "Unable to delete category");
            }
        }
    }
}
