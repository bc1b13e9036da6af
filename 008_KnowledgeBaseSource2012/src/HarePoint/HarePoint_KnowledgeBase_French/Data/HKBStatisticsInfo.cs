/*
 * Deletes every statistics entry whose ArticleId lookup points at the given article, logging
 * rather than throwing on errors.
 */
using System;
using Microsoft.SharePoint;
using HarePoint.KnowledgeBase.Extensions;
using HarePoint.KnowledgeBase.Diagnostics;

namespace HarePoint.KnowledgeBase.Data
{
    public class HKBStatisticsInfo
    {
        public static void DeleteStatisticsForArticle(SPWeb kbWeb, int articleId)
        {
            try
            {
                SPList statisticsList = kbWeb.TryGetList("Lists/HKBStatistics");

                SPQuery query = new SPQuery();
                // LookupId='TRUE' makes the CAML compare the lookup's numeric ID, not its display
                // text.
                string queryText = string.Format("<Where><Eq><FieldRef Name='{0}' LookupId='TRUE'/><Value Type='Lookup'>{1}</Value></Eq></Where>",
                                                    "ArticleId", articleId);
                query.Query = queryText;
                SPListItemCollection items = statisticsList.GetItems(query);
                int count = items.Count;
                // Deleting walks from the last index down, so removing an item does not shift the
                // positions of the items still to be visited.
                for (int i = count - 1; i >= 0; i--)
                {
                    items[i].Delete();
                    count--;
                }
            }
            catch (Exception ex)
            {
                HKBLog.WriteException(ex, "Unable to delete article statistics. ArticleId: {0}", articleId);
            }
        }
    }
}
