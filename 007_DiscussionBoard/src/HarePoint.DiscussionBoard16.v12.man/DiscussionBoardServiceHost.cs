using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using Microsoft.SharePoint.Client.Services;
using System.Linq;

namespace HarePoint.DiscussionBoard
{
    /// <summary>
    /// Overrides the default System.ServiceModel.ServiceHost to enable WSDL generation and web HTTP access of the service.
    /// </summary>
    public class DiscussionBoardServiceHost : MultipleBaseAddressWebServiceHost
    {
        private readonly bool allowHttpsGet;

        public DiscussionBoardServiceHost(Type serviceType, params Uri[] baseAddresses)
            : base(serviceType, baseAddresses)
        {
            allowHttpsGet = baseAddresses.Any(ba => ba.IsAbsoluteUri && ba.Scheme == "https");
        }

        protected override void OnOpening()
        {
            base.OnOpening();

            // Ensure that each endpoint has the necessary web behavior.
            foreach (ServiceEndpoint endpoint in base.Description.Endpoints)
            {
                if (endpoint.Binding == null)
                    continue;
                BindingElementCollection elements = endpoint.Binding.CreateBindingElements();
                WebMessageEncodingBindingElement webBindingElement = elements.Find<WebMessageEncodingBindingElement>();
                if (webBindingElement != null)
                {
                    if (endpoint.Behaviors.Find<WebHttpBehavior>() == null)
                    {
                        while (endpoint.Behaviors.Count > 0) //remove other web behaviors 
                            endpoint.Behaviors.RemoveAt(0);
                        endpoint.Behaviors.Add(new WebHttpBehavior());
                    }
                }
            }

            // Ensure that the ServiceHost has a debug behavior set up; an existing one keeps its configured settings.
            ServiceDebugBehavior serviceDebugBehavior = Description.Behaviors.Find<ServiceDebugBehavior>();
            if (serviceDebugBehavior == null)
            {
                // Add an explicit ServiceDebugBehavior instance with IncludeExceptionDetailInFaults disabled.
                Description.Behaviors.Add(
                    new ServiceDebugBehavior {IncludeExceptionDetailInFaults = false});
            }

            // Ensure that at least HTTP GET publishing is enabled on the ServiceHost.
            ServiceMetadataBehavior serviceMetadataBehavior =
                base.Description.Behaviors.Find<ServiceMetadataBehavior>();
            if (serviceMetadataBehavior == null)
            {
                // Add an explicit ServiceMetadataBehavior instance with HttpGetEnabled/ HttpsGetEnabled set to enable WSDL publishing.
                base.Description.Behaviors.Add(new ServiceMetadataBehavior
                    {HttpGetEnabled = true, HttpsGetEnabled = allowHttpsGet});
            }
            else
            {
                if (!serviceMetadataBehavior.HttpGetEnabled)
                {
                    serviceMetadataBehavior.HttpGetEnabled = true;
                }
                if (!serviceMetadataBehavior.HttpsGetEnabled && allowHttpsGet)
                {
                    serviceMetadataBehavior.HttpsGetEnabled = true;
                }
            }
        }
    }

    public class DiscussionBoardClientServiceHostFactory : MultipleBaseAddressBasicHttpBindingServiceHostFactory
    {
        protected override ServiceHost CreateServiceHost(Type serviceType, Uri[] baseAddresses)
        {
            return new DiscussionBoardClientServiceHost(serviceType, baseAddresses);
        }
    }

    public class DiscussionBoardClientServiceHost : MultipleBaseAddressWebServiceHost
    {
        private readonly bool allowHttpsGet;

        public DiscussionBoardClientServiceHost(Type serviceType, params Uri[] baseAddresses)
            : base(serviceType, baseAddresses)
        {
            allowHttpsGet = baseAddresses.Any(ba => ba.IsAbsoluteUri && ba.Scheme == "https");
        }
        protected override void OnOpening()
        {
            base.OnOpening();

            // Ensure that each endpoint has the necessary "scriptable" behavior.
            foreach (ServiceEndpoint endpoint in base.Description.Endpoints)
            {
                if (endpoint.Binding == null)
                    continue;
                BindingElementCollection elements = endpoint.Binding.CreateBindingElements();
                WebMessageEncodingBindingElement webBindingElement = elements.Find<WebMessageEncodingBindingElement>();
                if (webBindingElement != null)
                {
                    if (endpoint.Behaviors.Find<WebScriptEnablingBehavior>() == null)
                    {
                        // Remove all other behaviors before adding the script-enabling one
                        while (endpoint.Behaviors.Count > 0)
                            endpoint.Behaviors.RemoveAt(0);
                        endpoint.Behaviors.Add(new WebScriptEnablingBehavior());
                    }
                }
            }

            // Ensure that the ServiceHost has a debug behavior set up; an existing one keeps its configured settings.
            ServiceDebugBehavior serviceDebugBehavior = Description.Behaviors.Find<ServiceDebugBehavior>();
            if (serviceDebugBehavior == null)
            {
                // Add an explicit ServiceDebugBehavior instance with IncludeExceptionDetailInFaults disabled.
                Description.Behaviors.Add(
                    new ServiceDebugBehavior {IncludeExceptionDetailInFaults = false});
            }

            // Ensure that at least HTTP GET publishing is enabled on the ServiceHost.
            ServiceMetadataBehavior serviceMetadataBehavior =
                base.Description.Behaviors.Find<ServiceMetadataBehavior>();
            if (serviceMetadataBehavior == null)
            {
                // Add an explicit ServiceMetadataBehavior instance with HttpGetEnabled/ HttpsGetEnabled set to enable WSDL publishing.
                base.Description.Behaviors.Add(new ServiceMetadataBehavior
                    {HttpGetEnabled = true, HttpsGetEnabled = allowHttpsGet});
            }
            else
            {
                if (!serviceMetadataBehavior.HttpGetEnabled)
                {
                    serviceMetadataBehavior.HttpGetEnabled = true;
                }
                if (!serviceMetadataBehavior.HttpsGetEnabled && allowHttpsGet)
                {
                    serviceMetadataBehavior.HttpsGetEnabled = true;
                }
            }
        }
    }
}
