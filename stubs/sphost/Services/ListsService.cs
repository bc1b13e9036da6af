// Stand-in for SharePoint's Lists web service (/_vti_bin/Lists.asmx of every web, SOAP 1.1): the operation AddList
// over the farm's lists. Not the real product.
using System;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint;

namespace SPHost
{
    /// <summary>
    /// Answers SOAP 1.1 posts to Lists.asmx, by the request's body element as ASP.NET's web services route them.
    /// AddList(listName, description, templateID) creates the list from the list template of that type, titled
    /// listName, and answers its schema: the List element with its ID, Title, ServerTemplate and other properties.
    /// Failures are SharePoint's SOAP faults: the SoapServerException with errorstring and errorcode in the detail.
    /// </summary>
    public class ListsService : IHttpHandler
    {
        /// <summary>The path of the service under a web.</summary>
        public const string Path = "/_vti_bin/Lists.asmx";

        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Service = "http://schemas.microsoft.com/sharepoint/soap/";

        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            XElement call = XDocument.Load(context.Request.InputStream).Root.Element(Soap + "Body").Elements().First();
            if (call.Name != Service + "AddList")
            {
                string action = context.Request.Headers["SOAPAction"] ?? call.Name.NamespaceName.TrimEnd('/') + "/" + call.Name.LocalName;
                WebPartPagesService.Fault(context, "soap:Client", string.Format("Server did not recognize the value of HTTP Header SOAPAction: {0}.", action.Trim('"')), null);
                return;
            }

            XElement list;
            try
            {
                using (SPSite site = new SPSite(new Uri(context.Request.Url, context.Request.Path.Substring(0, context.Request.Path.Length - Path.Length) + "/").AbsoluteUri))
                {
                    SPWeb web = site.OpenWeb();
                    Guid id = web.Lists.Add((string)call.Element(Service + "listName"), (string)call.Element(Service + "description") ?? string.Empty, (SPListTemplateType)(int)call.Element(Service + "templateID"));
                    list = Schema(web.Lists[id]);
                }
            }
            catch (Exception ex)
            {
                WebPartPagesService.Fault(context, "soap:Server", "Exception of type 'Microsoft.SharePoint.SoapServer.SoapServerException' was thrown.",
                    new XElement("detail",
                        new XElement(Service + "errorstring", ex.Message),
                        new XElement(Service + "errorcode", string.Format("0x{0:X8}", ex.HResult))));
                return;
            }

            WebPartPagesService.Write(context, new XElement(Service + "AddListResponse", new XElement(Service + "AddListResult", list)));
        }

        /// <summary>The list's schema element, as GetList and AddList answer it (its properties, without its fields).</summary>
        private static XElement Schema(SPList list)
        {
            const string time = "yyyyMMdd HH:mm:ss";
            string id = list.ID.ToString("B").ToUpperInvariant();
            return new XElement(Service + "List",
                new XAttribute("ID", id),
                new XAttribute("Title", list.Title),
                new XAttribute("Description", list.Data.Description ?? string.Empty),
                new XAttribute("Name", id),
                new XAttribute("BaseType", (int)list.BaseType),
                new XAttribute("ServerTemplate", (int)list.BaseTemplate),
                new XAttribute("Created", list.Data.Created.ToString(time, CultureInfo.InvariantCulture)),
                new XAttribute("Modified", list.Data.LastItemModifiedDate.ToString(time, CultureInfo.InvariantCulture)),
                new XAttribute("Hidden", list.Hidden ? "True" : "False"),
                new XAttribute("ItemCount", list.ItemCount),
                new XAttribute("RootFolder", list.RootFolder.ServerRelativeUrl),
                new XAttribute("WebFullUrl", list.ParentWeb.ServerRelativeUrl),
                new XAttribute("WebId", list.ParentWeb.ID.ToString("B").ToUpperInvariant()));
        }
    }
}
