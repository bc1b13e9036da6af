using System.Collections.Concurrent;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// A set that several threads can use at once.
    /// </summary>
    /// <typeparam name="T">The element type.</typeparam>
    public class ConcurrentSet<T>
    {
        private readonly ConcurrentDictionary<T, byte> _items = new ConcurrentDictionary<T, byte>();

        /// <summary>
        /// Adds an element; returns false when it was there already.
        /// </summary>
        public bool Add(T item)
        {
            return _items.TryAdd(item, 0);
        }

        /// <summary>
        /// Removes an element; returns false when it was not there.
        /// </summary>
        public bool Remove(T item)
        {
            byte value;
            return _items.TryRemove(item, out value);
        }

        /// <summary>
        /// Removes all elements.
        /// </summary>
        public void Clear()
        {
            _items.Clear();
        }

        /// <summary>
        /// Returns whether the set has the element.
        /// </summary>
        public bool Contains(T item)
        {
            return _items.ContainsKey(item);
        }
    }
}
