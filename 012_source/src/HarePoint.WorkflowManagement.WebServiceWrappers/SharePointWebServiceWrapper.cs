using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Services.Protocols;
using System.Xml;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;

namespace HarePoint.WorkflowManagement.WebServiceWrappers
{
    /// <summary>
    /// Base of the wrappers over SharePoint's legacy web services (/_vti_bin/*.asmx of a site): posts SOAP 1.1
    /// document/literal requests with the context's credentials and cookies and turns SOAP faults into
    /// <see cref="SoapException"/>.
    /// </summary>
    public abstract class SharePointWebServiceWrapper : IDisposable
    {
        /// <summary>Namespace of the SharePoint web services (Lists, Webs, ...).</summary>
        protected const string SharePointSoapNamespace = "http://schemas.microsoft.com/sharepoint/soap/";

        private const string SoapEnvelopeNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

        private readonly string _serviceNamespace;

        /// <summary>
        /// Initializes the wrapper for the service at <paramref name="servicePath"/> (e.g. "/_vti_bin/Lists.asmx")
        /// of the context's site.
        /// </summary>
        protected SharePointWebServiceWrapper(ClientContextEx context, string servicePath, string serviceNamespace)
        {
            if (context == null) throw new ArgumentNullException("context");

            SiteUrl = context.Url;
            ServerVersion = context.ServerVersion.Major;
            Cookies = context.GetCookieContainer();
            Credentials = context.Credentials;
            ServiceUrl = SiteUrl.TrimEnd('/') + servicePath;
            _serviceNamespace = serviceNamespace;
        }

        /// <summary>URL of the site the service is called on.</summary>
        public string SiteUrl { get; private set; }

        /// <summary>Major version of the SharePoint server.</summary>
        public int ServerVersion { get; private set; }

        /// <summary>Cookies of the authenticated context.</summary>
        public CookieContainer Cookies { get; private set; }

        /// <summary>Credentials of the authenticated context.</summary>
        public ICredentials Credentials { get; private set; }

        /// <summary>Absolute URL of the .asmx service.</summary>
        protected string ServiceUrl { get; private set; }

        /// <summary>
        /// Returns the error text SharePoint puts into a SOAP fault's detail (errorstring and errorcode), else the
        /// fault message.
        /// </summary>
        public static string GetSoapError(SoapException exception)
        {
            if (exception == null) return string.Empty;

            if (exception.Detail != null)
            {
                var errorString = exception.Detail.SelectSingleNode("//*[local-name()='errorstring']");
                if (errorString != null && !string.IsNullOrEmpty(errorString.InnerText))
                {
                    var errorCode = exception.Detail.SelectSingleNode("//*[local-name()='errorcode']");
                    return errorCode != null && !string.IsNullOrEmpty(errorCode.InnerText)
                        ? string.Format("{0} ({1})", errorString.InnerText.Trim(), errorCode.InnerText.Trim())
                        : errorString.InnerText.Trim();
                }
            }
            return exception.Message;
        }

        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Calls the operation with parameters given as name/value pairs (string, bool, int, byte[] as base64,
        /// XmlNode as XML content) and returns the operation's result element ("{operation}Result"), or null.
        /// </summary>
        protected XmlElement Invoke(string operation, params object[] parameters)
        {
            var request = new XmlDocument();
            var envelope = request.CreateElement("soap", "Envelope", SoapEnvelopeNamespace);
            request.AppendChild(request.CreateXmlDeclaration("1.0", "utf-8", null));
            request.AppendChild(envelope);
            var body = request.CreateElement("soap", "Body", SoapEnvelopeNamespace);
            envelope.AppendChild(body);
            var call = request.CreateElement(operation, _serviceNamespace);
            body.AppendChild(call);

            for (int i = 0; i + 1 < parameters.Length; i += 2)
            {
                var value = parameters[i + 1];
                if (value == null)
                {
                    continue;
                }

                var parameter = request.CreateElement((string)parameters[i], _serviceNamespace);
                var node = value as XmlNode;
                if (node != null)
                {
                    parameter.AppendChild(request.ImportNode(node is XmlDocument ? ((XmlDocument)node).DocumentElement : node, true));
                }
                else if (value is byte[])
                {
                    parameter.InnerText = Convert.ToBase64String((byte[])value);
                }
                else if (value is bool)
                {
                    parameter.InnerText = (bool)value ? "true" : "false";
                }
                else
                {
                    parameter.InnerText = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                }
                call.AppendChild(parameter);
            }

            var response = Post(operation, request);
            var result = response.SelectSingleNode(
                "/*[local-name()='Envelope']/*[local-name()='Body']/*[local-name()='" + operation + "Response']/*[local-name()='" + operation + "Result']");
            return result as XmlElement;
        }

        private XmlDocument Post(string operation, XmlDocument request)
        {
            var webRequest = (HttpWebRequest)WebRequest.Create(ServiceUrl);
            webRequest.Method = "POST";
            webRequest.ContentType = "text/xml; charset=utf-8";
            webRequest.Headers.Add("SOAPAction", "\"" + _serviceNamespace.TrimEnd('/') + "/" + operation + "\"");
            webRequest.CookieContainer = Cookies;
            webRequest.Credentials = Credentials;
            webRequest.PreAuthenticate = Credentials != null;

            var bytes = new UTF8Encoding(false).GetBytes(request.OuterXml);
            webRequest.ContentLength = bytes.Length;
            using (var stream = webRequest.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            try
            {
                using (var webResponse = webRequest.GetResponse())
                {
                    return Load(webResponse);
                }
            }
            catch (WebException ex)
            {
                var errorResponse = ex.Response as HttpWebResponse;
                if (errorResponse == null || errorResponse.StatusCode != HttpStatusCode.InternalServerError)
                {
                    throw;
                }

                XmlDocument fault;
                using (errorResponse)
                {
                    try
                    {
                        fault = Load(errorResponse);
                    }
                    catch (XmlException)
                    {
                        throw ex;
                    }
                }
                throw CreateSoapException(fault, ex);
            }
        }

        private static XmlDocument Load(WebResponse response)
        {
            var doc = new XmlDocument();
            using (var stream = response.GetResponseStream())
            {
                doc.Load(stream);
            }
            return doc;
        }

        private static Exception CreateSoapException(XmlDocument response, WebException inner)
        {
            var fault = response.SelectSingleNode("//*[local-name()='Body']/*[local-name()='Fault']");
            if (fault == null)
            {
                return inner;
            }

            var code = fault.SelectSingleNode("*[local-name()='faultcode']");
            var text = fault.SelectSingleNode("*[local-name()='faultstring']");
            var actor = fault.SelectSingleNode("*[local-name()='faultactor']");
            var detail = fault.SelectSingleNode("*[local-name()='detail']");

            var faultCode = SoapException.ServerFaultCode;
            if (code != null && code.InnerText.EndsWith(":Client", StringComparison.Ordinal))
            {
                faultCode = SoapException.ClientFaultCode;
            }

            return new SoapException(
                text != null ? text.InnerText : inner.Message,
                faultCode,
                actor != null ? actor.InnerText : null,
                detail,
                inner);
        }
    }
}
