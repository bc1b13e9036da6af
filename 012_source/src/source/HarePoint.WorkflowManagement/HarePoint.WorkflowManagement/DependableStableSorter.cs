using System;
using System.Collections.Generic;
using System.Linq;
using HarePoint.WorkflowManagement.Columns;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// Orders items so that each comes after the items it depends on, keeping the original order otherwise.
    /// Dependencies that would close a cycle are ignored.
    /// </summary>
    /// <typeparam name="T">The item type.</typeparam>
    public class DependableStableSorter<T> where T : IDependable<T>
    {
        /// <summary>
        /// Returns the items in dependency order.
        /// </summary>
        public IList<T> Sort(IEnumerable<T> items)
        {
            if (items == null) throw new ArgumentNullException("items");

            var source = items.ToList();
            var result = new List<T>(source.Count);
            var state = new Dictionary<int, bool>(); // index -> done (false while being visited)

            for (int i = 0; i < source.Count; i++)
            {
                Visit(source, i, state, result);
            }

            return result;
        }

        private static void Visit(List<T> source, int index, Dictionary<int, bool> state, List<T> result)
        {
            if (state.ContainsKey(index))
            {
                return;
            }

            state[index] = false;
            var item = source[index];
            for (int j = 0; j < source.Count; j++)
            {
                if (j != index && item.IsDependOn(source[j]))
                {
                    Visit(source, j, state, result);
                }
            }

            state[index] = true;
            result.Add(item);
        }
    }
}
