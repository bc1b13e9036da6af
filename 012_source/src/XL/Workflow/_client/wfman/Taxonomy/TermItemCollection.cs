/*
 * A List of TermItem under its own type, with constructors mirroring List's: empty, preset
 * capacity, or copied from a sequence; the debugger shows its count.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace HarePoint.WorkflowManagement.Taxonomy
{
    [DebuggerDisplay("Count = {Count}")]
    public class TermItemCollection : List<TermItem>
    {
        public TermItemCollection()
        {
        }

        public TermItemCollection(int capacity)
            : base(capacity)
        {
        }

        public TermItemCollection(IEnumerable<TermItem> coll)
            : base(coll)
        {
        }
    }
}
