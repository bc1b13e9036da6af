/*
 * Forwards four ASP.NET pipeline events of the application to a DevExpress handler module
 * registered in the same application. Init hooks the events and collects each registered module
 * whose type full name contains the ASPxHttpHandlerModule name. Each event then calls that
 * module's non-public handler method of the matching name through reflection. The first collected
 * module whose call succeeds handles the event, and the rest are skipped.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Diagnostics.Eventing;

namespace HarePoint.DevExpressSupport
{
	/// <summary>
	/// Implements a HTTP module that resolves DXWebResource.axd requests 
	/// to an appropriate DevExpress module
	/// </summary>
	public class MLDXModule : IHttpModule
	{
		/// <summary>
		/// Filled only in Init; when it is empty, every event handler does nothing.
		/// </summary>
		List<IHttpModule> devExpressModules;

		public void Dispose()
		{
		}
		public void Init(HttpApplication context)
		{
			context.BeginRequest += new EventHandler(context_BeginRequest);
			context.PreRequestHandlerExecute += new EventHandler(context_PreRequestHandlerExecute);
			context.PostRequestHandlerExecute += new EventHandler(context_PostRequestHandlerExecute);
			context.PreSendRequestHeaders += new EventHandler(context_PreSendRequestHeaders);
			devExpressModules = new List<IHttpModule>();
			foreach (string moduleName in context.Modules.AllKeys)
			{
				IHttpModule module = context.Modules[moduleName];
				Type moduleType = module.GetType();
				// Type.FullName carries no assembly version, so modules from DevExpress assemblies
				// of different versions all match here.
				if (moduleType.FullName.Contains("DevExpress.Web.ASPxClasses.ASPxHttpHandlerModule"))
				{
					devExpressModules.Add(module);
				}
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

		private void RunModuleMethod(string methodName, object sender, EventArgs e)
		{
			Exception exception = null;
			foreach (IHttpModule devExpressModule in devExpressModules)
			{
				try
				{
					Type moduleType = devExpressModule.GetType();
					// If the method is missing, GetMethod returns null and Invoke throws; the
					// failure is caught and the next module is tried.
					var methodInfo = moduleType.GetMethod(methodName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
					methodInfo.Invoke(devExpressModule, new object[] { sender, e });
					// Clears failures from earlier modules, so a later success throws nothing.
					exception = null;
					break;
				}
				catch (Exception ex)
				{
					exception = ex;
				}
			}
			// An exception is stored here only when the last module tried failed; that failure is
			// rethrown.
			if (exception != null)
				throw exception;
		}
	}
}
