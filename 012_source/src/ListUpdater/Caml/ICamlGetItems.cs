using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement.CsomHelpers.Caml
{
    /// <summary>
    /// A CAML query over a list read page by page.
    /// </summary>
    public interface ICamlGetItems
    {
        bool HasMoreItems { get; }

        IEnumerable<ListItem> Items { get; }

        string PageInfo { get; }

        event EventHandler<RetriableNetworkErrorEventArgs> NetworkError;

        void DownloadNextPage();
    }
}
