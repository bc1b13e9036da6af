/*
 * Searches a SharePoint web with a query text, under a settable throttle size.
 */
using Microsoft.SharePoint;

namespace HarePoint.KnowledgeBase.Search
{
    public interface ISearcher
    {
        uint ThrottleSize { get; set; }

        object SearchItems(SPWeb web, string query);
    }
}
