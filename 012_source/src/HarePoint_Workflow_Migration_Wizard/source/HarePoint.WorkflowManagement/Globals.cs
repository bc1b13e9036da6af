/*
 * Shared tuning values for the library: paging row limits, retry count, a fixed list id,
 * connection limits, the list view threshold and a thread count.
 */
using System;

namespace HarePoint.WorkflowManagement
{
    public static class Globals
    {
        public static readonly int RowLimit = 16;

        public static readonly int RowLimitDecrement = 5;

        /// <summary>
        /// Sets the number of tries in FormServerDetector.Run.
        /// </summary>
        public static readonly int MaxAttempts = 5;

        public static readonly Guid NewWorkflowListId = new Guid("{AA8FB3DF-02B2-476F-A7C6-8C8F045DE83F}");

        public static readonly int MaxServicePoints = 20;
        public static readonly int DefaultConnectionLimit = 100;

        /// <summary>See http://msdn.microsoft.com/en-us/library/hh957381.aspx.</summary>
        public static readonly int ListViewThreshold = 4950;

        public static readonly int MaxThreads = 6;
    }
}
