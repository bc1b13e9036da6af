/*
 * Lets callers read a SOAP fault's error text as exception.GetErrorText(), passing the work to
 * SharePointWebServiceWrapper.GetSoapError.
 */
using System.Web.Services.Protocols;
using HarePoint.WorkflowManagement.WebServiceWrappers;

namespace HarePoint.WorkflowManagement
{
    public static class SoapExceptionExtension
    {
        public static string GetErrorText(this SoapException exception)
        {
            return SharePointWebServiceWrapper.GetSoapError(exception);
        }
    }
}
