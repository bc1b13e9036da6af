/*
 * Plain data holder for one category: its list item id, name, description, item count and URL,
 * with no logic of its own.
 */
using HarePoint.KnowledgeBase.Configuration;
using HarePoint.KnowledgeBase.Diagnostics;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using HarePoint.KnowledgeBase.Utils;
using HarePoint.KnowledgeBase.Extensions;

namespace HarePoint.KnowledgeBase.Data
{
    public class HKBCategoryInfo
    {
        public int ListItemId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int ItemCount { get; set; }
        public string Url { get; set; }
    }
}
