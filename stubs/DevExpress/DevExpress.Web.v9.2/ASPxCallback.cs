// Stand-in for DevExpress's ASPxCallback v9.2 (DevExpress.Web.ASPxCallback): not the real product. A control without
// visible HTML that answers the client's PerformCallback(parameter), an ASP.NET client callback (ICallbackEventHandler):
// the server raises Callback with the parameter and sends back e.Result, which the client hands to CallbackComplete.
using System;
using System.ComponentModel;
using System.Web.UI;
using DevExpress.Web.ASPxClasses;
using DevExpress.Web.ASPxClasses.Internal;

namespace DevExpress.Web.ASPxCallback
{
    [ParseChildren(true)]
    [PersistChildren(false)]
    public class ASPxCallback : ASPxWebControl, ICallbackEventHandler
    {
        private string callbackResult;

        public ASPxCallback()
            : base(HtmlTextWriterTag.Div)
        {
            ClientSideEvents = new CallbackClientSideEvents();
        }

        /// <summary>Raised by the client's PerformCallback(parameter); the handler's e.Result goes back to the client.</summary>
        public event CallbackEventHandler Callback;

        /// <summary>The client-side handlers, as JavaScript functions "function(s, e) { ... }".</summary>
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public CallbackClientSideEvents ClientSideEvents { get; }

        void ICallbackEventHandler.RaiseCallbackEvent(string eventArgument)
        {
            CallbackEventArgs e = new CallbackEventArgs(eventArgument ?? string.Empty);
            if (Callback != null)
            {
                Callback(this, e);
            }

            callbackResult = e.Result;
        }

        string ICallbackEventHandler.GetCallbackResult()
        {
            return callbackResult ?? string.Empty;
        }

        /// <summary>
        /// Declares the client object window[ClientInstanceName or ClientID] with PerformCallback(parameter). It posts the
        /// form's current values (not those of the page's first load), so the server sees state that async postbacks
        /// changed; CallbackComplete gets e.parameter and e.result, CallbackError e.message (an alert without a handler).
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            string send = Page.ClientScript.GetCallbackEventReference(this, "parameter", "self.complete", "parameter", "self.error", true);
            string script =
                "(function () {\n" +
                "  var self = window[" + RenderUtils.Quote(ClientObjectName) + "] = {\n" +
                "    PerformCallback: function (parameter) {\n" +
                "      parameter = parameter == null ? '' : String(parameter);\n" +
                "      if (typeof WebForm_InitCallback == 'function') { __theFormPostData = ''; __theFormPostCollection = []; WebForm_InitCallback(); }\n" +
                "      " + send + ";\n" +
                "    },\n" +
                "    complete: function (result, parameter) {\n" +
                "      var handler = " + RenderUtils.Handler(ClientSideEvents.CallbackComplete) + ";\n" +
                "      if (handler) { handler(self, { parameter: parameter, result: result }); }\n" +
                "    },\n" +
                "    error: function (message) {\n" +
                "      var handler = " + RenderUtils.Handler(ClientSideEvents.CallbackError) + ";\n" +
                "      if (handler) { handler(self, { message: message }); } else { alert(message); }\n" +
                "    }\n" +
                "  };\n" +
                "})();";
            RenderUtils.RegisterStartupScript(this, script);
        }

        /// <summary>The callback has no HTML of its own: only its client object (OnPreRender).</summary>
        protected override void Render(HtmlTextWriter writer)
        {
        }
    }

    /// <summary>The client-side events of an ASPxCallback, each a JavaScript function "function(s, e) { ... }".</summary>
    public class CallbackClientSideEvents
    {
        /// <summary>After the server's answer: e.parameter (what PerformCallback sent) and e.result (the handler's e.Result).</summary>
        public string CallbackComplete { get; set; }

        /// <summary>When the callback fails on the server: e.message.</summary>
        public string CallbackError { get; set; }
    }

    public class CallbackEventArgs : EventArgs
    {
        public CallbackEventArgs(string parameter)
        {
            Parameter = parameter;
        }

        /// <summary>What the client's PerformCallback(parameter) sent.</summary>
        public string Parameter { get; }

        /// <summary>What goes back to the client (e.result of CallbackComplete).</summary>
        public string Result { get; set; }
    }

    public delegate void CallbackEventHandler(object source, CallbackEventArgs e);
}
