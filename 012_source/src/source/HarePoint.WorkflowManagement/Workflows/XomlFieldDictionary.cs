using System;
using System.Collections.Generic;

namespace HarePoint.WorkflowManagement.Workflows
{
    /// <summary>
    /// Titles of the list fields a workflow references, keyed by <see cref="XomlField"/> (internal name and list ID).
    /// </summary>
    public class XomlFieldDictionary : Dictionary<XomlField, string>
    {
        public void Add(string internalName, Guid parentListId, string title)
        {
            this[new XomlField(internalName, parentListId)] = title;
        }

        public bool ContainsKey(string internalName, Guid parentListId)
        {
            return ContainsKey(new XomlField(internalName, parentListId));
        }

        public string GetValue(string internalName, Guid parentListId)
        {
            string title;
            return TryGetValue(new XomlField(internalName, parentListId), out title) ? title : null;
        }
    }
}
