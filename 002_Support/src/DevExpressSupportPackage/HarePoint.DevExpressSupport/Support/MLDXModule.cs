/*
 * Forwards four ASP.NET pipeline events to a DevExpress HTTP module found among the application's
 * modules. Init subscribes to BeginRequest, PreRequestHandlerExecute, PostRequestHandlerExecute
 * and PreSendRequestHeaders, and collects the matching modules. Each event calls RunModuleMethod,
 * which uses reflection to invoke the same-named non-public handler on those modules.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web;

namespace HarePoint.DevExpressSupport
{
    public class MLDXModule : IHttpModule
    {
        /// <summary>
        /// Filled by Init. It stays empty when no module matches, and then every forwarded event
        /// does nothing.
        /// </summary>
        List<IHttpModule> devExpressModules;

        public void Dispose()
        { }


        public void Init(HttpApplication context)
        {
            context.BeginRequest += context_BeginRequest;
            context.PreRequestHandlerExecute += context_PreRequestHandlerExecute;
            context.PostRequestHandlerExecute += context_PostRequestHandlerExecute;
            context.PreSendRequestHeaders += context_PreSendRequestHeaders;
            devExpressModules = new List<IHttpModule>();
            foreach (string modKey in context.Modules.AllKeys)
            {
                IHttpModule mod = context.Modules[modKey];
                // The match is a substring test on the full type name, so any type whose name
                // contains it is collected, in key order.
                if (mod.GetType().FullName.Contains(@"DevExpress.Web.ASPxClasses.ASPxHttpHandlerModule"))
                    devExpressModules.Add(mod);
            }
        }

        void context_PreSendRequestHeaders(object sender, EventArgs e)
        {
            RunModuleMethod("PreSendRequestHeadersHandler", sender, e);
        }

        void context_PostRequestHandlerExecute(object sender, EventArgs e)
        {
            RunModuleMethod("PostRequestHandlerExecuteHandler", sender, e);
        }

        void context_PreRequestHandlerExecute(object sender, EventArgs e)
        {
            RunModuleMethod("PreRequestHandlerExecuteHandler", sender, e);
        }

        void context_BeginRequest(object sender, EventArgs e)
        {
            RunModuleMethod("BeginRequestHandler", sender, e);
        }

        void RunModuleMethod(string methodName, object sender, EventArgs e)
        {
            Exception lastException = null;
            foreach (IHttpModule hm in devExpressModules)
            {
                try
                {
                    // If the module has no such method, method is null and Invoke throws; the
                    // catch records this and the next module is tried.
                    MethodInfo method = hm.GetType().GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Instance);
                    method.Invoke(hm, new object[] { sender, e });
                    // A success clears any earlier failure and ends the loop, so at most one
                    // module handles each event. The exception is rethrown only if every collected
                    // module failed.
                    lastException = null;
                    break;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                }
            }
            if (lastException != null)
                throw lastException;
        }
    }

}
