// Stand-in for DevExpress's ASPx HTTP module: not the real product. Its per-request work sits in the non-public
// handler methods that a dispatcher calls; each names itself in the response header X-DevExpress-Module.
using System;
using System.Web;

namespace DevExpress.Web.ASPxClasses
{
    public class ASPxHttpHandlerModule : IHttpModule
    {
        private const string Header = "X-DevExpress-Module";

        public void Init(HttpApplication context)
        {
        }

        public void Dispose()
        {
        }

        private void BeginRequestHandler(object sender, EventArgs e)
        {
            Record(sender, "BeginRequest");
        }

        private void PreRequestHandlerExecuteHandler(object sender, EventArgs e)
        {
            Record(sender, "PreRequestHandlerExecute");
        }

        private void PostRequestHandlerExecuteHandler(object sender, EventArgs e)
        {
            Record(sender, "PostRequestHandlerExecute");
        }

        private void PreSendRequestHeadersHandler(object sender, EventArgs e)
        {
            Record(sender, "PreSendRequestHeaders");
            HttpContext context = ((HttpApplication)sender).Context;
            context.Response.AppendHeader(Header, string.Format("{0} {1}", GetType().Assembly.GetName().Version, context.Items[Header]));
        }

        private static void Record(object sender, string handler)
        {
            HttpContext context = ((HttpApplication)sender).Context;
            context.Items[Header] = (context.Items[Header] + " " + handler).Trim();
        }
    }
}
