// Part of the host example (stand-in for SharePoint's ASP.NET web services of every web, /_vti_bin/*.asmx):
// what the services stood in for share, the SOAP 1.1 envelope, routing and faults. Not the real product.
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint;

namespace SPHost
{
    /// <summary>
    /// A SharePoint web service of every web: answers SOAP 1.1 posts by the request's body element, as ASP.NET's web
    /// services route them, on the web whose URL the service's path ends. An operation the service has not is the
    /// client's fault; a failure is SharePoint's server fault, the SoapServerException with errorstring and errorcode in
    /// the detail.
    /// </summary>
    public abstract class SoapService : IHttpHandler
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace SharePointSoap = "http://schemas.microsoft.com/sharepoint/soap/";

        private readonly string path;
        private readonly XNamespace service;
        private readonly string[] operations;

        /// <summary>A service at the path under a web, with the operations of the namespace.</summary>
        protected SoapService(string path, XNamespace service, params string[] operations)
        {
            this.path = path;
            this.service = service;
            this.operations = operations;
        }

        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            XElement call = XDocument.Load(context.Request.InputStream).Root.Element(Soap + "Body").Elements().First();
            if (call.Name.Namespace != service || !operations.Contains(call.Name.LocalName))
            {
                string action = context.Request.Headers["SOAPAction"] ?? call.Name.NamespaceName.TrimEnd('/') + "/" + call.Name.LocalName;
                Fault(context, "soap:Client", string.Format("Server did not recognize the value of HTTP Header SOAPAction: {0}.", action.Trim('"')), null);
                return;
            }

            object result;
            try
            {
                using (SPSite site = OpenSite(context.Request, path))
                {
                    result = Invoke(site.OpenWeb(), call);
                }
            }
            catch (Exception ex)
            {
                Fault(context, "soap:Server", "Exception of type 'Microsoft.SharePoint.SoapServer.SoapServerException' was thrown.",
                    new XElement("detail",
                        new XElement(SharePointSoap + "errorstring", ex.Message),
                        new XElement(SharePointSoap + "errorcode", string.Format("0x{0:X8}", ex.HResult))));
                return;
            }

            Write(context, new XElement(service + (call.Name.LocalName + "Response"), new XElement(service + (call.Name.LocalName + "Result"), result)));
        }

        /// <summary>The site of the web whose URL the request's path has before the service's path.</summary>
        internal static SPSite OpenSite(HttpRequest request, string servicePath)
        {
            return new SPSite(new Uri(request.Url, request.Path.Substring(0, request.Path.IndexOf(servicePath, StringComparison.OrdinalIgnoreCase)) + "/").AbsoluteUri);
        }

        /// <summary>Runs the operation (the call's element, its parameters its child elements) on the web; answers its result.</summary>
        protected abstract object Invoke(SPWeb web, XElement call);

        /// <summary>A SOAP 1.1 fault (HTTP 500), as ASP.NET's web services write it.</summary>
        internal static void Fault(HttpContext context, string code, string message, XElement detail)
        {
            context.Response.StatusCode = 500;
            Write(context, new XElement(Soap + "Fault", new XElement("faultcode", code), new XElement("faultstring", message), detail));
        }

        internal static void Write(HttpContext context, XElement body)
        {
            XDocument response = new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement(Soap + "Envelope",
                    new XAttribute(XNamespace.Xmlns + "soap", Soap),
                    new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"),
                    new XAttribute(XNamespace.Xmlns + "xsd", "http://www.w3.org/2001/XMLSchema"),
                    new XElement(Soap + "Body", body)));
            context.Response.ContentType = "text/xml; charset=utf-8";
            using (StringWriter text = new Utf8StringWriter())
            {
                response.Save(text, SaveOptions.DisableFormatting);
                context.Response.Write(text.ToString());
            }
        }

        /// <summary>Writes the XML declaration as utf-8.</summary>
        private class Utf8StringWriter : StringWriter
        {
            public override System.Text.Encoding Encoding
            {
                get { return new System.Text.UTF8Encoding(false); }
            }
        }
    }
}
