using System;
using System.Collections.Generic;
using System.Linq;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// Items to query in pages: the caller takes items one by one (<see cref="GetPagedItem"/>), builds a query for
    /// each, and executes the page with <c>ClientContextEx.ExecutePagedQuery</c>; the items of a page that failed
    /// are put back in front to be taken again.
    /// </summary>
    /// <typeparam name="T">The item type.</typeparam>
    public class PagedItemCollection<T>
    {
        private readonly LinkedList<T> _pending;
        private List<T> _page = new List<T>();

        /// <summary>
        /// Initializes a new instance of the <see cref="PagedItemCollection{T}"/> class.
        /// </summary>
        /// <param name="items">The items to query.</param>
        public PagedItemCollection(IEnumerable<T> items)
        {
            if (items == null) throw new ArgumentNullException("items");
            _pending = new LinkedList<T>(items.ToList());
        }

        /// <summary>
        /// Gets the number of items not taken yet.
        /// </summary>
        public int Count
        {
            get { return _pending.Count; }
        }

        /// <summary>
        /// Takes the next item into the current page.
        /// </summary>
        public T GetPagedItem()
        {
            var item = _pending.First.Value;
            _pending.RemoveFirst();
            _page.Add(item);
            return item;
        }

        /// <summary>
        /// Gets the number of items in the current page.
        /// </summary>
        public int GetPageItemsCount()
        {
            return _page.Count;
        }

        /// <summary>
        /// Ends the current page and returns its items.
        /// </summary>
        internal IList<T> TakePage()
        {
            var page = _page;
            _page = new List<T>();
            return page;
        }

        /// <summary>
        /// Puts the items of a failed page back in front, in their order.
        /// </summary>
        internal void Return(IList<T> page)
        {
            for (int i = page.Count - 1; i >= 0; i--)
            {
                _pending.AddFirst(page[i]);
            }
        }
    }
}
