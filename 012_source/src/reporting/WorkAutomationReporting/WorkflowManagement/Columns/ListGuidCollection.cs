using System;
using System.Collections.Generic;

namespace HarePoint.WorkflowManagement.Columns
{
    public class ListGuidCollection : Dictionary<Guid, string>
    {
        public ListGuidCollection() : base()
        {
        }

        public bool TryGetByTitle(string title, out Guid id)
        {
            foreach (var kvp in this)
            {
                if (kvp.Value != null && kvp.Value.Equals(title, StringComparison.OrdinalIgnoreCase))
                {
                    id = kvp.Key;
                    return true;
                }
            }
            id = Guid.Empty;
            return false;
        }
    }
}
