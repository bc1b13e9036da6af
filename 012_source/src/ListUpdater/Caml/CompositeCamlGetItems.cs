using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement.CsomHelpers.Caml
{
    /// <summary>
    /// Downloads the items of several queries one query after another.
    /// </summary>
    public class CompositeCamlGetItems : ICamlGetItems
    {
        private readonly Queue<ICamlGetItems> _camlGetItemsQueue = new Queue<ICamlGetItems>();
        private ICamlGetItems _current;

        public CompositeCamlGetItems(IEnumerable<ICamlGetItems> camlGetItems)
        {
            if (camlGetItems == null)
            {
                throw new ArgumentNullException("camlGetItems");
            }

            foreach (var c in camlGetItems)
            {
                c.NetworkError += new EventHandler<RetriableNetworkErrorEventArgs>(RaiseNetworkError);
                _camlGetItemsQueue.Enqueue(c);
            }

            if (_camlGetItemsQueue.Count == 0)
            {
                _camlGetItemsQueue.Enqueue(new NullCamlGetItems()); // add at least one dummy item to avoid some null-checks
            }

            _current = _camlGetItemsQueue.Dequeue();
        }


        /// <summary>
        /// Gets whether this query has more items.
        /// </summary>
        public bool HasMoreItems
        {
            get { return _camlGetItemsQueue.Count > 0 || _current.HasMoreItems; }
        }

        /// <summary>
        /// Gets the items downloaded by the last call to DownloadNextPage.
        /// </summary>
        public IEnumerable<ListItem> Items
        {
            get 
            {
                var items = _current?.Items;
                if (items == null)
                {
                    throw new InvalidOperationException();
                }
                return items;
            }
        }

        /// <summary>
        /// Not supported, because a composite query cannot save its state.
        /// </summary>
        public string PageInfo
        { 
            get { throw new InvalidOperationException("Composite query cannot save its state."); }
        }


        public event EventHandler<RetriableNetworkErrorEventArgs> NetworkError;

        protected void RaiseNetworkError(object sender, RetriableNetworkErrorEventArgs args)
        {
            this.NetworkError?.Invoke(sender, args);
        }


        /// <summary>
        /// Downloads the next page. Use the Items property to get the actual items.
        /// </summary>
        public void DownloadNextPage()
        {           
            if (!_current.HasMoreItems)
            {
                MoveToNextQuery();
            }
            
            if (_current.HasMoreItems)
            {
                _current.DownloadNextPage();
            }
        }
        
        protected void MoveToNextQuery()
        {
            while (!_current.HasMoreItems && _camlGetItemsQueue.Count > 0)
            {
                _current = _camlGetItemsQueue.Dequeue();
            }
        }
    }
}
