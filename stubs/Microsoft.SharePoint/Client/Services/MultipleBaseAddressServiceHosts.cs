// Stand-in for SharePoint's service host factories of _vti_bin services (Microsoft.SharePoint.Client.ServerRuntime):
// plain WCF web hosts on the .svc's addresses. Not the real product.
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;

namespace Microsoft.SharePoint.Client.Services
{
    /// <summary>A WCF web (REST) service host.</summary>
    public class MultipleBaseAddressWebServiceHost : WebServiceHost
    {
        public MultipleBaseAddressWebServiceHost(Type serviceType, params Uri[] baseAddresses)
            : base(serviceType, baseAddresses)
        {
        }
    }

    /// <summary>Creates web service hosts for a .svc's service.</summary>
    public class MultipleBaseAddressWebServiceHostFactory : WebServiceHostFactory
    {
        protected override ServiceHost CreateServiceHost(Type serviceType, Uri[] baseAddresses)
        {
            return new MultipleBaseAddressWebServiceHost(serviceType, baseAddresses);
        }
    }

    /// <summary>Creates service hosts for a .svc's service.</summary>
    public class MultipleBaseAddressBasicHttpBindingServiceHostFactory : ServiceHostFactory
    {
    }
}
