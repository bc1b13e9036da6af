/*
 * A List of ListItem values that keeps the empty, capacity and copy constructors of its base, and
 * shows its Count in the debugger.
 */
using HarePoint.WorkflowManagement.Lists;
namespace HarePoint.WorkflowManagement.Lists
{
    [System.Diagnostics.DebuggerDisplay("Count = {Count}")]
    public class ListItemCollection : System.Collections.Generic.List<ListItem>
    {
        public ListItemCollection() { }
        public ListItemCollection(int capacity) : base(capacity) { }
        public ListItemCollection(System.Collections.Generic.IEnumerable<ListItem> items) : base(items) { }
    }
}
