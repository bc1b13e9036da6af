// Stand-in for InfoPath Forms Services' web service (/_vti_bin/FormsServices.asmx of every web, SOAP 1.1): the
// operations GetListFormLocation and SetFormsForListItem over the InfoPath forms of list content types. Not the real product.
using System;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint;

namespace SPHost
{
    /// <summary>
    /// Answers SOAP 1.1 posts to FormsServices.asmx, by the request's body element as ASP.NET's web services route
    /// them. A list content type's InfoPath form is its form template, template.xsn in the list's folder named after
    /// the content type (as InfoPath publishes it). GetListFormLocation(lcid, listGuid, contentTypeId,
    /// checkDesignPermissions, checkCustomFormEnabled) answers that template's URL, or nothing when the content type has
    /// no InfoPath form; SetFormsForListItem(lcid, base64FormTemplate, listGuid, contentTypeId) publishes the template
    /// (base64) as the content type's form, replacing the one there, and answers the design checker's messages (none
    /// here). A list or content type the web has not is SharePoint's SOAP fault.
    /// </summary>
    public class FormsServicesService : SoapService
    {
        /// <summary>The path of the service under a web.</summary>
        public const string Path = "/_vti_bin/FormsServices.asmx";

        private static readonly XNamespace Service = "http://schemas.microsoft.com/office/infopath/2007/formsServices";

        public FormsServicesService()
            : base(Path, Service, "GetListFormLocation", "SetFormsForListItem")
        {
        }

        protected override object Invoke(SPWeb web, XElement call)
        {
            SPList list = web.Lists[new Guid((string)call.Element(Service + "listGuid"))];
            SPContentType contentType = list.ContentTypes[new SPContentTypeId((string)call.Element(Service + "contentTypeId"))];
            if (contentType == null)
            {
                throw new SPException(string.Format("The content type {0} does not exist in the list {1}.", (string)call.Element(Service + "contentTypeId"), list.Title));
            }

            string folder = list.RootFolder.Url + "/" + contentType.Name;
            if (call.Name.LocalName == "GetListFormLocation")
            {
                SPFile template = web.GetFile(folder + "/template.xsn");
                return template.Exists ? new Uri(new Uri(web.Url.TrimEnd('/') + "/"), template.Url).AbsoluteUri : string.Empty;
            }

            web.Folders.Add(folder);
            web.GetFolder(folder).Files.Add("template.xsn", Convert.FromBase64String((string)call.Element(Service + "base64FormTemplate")), true);
            return new XElement(Service + "Messages");
        }
    }
}
