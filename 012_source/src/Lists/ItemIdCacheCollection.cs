using System;
using System.Collections.Generic;
using HarePoint.WorkflowManagement.ListFieldValues;

namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// The item id maps of the lists migrated so far, by source list title (lookups into them are remapped).
    /// </summary>
    public class ItemIdCacheCollection : Dictionary<string, IItemIdCache>
    {
        public ItemIdCacheCollection()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }

    /// <summary>
    /// Source item id to target item id map of one list.
    /// </summary>
    public class ItemIdCache : Dictionary<int, int>, IItemIdCache
    {
    }
}
