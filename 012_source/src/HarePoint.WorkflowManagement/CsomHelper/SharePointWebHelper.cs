using System;
using System.Diagnostics.Contracts;
using System.Linq.Expressions;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement.CsomHelpers
{
    /// <summary>
    ///     Provides methods for accessing SharePoint web objects.
    /// </summary>
    public class SharePointWebHelper
    {
        private readonly ClientRuntimeContext _context;
        private readonly Web _web;

        /// <summary>
        ///     Initializes a new instance of the <see cref="SharePointWebHelper" /> class.
        /// </summary>
        /// <param name="context">The SharePoint client context.</param>
        /// <param name="web">The web object on which to operate.</param>
        public SharePointWebHelper(ClientRuntimeContext context, Web web)
        {
            _context = context ?? throw new ArgumentNullException("context");
            _web = web ?? throw new ArgumentNullException("web");
        }
        
        public SharePointWebHelper(ClientContext context)
        {
            _context = context ?? throw new ArgumentNullException("context");
            _web = context.Web;
        }

        /// <summary>
        ///     Gets the <see cref="Folder" /> by the given server relative URL.
        /// </summary>
        /// <param name="folderServerRelativeUrl">The folder server relative URL.</param>
        /// <param name="retrievals">The retrieval expressions.</param>
        /// <returns>The folder.</returns>
        [Pure]
        public Folder GetFolderByServerRelativeUrl(string folderServerRelativeUrl,
            params Expression<Func<Folder, object>>[] retrievals)
        {
            if (string.IsNullOrWhiteSpace(folderServerRelativeUrl))
            {
                throw new ArgumentException("The argument cannot be empty.", "folderServerRelativeUrl");
            }
            Folder folder = null;

            try
            {
                new RetryableClientQuery(this._context).ExecuteQuery(() =>
                {
                    folder = _web.GetFolderByServerRelativeUrl(folderServerRelativeUrl);

                    _context.Load(folder, retrievals);
                });
            }
            catch (ServerException ex) when (ex.ServerErrorCode == -2147024894)
            {
                throw new Lists.ItemNotFoundException(
                    "Could not find a folder at " + folderServerRelativeUrl + ".",
                    new Uri(_context.Url), ex);
            }
            return folder;
        }
    }
}
