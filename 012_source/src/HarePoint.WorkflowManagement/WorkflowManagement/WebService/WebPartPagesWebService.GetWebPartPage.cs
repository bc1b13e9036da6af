namespace HarePoint.WorkflowManagement.WebService.WebPartPages {
    
    /// <summary>
    /// The GetWebPartPage operation of WebPartPages.asmx: a web part page with its web parts serialized in the markup.
    /// </summary>
    public partial class WebPartPagesWebService {
        
        /// <remarks/>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://microsoft.com/sharepoint/webpartpages/GetWebPartPage", RequestNamespace="http://microsoft.com/sharepoint/webpartpages", ResponseNamespace="http://microsoft.com/sharepoint/webpartpages", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetWebPartPage(string documentName, SPWebServiceBehavior behavior) {
            object[] results = this.Invoke("GetWebPartPage", new object[] {
                        documentName,
                        behavior});
            return ((string)(results[0]));
        }
    }
    
    /// <summary>
    /// The markup version WebPartPages.asmx writes web parts in.
    /// </summary>
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://microsoft.com/sharepoint/webpartpages")]
    public enum SPWebServiceBehavior {
        
        /// <remarks/>
        Version2,
        
        /// <remarks/>
        Version3,
    }
}
