// Stand-in for SharePoint's service host factories of _vti_bin services (Microsoft.SharePoint.Client.ServerRuntime):
// plain WCF web hosts on the .svc's addresses. Not the real product.
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Web.Compilation;

namespace Microsoft.SharePoint.Client.Services
{
    /// <summary>A WCF web (REST) service host; it runs its operations as .NET's ASP.NET compatibility mode would.</summary>
    public class MultipleBaseAddressWebServiceHost : WebServiceHost
    {
        public MultipleBaseAddressWebServiceHost(Type serviceType, params Uri[] baseAddresses)
            : base(serviceType, baseAddresses)
        {
        }

        protected override void OnOpening()
        {
            base.OnOpening();
            if (Description.Behaviors.Find<WebServiceRuntime>() == null)
            {
                Description.Behaviors.Add(new WebServiceRuntime());
            }
        }
    }

    /// <summary>Creates web service hosts for a .svc's service.</summary>
    public class MultipleBaseAddressWebServiceHostFactory : WebServiceHostFactory
    {
        /// <summary>The .svc's Service attribute names the type (Mono's handler gives the name without its assembly).</summary>
        public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
        {
            return CreateServiceHost(Type.GetType(constructorString, false) ?? BuildManager.GetType(constructorString, true), baseAddresses);
        }

        protected override ServiceHost CreateServiceHost(Type serviceType, Uri[] baseAddresses)
        {
            return new MultipleBaseAddressWebServiceHost(serviceType, baseAddresses);
        }
    }

    /// <summary>Creates service hosts for a .svc's service.</summary>
    public class MultipleBaseAddressBasicHttpBindingServiceHostFactory : ServiceHostFactory
    {
        public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
        {
            return CreateServiceHost(Type.GetType(constructorString, false) ?? BuildManager.GetType(constructorString, true), baseAddresses);
        }
    }
}
