using System;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;

namespace HarePoint.WorkflowManagement.WebServiceWrappers
{
    /// <summary>
    /// The InfoPath Forms Services web service (/_vti_bin/FormsServices.asmx) of a site: InfoPath list forms.
    /// </summary>
    public class FormsServices : SharePointWebServiceWrapper
    {
        private const string FormsServicesNamespace = "http://schemas.microsoft.com/office/infopath/2007/formsServices";

        public FormsServices(ClientContextEx context)
            : base(context, "/_vti_bin/FormsServices.asmx", FormsServicesNamespace)
        {
        }

        /// <summary>
        /// Returns the server-relative URL of the InfoPath form template of the list content type, or null when the
        /// content type has none.
        /// </summary>
        public string GetFormLocation(int lcid, Guid listId, string contentTypeId)
        {
            var result = Invoke("GetListFormLocation",
                "lcid", lcid,
                "listGuid", listId.ToString("B").ToUpper(),
                "contentTypeId", contentTypeId,
                "checkDesignPermissions", false,
                "checkCustomFormEnabled", false);

            var location = result != null ? result.InnerText.Trim() : null;
            if (string.IsNullOrEmpty(location))
            {
                return null;
            }

            if (location.StartsWith(Uri.UriSchemeHttp + ":", StringComparison.OrdinalIgnoreCase)
                || location.StartsWith(Uri.UriSchemeHttps + ":", StringComparison.OrdinalIgnoreCase))
            {
                location = Uri.UnescapeDataString(new Uri(location).AbsolutePath);
            }
            return location;
        }

        /// <summary>
        /// Publishes the InfoPath form template (base64 *.xsn) as the forms of the list content type.
        /// </summary>
        public void SetFormsForListItem(int lcid, string base64FormTemplate, Guid listId, string contentTypeId)
        {
            Invoke("SetFormsForListItem",
                "lcid", lcid,
                "base64FormTemplate", base64FormTemplate,
                "listGuid", listId.ToString("B").ToUpper(),
                "contentTypeId", contentTypeId);
        }
    }
}
