// Part of the stand-in for SharePoint's service hosts: Mono's WCF, which serves the .svc files here, differs from
// .NET's in three ways the hosts' web endpoints meet; this behavior makes them answer as on .NET. Not the real product.
// - Operations run without the ASP.NET request's HttpContext (ASP.NET compatibility mode): SPContext needs it.
// - Script (WebScriptEnablingBehavior) endpoints read a wrapped JSON request as {"d":...}, not {"param":...}.
// - A fault of a web endpoint is not written but ends the process: errors are answered as JSON faults.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Web;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client.Services
{
    internal class WebServiceRuntime : IServiceBehavior
    {
        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        /// <summary>Runs after the endpoint behaviors the hosts chose (they set the formatters).</summary>
        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ServiceEndpoint endpoint in serviceDescription.Endpoints.Where(e => e.Behaviors.Find<WebHttpBehavior>() != null))
            {
                bool script = endpoint.Behaviors.Find<WebScriptEnablingBehavior>() != null;
                foreach (ChannelDispatcher channel in serviceHostBase.ChannelDispatchers.OfType<ChannelDispatcher>().Where(c => c.Endpoints.Any(d => d.ContractName == endpoint.Contract.Name)))
                {
                    channel.ErrorHandlers.Add(new JsonFaults(script));
                }

                foreach (OperationDescription operation in endpoint.Contract.Operations)
                {
                    operation.Behaviors.Add(new Operation(script));
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        /// <summary>The ASP.NET request behind the current WCF request (the context Mono's channel keeps).</summary>
        private static HttpContext RequestContext()
        {
            object context = OperationContext.Current == null ? null : OperationContext.Current.RequestContext;
            foreach (string name in new[] { "Context", "Source" })
            {
                PropertyInfo property = context == null ? null : context.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                context = property == null ? null : property.GetValue(context, null);
            }

            return context as HttpContext;
        }

        private class Operation : IOperationBehavior, IOperationInvoker, IDispatchMessageFormatter
        {
            private readonly bool script;
            private IOperationInvoker invoker;
            private IDispatchMessageFormatter formatter;
            private OperationDescription description;

            public Operation(bool script)
            {
                this.script = script;
            }

            public bool IsSynchronous
            {
                get { return invoker.IsSynchronous; }
            }

            public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters)
            {
            }

            public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
            {
            }

            public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
            {
                description = operationDescription;
                invoker = dispatchOperation.Invoker;
                dispatchOperation.Invoker = this;
                if (script && dispatchOperation.Formatter != null)
                {
                    formatter = dispatchOperation.Formatter;
                    dispatchOperation.Formatter = this;
                }
            }

            public void Validate(OperationDescription operationDescription)
            {
            }

            public object[] AllocateInputs()
            {
                return invoker.AllocateInputs();
            }

            /// <summary>Invokes the operation in the request's HttpContext.</summary>
            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                HttpContext previous = HttpContext.Current;
                HttpContext.Current = RequestContext() ?? previous;
                try
                {
                    return invoker.Invoke(instance, inputs, out outputs);
                }
                finally
                {
                    HttpContext.Current = previous;
                }
            }

            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
            {
                return invoker.InvokeBegin(instance, inputs, callback, state);
            }

            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
            {
                return invoker.InvokeEnd(instance, out outputs, result);
            }

            /// <summary>A JSON request's parameters by name ({"id":3}); other requests as Mono reads them.</summary>
            public void DeserializeRequest(Message message, object[] parameters)
            {
                object format;
                if (!message.Properties.TryGetValue(WebBodyFormatMessageProperty.Name, out format) || ((WebBodyFormatMessageProperty)format).Format != WebContentFormat.Json)
                {
                    formatter.DeserializeRequest(message, parameters);
                    return;
                }

                XElement body = message.IsEmpty ? new XElement("root") : XElement.Load(message.GetReaderAtBodyContents());
                foreach (MessagePartDescription part in description.Messages[0].Body.Parts)
                {
                    XElement value = body.Elements().FirstOrDefault(e => e.Name.LocalName == part.Name);
                    if (value != null)
                    {
                        using (XmlReader reader = value.CreateReader())
                        {
                            parameters[part.Index] = new DataContractJsonSerializer(part.Type, part.Name).ReadObject(reader);
                        }
                    }
                }
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                return formatter.SerializeReply(messageVersion, parameters, result);
            }
        }

        [DataContract]
        private class Fault
        {
            [DataMember]
            public string ExceptionType { get; set; }

            [DataMember]
            public string Message { get; set; }
        }

        /// <summary>An operation's error as a JSON fault (500; a script endpoint's with the jsonerror header).</summary>
        private class JsonFaults : IErrorHandler
        {
            private readonly bool script;

            public JsonFaults(bool script)
            {
                this.script = script;
            }

            public bool HandleError(Exception error)
            {
                return false;
            }

            public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
            {
                fault = Message.CreateMessage(version, null, new Fault { ExceptionType = error.GetType().FullName, Message = error.Message }, new DataContractJsonSerializer(typeof(Fault)));
                fault.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));
                HttpResponseMessageProperty response = new HttpResponseMessageProperty { StatusCode = HttpStatusCode.InternalServerError };
                response.Headers[HttpResponseHeader.ContentType] = "application/json; charset=utf-8";
                if (script)
                {
                    response.Headers["jsonerror"] = "true";
                }

                fault.Properties.Add(HttpResponseMessageProperty.Name, response);
            }
        }
    }
}
