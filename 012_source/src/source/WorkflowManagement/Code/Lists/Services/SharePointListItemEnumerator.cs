/*
 * Holds the target list ID, client context and CAML query used to enumerate list items. A null
 * context throws. A missing query or empty ViewXml is replaced with a recursive, paged default
 * view, so Query is never null and always has view XML.
 */
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Microsoft.SharePoint.Client;
using NLog;
using System;

namespace HarePoint.WorkflowManagement.Lists.Services
{
    internal class SharePointListItemEnumerator : ISharePointListItemEnumerator
    {
        /// <summary>
        /// The row limit defaults to the global setting and is separate from the RowLimit inside
        /// the query XML.
        /// </summary>
        public int RowLimit { get; set; } = Globals.RowLimit;

        public SharePointListItemEnumerator(ClientContextEx context, Guid listId, CamlQuery query)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            ListId = listId;
            _query = query;
            if (_query == null)
            {
                _query = new CamlQuery();
            }
            if (string.IsNullOrWhiteSpace(_query.ViewXml))
            {
                // Whitespace-only ViewXml counts as empty and is also replaced.
                _query.ViewXml = "<View Scope=\"RecursiveAll\"><RowLimit Paged=\"TRUE\">0</RowLimit></View>";
            }
        }

        protected readonly ClientContextEx _context;
        protected readonly CamlQuery _query;
        protected readonly string DefaultQuery = "";

        #region

        public Guid ListId { get; }

        public CamlQuery Query
        {
            get { return _query; }
        }
        #endregion

        private static Logger logger = LogManager.GetCurrentClassLogger();

    }
}
