/*
 * A partial SOAP client proxy for the SharePoint WebPartPages web service that exposes the
 * RemoveWorkflowAssociation operation as a blocking call and as a Begin/End asynchronous pair.
 * Each method passes its arguments by position to the inherited SoapHttpClientProtocol machinery,
 * which sends a literal, wrapped, document-style request in the webpartpages namespace. The
 * asynchronous pair must be used together: the IAsyncResult returned by Begin is handed to End to
 * finish the call. The endpoint URL and credentials come from inherited properties that must be
 * set before any call.
 */
namespace HarePoint.WorkflowManagement.WebService.WebPartPages {
    /// <remarks/>
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    [global::System.Web.Services.WebServiceBindingAttribute(Name="WebPartPagesSoap", Namespace="http://microsoft.com/sharepoint/webpartpages")]
    public partial class WebPartPagesWebService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        [global::System.Diagnostics.DebuggerStepThroughAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://microsoft.com/sharepoint/webpartpages/RemoveWorkflowAssociation", RequestNamespace="http://microsoft.com/sharepoint/webpartpages", ResponseNamespace="http://microsoft.com/sharepoint/webpartpages", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void RemoveWorkflowAssociation(string webUrl, string associationId) {
            // The array order must match the message parts, webUrl first and associationId second.
            // The object array that Invoke returns is discarded because the operation has no
            // result.
            this.Invoke("RemoveWorkflowAssociation", new object[] {
                        webUrl,
                        associationId});
        }
        
        /// <summary>
        /// Removes a workflow association from a workflow definition file.
        /// </summary>
        /// <param name="webUrl">Site-Relative URL of the SharePoint Web site containing the workflow association.</param>
        /// <param name="associationId">The association ID.</param>
        /// <remarks/>
        [global::System.Diagnostics.DebuggerStepThroughAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
        public System.IAsyncResult BeginRemoveWorkflowAssociation(string webUrl, string associationId, System.AsyncCallback callback, object asyncState) {
            // Sends the request without waiting for the reply. The framework runs the callback
            // when the response arrives and passes asyncState through unchanged.
            return this.BeginInvoke("RemoveWorkflowAssociation", new object[] {
                        webUrl,
                        associationId}, callback, asyncState);
        }
        
        /// <remarks/>
        [global::System.Diagnostics.DebuggerStepThroughAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
        public void EndRemoveWorkflowAssociation(System.IAsyncResult asyncResult) {
            // Blocks until the call completes. Any SOAP fault from the server is thrown here, not
            // from the Begin call.
            this.EndInvoke(asyncResult);
        }
    }
}
