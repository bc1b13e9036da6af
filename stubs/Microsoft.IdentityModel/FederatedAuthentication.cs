// Stand-in for Windows Identity Foundation 3.5's federated authentication (Microsoft.IdentityModel.Web): the
// application's WS-Federation module, which SharePoint's sign-in pages reach through FederatedAuthentication.
// Called members only. Not Microsoft's code.
using System.Linq;
using System.Web;

namespace Microsoft.IdentityModel.Web
{
    /// <summary>The WS-Federation authentication module: SharePoint's derives from it and is registered in web.config.</summary>
    public abstract class WSFederationAuthenticationModule : IHttpModule
    {
        public abstract void Init(HttpApplication context);

        public virtual void Dispose()
        {
        }
    }

    public static class FederatedAuthentication
    {
        /// <summary>The application's WS-Federation module (of web.config's modules), or null.</summary>
        public static WSFederationAuthenticationModule WSFederationAuthenticationModule
        {
            get
            {
                HttpContext context = HttpContext.Current;
                HttpModuleCollection modules = context == null || context.ApplicationInstance == null ? null : context.ApplicationInstance.Modules;
                return modules == null ? null : modules.AllKeys.Select(k => modules[k]).OfType<WSFederationAuthenticationModule>().FirstOrDefault();
            }
        }
    }
}
