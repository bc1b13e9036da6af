using System;
using System.IO;
using System.Text;
using HarePoint.WorkflowManagement.WebService.WebPartPages;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// Reads web part pages with their web parts in the markup, through the site's WebPartPages.asmx service.
    /// </summary>
    public class WebPartManagerCreator
    {
        private readonly ClientContextEx _context;

        private WebPartManagerCreator(ClientContextEx context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>Creates the web part page reader for the given site.</summary>
        public static WebPartManagerCreator Create(ClientContextEx context)
        {
            return new WebPartManagerCreator(context);
        }

        /// <summary>Gets the page at the given server-relative URL with its web parts written into the markup.</summary>
        public Stream GetWebPartPage(string serverRelativeUrl)
        {
            using (var service = new WebPartPagesWebService())
            {
                Helpers.InitializeWebServiceProxy(service, "/_vti_bin/WebPartPages.asmx", _context);
                var page = service.GetWebPartPage(Helpers.GetAbsoluteUrl(_context, serverRelativeUrl), SPWebServiceBehavior.Version3);
                return new MemoryStream(Encoding.UTF8.GetBytes(page ?? string.Empty));
            }
        }
    }
}
