using System.Collections.Generic;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// A dictionary of limited size: when full, adding an entry drops the oldest one.
    /// </summary>
    /// <typeparam name="TKey">The key type.</typeparam>
    /// <typeparam name="TValue">The value type.</typeparam>
    public class QueuedCache<TKey, TValue>
    {
        private readonly int _capacity;
        private readonly Dictionary<TKey, TValue> _values;
        private readonly Queue<TKey> _order = new Queue<TKey>();

        /// <summary>
        /// Initializes a new instance of the <see cref="QueuedCache{TKey, TValue}"/> class.
        /// </summary>
        /// <param name="capacity">The number of entries kept.</param>
        /// <param name="comparer">Compares the keys.</param>
        public QueuedCache(int capacity, IEqualityComparer<TKey> comparer)
        {
            _capacity = capacity;
            _values = new Dictionary<TKey, TValue>(comparer);
        }

        /// <summary>
        /// Gets the value of a key, if it is kept.
        /// </summary>
        public bool TryGetValue(TKey key, out TValue value)
        {
            return _values.TryGetValue(key, out value);
        }

        /// <summary>
        /// Returns whether a key is kept.
        /// </summary>
        public bool ContainsKey(TKey key)
        {
            return _values.ContainsKey(key);
        }

        /// <summary>
        /// Adds an entry, dropping the oldest when the cache is full.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            _values.Add(key, value);
            _order.Enqueue(key);
            while (_order.Count > _capacity)
            {
                _values.Remove(_order.Dequeue());
            }
        }
    }
}
