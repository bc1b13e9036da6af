// Part of the host example (stand-in for IIS and SharePoint's request handling): the request's user and /_layouts/.
using System;
using System.Security.Principal;
using System.Web;

namespace SPHost
{
    /// <summary>
    /// Gives each request the user set by the host's `user` verb (Windows authentication's part), and serves
    /// /_layouts/ from /_layouts/15/.
    /// </summary>
    public class HostModule : IHttpModule
    {
        public void Init(HttpApplication context)
        {
            context.BeginRequest += (sender, e) =>
            {
                HttpContext http = ((HttpApplication)sender).Context;
                string path = http.Request.Path;
                if (path.StartsWith("/_layouts/", StringComparison.OrdinalIgnoreCase) && !path.StartsWith("/_layouts/15/", StringComparison.OrdinalIgnoreCase))
                {
                    http.RewritePath("/_layouts/15/" + path.Substring("/_layouts/".Length));
                }
            };
            context.AuthenticateRequest += (sender, e) =>
            {
                if (Host.Login != null)
                {
                    ((HttpApplication)sender).Context.User = new GenericPrincipal(new GenericIdentity(Host.Login, "NTLM"), new string[0]);
                }
            };
        }

        public void Dispose()
        {
        }
    }
}
