using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;

using NLog;

namespace HarePoint.WorkflowManagement.CsomHelpers.Caml
{
    using Microsoft.SharePoint.Client;

    /// <summary>
    ///     Defines methods for creating CAML get items queries for a list.
    /// </summary>
    public class CamlGetItemsFactory : ICamlGetItemsFactory
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly List _list;

        /// <summary>
        ///     Initializes a new instance of the <see cref="CamlGetItemsFactory" /> class specifying the client side list as
        ///     argument.
        /// </summary>
        /// <param name="list">The client side list.</param>
        public CamlGetItemsFactory(List list)
        {
            this._list = list ?? throw new ArgumentNullException("list");
        }

        /// <summary>
        ///     Creates a new CAML get items query that returns all items of the list.
        /// </summary>
        /// <param name="scope">The query scope.</param>
        /// <param name="viewFields">The field names of the view.</param>
        /// <returns>A CAML get items query.</returns>
        [Pure]
        public ICamlGetItems CreateAllItemsQuery(CamlQueryScope scope, params string[] viewFields)
        {
            return this.CreateAllItemsQuery(new string[] { }, scope, viewFields);
        }

        /// <summary>
        ///     Creates a new CAML get items query that returns all items of the list in all the given folders.
        /// </summary>
        /// <param name="folderServerRelativeUrl">The server relative URLs of the folders.</param>
        /// <param name="scope">The query scope.</param>
        /// <param name="viewFields">The field names of the view.</param>
        /// <returns>A CAML get items query.</returns>
        [Pure]
        public ICamlGetItems CreateAllItemsQuery(IEnumerable<string> folderServerRelativeUrl, CamlQueryScope scope, params string[] viewFields)
        {
            return this.CreateAllItemsQuery(folderServerRelativeUrl, scope, Globals.RowLimit, viewFields);
        }

        /// <summary>
        ///     Creates a new CAML get items query that returns all items of the list in all the given folders.
        /// </summary>
        /// <param name="folderServerRelativeUrl">The server relative URLs of the folders.</param>
        /// <param name="scope">The query scope.</param>
        /// <param name="rowLimit">The row limit of the view. Zero will disable paing.</param>
        /// <param name="viewFields">The field names of the view.</param>
        /// <returns>A CAML get items query.</returns>
        [Pure]
        public ICamlGetItems CreateAllItemsQuery(
            IEnumerable<string> folderServerRelativeUrl,
            CamlQueryScope scope,
            int rowLimit,
            params string[] viewFields)
        {
            if (folderServerRelativeUrl == null)
            {
                throw new ArgumentNullException("folderServerRelativeUrl");
            }

            if (viewFields == null)
            {
                viewFields = new[] { "ID" };
            }

            logger.Info($"CreateAllItemsQuery: foldersCount={folderServerRelativeUrl.Count()}, scope={scope}, rowLimit={rowLimit}");

            var thresholdExceeded = _list.IsListViewThresholdExceeded();

            logger.Info($"List view threshold exceeded: {thresholdExceeded}");

            var viewSettings = new ViewSettings { Scope = scope, RowLimit = rowLimit };
            viewSettings.ViewFields.AddRange(viewFields);

            var emptyCamlWhere = new EmptyCamlWhere();

            ICamlGetItems camlGetItems;

            if (!folderServerRelativeUrl.Any())
            {
                camlGetItems = new CamlGetItems(this._list, emptyCamlWhere, viewSettings);

                logger.Info($"GetItems query has been created.");
            }
            else if (!thresholdExceeded)
            {
                camlGetItems = new CompositeCamlGetItems(
                    folderServerRelativeUrl.Select(
                        folderUrl =>
                            new CamlGetItems(this._list, emptyCamlWhere, viewSettings) { FolderServerRelativeUrl = folderUrl }));

                logger.Info($"Composite GetItems query has been created.");
            }
            else
            {
                Func<ListItem, bool> acceptItem =
                    li => folderServerRelativeUrl.Any(folderUrl => ((string)li["FileRef"]).StartsWith(folderUrl.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase));
        
                if (!viewSettings.ViewFields.Contains("FileRef"))
                {
                    viewSettings.ViewFields.Add("FileRef");
                }

                camlGetItems = new CamlGetItemsWithAcceptor(_list, viewSettings, acceptItem);

                logger.Info($"GetItems query with threshold has been created.");
            }
            return camlGetItems;
        }

        /// <summary>
        ///     Creates a new CAML get items query that returns only the items with the given CAML where argument.
        /// </summary>
        /// <param name="folderServerRelativeUrl">
        ///     The server relative url of the folder. It must not be null.
        /// </param>
        /// <param name="camlWhere">The CAML where argument.</param>
        /// <param name="scope">The query scope.</param>
        /// <param name="rowLimit">The row limit of the view. Zero will disable paging.</param>
        /// <param name="viewFields">The field names of the view.</param>
        /// <returns>A CAML get items query.</returns>
        [Pure]
        public ICamlGetItems CreateFolderQuery(
            string folderServerRelativeUrl,
            ICamlWhere camlWhere,
            CamlQueryScope scope,
            int rowLimit,
            params string[] viewFields)
        {
            if (folderServerRelativeUrl == null)
            {
                throw new ArgumentNullException("folderServerRelativeUrl");
            }

            if (camlWhere == null)
            {
                throw new ArgumentNullException("camlWhere");
            }

            if (viewFields == null)
            {
                viewFields = new[] { "ID" };
            }

            var viewSettings = new ViewSettings { Scope = scope, RowLimit = rowLimit };
            viewSettings.ViewFields.AddRange(viewFields);

            var getItems = new CamlGetItems(_list, camlWhere, viewSettings) { FolderServerRelativeUrl = folderServerRelativeUrl };
                
            return getItems;
        }
    }
}
