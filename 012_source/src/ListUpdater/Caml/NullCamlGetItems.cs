/*
 * Stands in for a paged item source that has nothing to return. HasMoreItems is always false and
 * Items is always an empty array. NetworkError is never raised here. Callers that check
 * HasMoreItems before downloading never reach DownloadNextPage, which always throws.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement.CsomHelpers.Caml
{
    /// <summary>
    /// Dummy items, never return anything
    /// </summary>
    internal class NullCamlGetItems : ICamlGetItems
    {
        public bool HasMoreItems
        {
            get { return false;  }
        }

        public IEnumerable<ListItem> Items
        {
            get { return new ListItem[0]; }
        }

        public string PageInfo
        {
            get { return string.Empty; }
        }
        
        public event EventHandler<RetriableNetworkErrorEventArgs> NetworkError;

        public void DownloadNextPage()
        {            
            // Throws on every call, so callers must check HasMoreItems first, and here it is
            // always false.
            throw new InvalidOperationException();
        }
    }
}
