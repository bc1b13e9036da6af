/*
 * Pages through a SharePoint list over CSOM with CAML queries built from a where clause and view
 * settings. Each DownloadNextPage call builds a query, passes it through the overridable
 * OnQueryCreated hook, and runs it with retries, forwarding network errors to NetworkError
 * subscribers. It then keeps the server's paging position for the next call and filters the page
 * through the overridable OnItemFound. _currentItems marks that a page has been fetched, and
 * _currentPosition carries the token between pages. PageInfo exposes that token so a caller can
 * save it and later resume.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;

using HarePoint.WorkflowManagement.CsomHelpers;

using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement.CsomHelpers.Caml
{
    internal class CamlGetItems : ICamlGetItems
    {
        protected static readonly int ViewThreshold = 99500;

        protected readonly ICamlWhere _camlWhere;

        protected readonly List _list;
        protected readonly ViewSettings _viewSettings;
        /// <summary>
        /// Null until the first page is downloaded, and HasStarted depends on that.
        /// </summary>
        protected ListItemCollection _currentItems;

        /// <summary>
        /// Paging token returned with the last page, and null once the server reports no further
        /// page.
        /// </summary>
        protected ListItemCollectionPosition _currentPosition;

        protected string _folderServerRelativeUrl;

        protected IEnumerable<ListItem> _items;

        public CamlGetItems(List list, ICamlWhere camlWhere, ViewSettings viewSettings)
        {
            this._list = list ?? throw new ArgumentNullException("list");
            this._camlWhere = camlWhere ?? throw new ArgumentNullException("camlWhere");
            this._viewSettings = viewSettings ?? throw new ArgumentNullException("viewSettings");
        }

        public string FolderServerRelativeUrl
        {
            get
            {
                return this._folderServerRelativeUrl;
            }

            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    // Resolves the given url through SharePointWebHelper and stores the
                    // ServerRelativeUrl of the folder it returns, not the raw input.
                    _folderServerRelativeUrl = new SharePointWebHelper(_list.Context, _list.ParentWeb).GetFolderByServerRelativeUrl(value).ServerRelativeUrl;
                }
                else
                {
                    // Blank or whitespace input leaves the query's folder unset.
                    _folderServerRelativeUrl = null;
                }
            }
        }

        public bool HasMoreItems
        {
            // Before any download this is true, after a page that returned a position it is true,
            // and after a page with a null position it is false.
            get { return !HasStarted || _currentPosition != null; }
        }

        public virtual IEnumerable<ListItem> Items
        {
            get
            {
                // Items has no value until a page has been fetched.
                return _items ?? throw new InvalidOperationException("You must call DownloadNextPage first.");
            }
        }

        public string PageInfo
        {
            get { return _currentPosition?.PagingInfo; }
            // Lets a caller resume from a saved token, while null clears the position so the next
            // query starts at the first page.
            set { _currentPosition = value == null ? null : new ListItemCollectionPosition { PagingInfo = value }; }
        }

        protected bool HasStarted
        {
            get { return _currentItems != null; }
        }
        
        public event EventHandler<RetriableNetworkErrorEventArgs> NetworkError;

        protected void RaiseNetworkError(object sender, RetriableNetworkErrorEventArgs args)
        {
            this.NetworkError?.Invoke(sender, args);
        }

        public virtual void DownloadNextPage()
        {
            var query = OnQueryCreated(CreateQuery());
            ListItemCollection currentItems = null;
            // A new retry wrapper is created for each page, so the handler is attached to that
            // page's wrapper only.
            var retryClientQuery = new RetryableClientQuery(_list.Context);
            retryClientQuery.NetworkError += new EventHandler<RetriableNetworkErrorEventArgs>(RaiseNetworkError);
            retryClientQuery.ExecuteQuery(() =>
            {
                // The lambda assigns currentItems each time it runs, so the last run's collection
                // is the one kept.
                currentItems = _list.GetItems(query);
                _list.Context.Load(currentItems);
            });

            _currentItems = currentItems;
            _currentPosition = currentItems.ListItemCollectionPosition;
            // ToArray evaluates the filter once, so OnItemFound runs once per item per page rather
            // than on each enumeration.
            _items = currentItems.Where(i => OnItemFound(i)).ToArray();
        }

        protected CamlQuery CreateQuery()
        {
            var viewXml = new ViewXml(_camlWhere, _viewSettings);

            // The view must name at least one field, so ID is added when none is configured.
            if (viewXml.Settings.ViewFields.Count == 0)
            {
                viewXml.Settings.ViewFields.Add("ID");
            }

            return new CamlQuery
            {
                ViewXml = viewXml.ToViewXml(),
                ListItemCollectionPosition = _currentPosition,
                FolderServerRelativeUrl = FolderServerRelativeUrl
            };
        }

        /// <summary>
        ///     Gets called when <see cref="CamlQuery" /> is created. It can be overriden to modify the query before execution.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <returns>A query that can be modified.</returns>
        protected virtual CamlQuery OnQueryCreated(CamlQuery query)
        {
            return query;
        }

        /// <summary>
        ///     Determines whether an item is accepted to be transfered to the client side.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>Is item valid?</returns>
        [Pure]
        protected virtual bool OnItemFound(ListItem item)
        {
            return true;
        }
    }
}
