using HarePoint.WorkflowMigrator.Common;
using Microsoft.SharePoint.Client;
using System.IO;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;

namespace HarePoint.WorkflowManagement.Legacy
{
    /// <summary>
    /// Represents a file inside of a SharePoint Online workflow package.
    /// </summary>
    /// <remarks>
    /// This class is not thread-safe.
    /// </remarks>
    internal sealed class WorkflowPackageFileOnline : WorkflowPackageFile
    {
        private ClientContextEx _clientContext;
        private string _fileServerRelativeUrl;

        public WorkflowPackageFileOnline(ClientContextEx clientContext, string fileName, string fileServerRelativeUrl)
            : base(fileName)
        {
            _clientContext = clientContext;
            _fileServerRelativeUrl = fileServerRelativeUrl;
        }

        public override Stream GetReadStream()
        {
            return AuthorDll.GetDocument(_clientContext, _fileServerRelativeUrl);
        }
    }
}
