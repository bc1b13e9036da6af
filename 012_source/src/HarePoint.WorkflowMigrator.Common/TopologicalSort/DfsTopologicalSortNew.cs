using System;
using System.Collections.Generic;
using System.Linq;

namespace HarePoint.WorkflowMigrator.Common.TopologicalSort
{
    /// <summary>
    /// Orders items so that every item comes after the items it depends on (depth-first topological sort),
    /// keeping the order of addition otherwise. A dependency that would close a cycle is not added;
    /// <see cref="CycleReferenceAdded"/> reports it.
    /// </summary>
    /// <typeparam name="T">The item type.</typeparam>
    public class DfsTopologicalSortNew<T>
    {
        private readonly IEqualityComparer<T> _comparer;
        private readonly List<T> _items = new List<T>();
        private readonly Dictionary<T, List<T>> _dependencies;

        /// <summary>
        /// Initializes a new instance of the <see cref="DfsTopologicalSortNew{T}"/> class.
        /// </summary>
        /// <param name="comparer">Tells which items are the same.</param>
        public DfsTopologicalSortNew(IEqualityComparer<T> comparer)
        {
            _comparer = comparer ?? EqualityComparer<T>.Default;
            _dependencies = new Dictionary<T, List<T>>(_comparer);
        }

        /// <summary>
        /// Occurs when a dependency is not added because it would close a cycle.
        /// </summary>
        public event EventHandler<CycleReferenceEventArgs<T>> CycleReferenceAdded;

        /// <summary>
        /// Adds an item (once).
        /// </summary>
        public void Add(T item)
        {
            if (!_dependencies.ContainsKey(item))
            {
                _items.Add(item);
                _dependencies.Add(item, new List<T>());
            }
        }

        /// <summary>
        /// Adds a dependency: <paramref name="item"/> comes after <paramref name="dependsOn"/>.
        /// </summary>
        public void Add(T item, T dependsOn)
        {
            Add(item);
            Add(dependsOn);

            var chain = FindPath(dependsOn, item);
            if (_comparer.Equals(item, dependsOn) || chain != null)
            {
                var handler = CycleReferenceAdded;
                if (handler != null)
                {
                    var cycle = new List<T> { item };
                    cycle.AddRange(chain ?? new List<T> { dependsOn });
                    handler(this, new CycleReferenceEventArgs<T>(item, dependsOn, cycle));
                }

                return;
            }

            var dependencies = _dependencies[item];
            if (!dependencies.Contains(dependsOn, _comparer))
            {
                dependencies.Add(dependsOn);
            }
        }

        /// <summary>
        /// Returns the items in dependency order.
        /// </summary>
        public IEnumerable<T> GetOrderedItems()
        {
            var result = new List<T>(_items.Count);
            var visited = new HashSet<T>(_comparer);
            foreach (var item in _items)
            {
                Visit(item, visited, result);
            }

            return result;
        }

        private void Visit(T item, HashSet<T> visited, List<T> result)
        {
            if (!visited.Add(item))
            {
                return;
            }

            foreach (var dependency in _dependencies[item])
            {
                Visit(dependency, visited, result);
            }

            result.Add(item);
        }

        /// <summary>
        /// Finds a chain of dependencies from <paramref name="from"/> to <paramref name="to"/> (both included), or null.
        /// </summary>
        private List<T> FindPath(T from, T to)
        {
            var visited = new HashSet<T>(_comparer);
            var path = new List<T>();
            return FindPath(from, to, visited, path) ? path : null;
        }

        private bool FindPath(T current, T to, HashSet<T> visited, List<T> path)
        {
            if (!visited.Add(current))
            {
                return false;
            }

            path.Add(current);
            if (_comparer.Equals(current, to))
            {
                return true;
            }

            foreach (var dependency in _dependencies[current])
            {
                if (FindPath(dependency, to, visited, path))
                {
                    return true;
                }
            }

            path.RemoveAt(path.Count - 1);
            return false;
        }
    }
}
