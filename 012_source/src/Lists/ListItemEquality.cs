/*
 * Compares list items by Id alone. The static property returns a new comparer each time it is
 * read.
 */
using System.Collections.Generic;

namespace HarePoint.WorkflowManagement.Lists
{
    public static class ListItemEquality
    {
        public static IEqualityComparer<ListItem> IdEqualityComparer => new ListItemIdEqualityComparer();
    }

    class ListItemIdEqualityComparer : IEqualityComparer<ListItem>
    {
        public bool Equals(ListItem x, ListItem y)
        {
            // Two nulls count as equal; one null and one item never do.
            if (x == null && y == null)
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            return x.Id.Equals(y.Id);
        }

        /// <summary>
        /// Hashes only Id so that it agrees with Equals; obj must not be null.
        /// </summary>
        public int GetHashCode(ListItem obj)
        {
            return obj.Id.GetHashCode();
        }
    }
}
