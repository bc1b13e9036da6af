/*
 * Tells whether a list holds 95500 items or more; if ItemCount is not already available, it is
 * loaded first through a retryable query.
 */
using System;

namespace HarePoint.WorkflowManagement.CsomHelpers
{
    public static class ListExtension
    {
        public static Boolean IsListViewThresholdExceeded(this Microsoft.SharePoint.Client.List list)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }
            if (!list.IsPropertyAvailable("ItemCount"))
            {
                new RetryableClientQuery(list.Context).ExecuteQuery(() => list.Context.Load(list, l => l.ItemCount), null);
            }
            return list.ItemCount >= 95500;
        }
    }
}
