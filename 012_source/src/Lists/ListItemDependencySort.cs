using System;
using System.Collections.Generic;
using System.Linq;
using HarePoint.WorkflowMigrator.Common.TopologicalSort;

namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// Sorts list items based on their lookup fields dependencies.
    /// </summary>
    public class ListItemDependencySort
    {
        private readonly IEnumerable<ListItem> listItems;

        /// <summary>
        /// Initializes a new instance of the ListItemDependencySort class.
        /// </summary>
        /// <param name="listItems">The list items to sort.</param>
        /// <exception cref="ArgumentNullException"><paramref name="listItems"/> is null.</exception>
        /// <exception cref="ArgumentException">'listItems' collection cannot contain empty elements.</exception>
        public ListItemDependencySort(IEnumerable<ListItem> listItems)
        {
            if (listItems == null)
            {
                throw new ArgumentNullException(nameof(listItems));
            }

            if (listItems.Any(li => li == null))
            {
                throw new ArgumentException("'listItems' collection cannot contain empty elements.");
            }

            this.listItems = listItems.Distinct(ListItemEquality.IdEqualityComparer);
        }

        /// <summary>
        /// Occurs when cycle dependency is detected. The detected reference doesn't get applied.
        /// </summary>
        public event EventHandler<LogMessageEventArgs> CycleReferenceDetected;

        /// <summary>
        /// Gets list items sorted by dependency.
        /// </summary>
        /// <returns>The list items sorted by dependency.</returns>
        public IEnumerable<ListItem> GetSorted()
        {
            var sort = new DfsTopologicalSortNew<ListItem>(ListItemEquality.IdEqualityComparer);
            sort.CycleReferenceAdded += (s, a) =>
            {
                this.OnCycleReferenceDetected($"Could not add dependency from list '{a.Item.Title}' to '{a.Reference.Title}' because it will create a cyclic dependency {string.Join("-", a.DependencyChain.Select(x => x.Title))}.");
            };

            foreach (var item in this.listItems)
            {
                sort.Add(item);

                foreach (var reference in this.GetReferences(item))
                {
                    sort.Add(item, reference);
                }
            }

            return sort.GetOrderedItems();
        }

        protected void OnCycleReferenceDetected(string message)
        {
            this.CycleReferenceDetected?.Invoke(this, new LogMessageEventArgs(message));
        }

        private ListItem GetByName(string name)
        {
            return this.listItems.FirstOrDefault(li => li.Title.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        private IEnumerable<ListItem> GetReferences(ListItem item)
        {
            return item.Columns
                .Where(c => c.FieldTypeKind == 7 && !string.IsNullOrEmpty(c.LookupList))
                .Select(c => c.LookupList)
                .Select(n => this.GetByName(n))
                .Where(li => li != null)
                .ToArray();
        }
    }
}
