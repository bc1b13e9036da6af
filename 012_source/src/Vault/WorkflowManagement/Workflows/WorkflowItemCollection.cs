/*
 * A plain List of WorkflowItem values whose debugger view shows only the count.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace HarePoint.WorkflowManagement.Workflows
{
    [DebuggerDisplay("Count = {Count}")]
    public class WorkflowItemCollection : List<WorkflowItem>
    {
        public WorkflowItemCollection() : base() { }
        public WorkflowItemCollection(int capacity) : base(capacity) { }
        /// <summary>
        /// Copies the items in order; a null sequence throws ArgumentNullException from the List
        /// constructor.
        /// </summary>
        public WorkflowItemCollection(IEnumerable<WorkflowItem> items) : base(items) { }
    }
}
