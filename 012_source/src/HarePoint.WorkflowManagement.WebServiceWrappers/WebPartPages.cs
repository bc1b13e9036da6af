using System;
using System.Xml;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;

namespace HarePoint.WorkflowManagement.WebServiceWrappers
{
    /// <summary>
    /// The WebPartPages web service (/_vti_bin/WebPartPages.asmx) of a site: the calls SharePoint Designer uses to
    /// validate, publish and remove declarative workflows and to read the site's workflow actions.
    /// </summary>
    public class WebPartPages : SharePointWebServiceWrapper
    {
        private const string WebPartPagesNamespace = "http://microsoft.com/sharepoint/webpartpages";

        /// <summary>The workflow configuration file version the calls use.</summary>
        private const string ConfigVersion = "V1.0";

        /// <summary>Flag of ValidateWorkflowMarkupAndCreateSupportObjects: validate and create the support objects.</summary>
        private const string ValidateAndCreateFlag = "2";

        public WebPartPages(ClientContextEx context)
            : base(context, "/_vti_bin/WebPartPages.asmx", WebPartPagesNamespace)
        {
        }

        /// <summary>
        /// Removes the workflow associations of the workflow configuration file (web-relative URL).
        /// </summary>
        public string RemoveWorkflowAssociation(string configUrl)
        {
            var result = Invoke("RemoveWorkflowAssociation",
                "configUrl", configUrl,
                "configVersion", ConfigVersion);
            return result != null ? result.InnerText : null;
        }

        /// <summary>
        /// Compiles the workflow markup and creates its support objects (task list content types);
        /// throws when the server reports an error.
        /// </summary>
        public string ValidateWorkflowMarkupAndCreateSupportObjects(string xoml, string rules, string config)
        {
            var result = Invoke("ValidateWorkflowMarkupAndCreateSupportObjects",
                "workflowMarkupText", xoml,
                "rulesText", rules,
                "configBlob", config,
                "flag", ValidateAndCreateFlag);
            var response = result != null ? result.InnerText : string.Empty;
            ThrowIfError(response);
            return response;
        }

        /// <summary>
        /// Publishes (associates) the workflow of the configuration file (web-relative URL);
        /// throws when the server reports an error.
        /// </summary>
        public string PublishWorkflow(string configUrl)
        {
            var result = Invoke("AssociateWorkflowMarkup",
                "configUrl", configUrl,
                "configVersion", ConfigVersion);
            var response = result != null ? result.InnerText : string.Empty;
            ThrowIfError(response);
            return response;
        }

        /// <summary>
        /// Returns the site's workflow actions (the WorkflowInfo XML of its actions files).
        /// </summary>
        public string FetchLegalWorkflowActions()
        {
            var result = Invoke("FetchLegalWorkflowActions");
            return result != null ? result.InnerText : null;
        }

        /// <summary>
        /// The workflow calls answer an XML text; an &lt;Error&gt; root (with a CompilerError) means failure.
        /// </summary>
        private static void ThrowIfError(string response)
        {
            if (string.IsNullOrEmpty(response))
            {
                return;
            }

            var doc = new XmlDocument();
            try
            {
                doc.LoadXml(response);
            }
            catch (XmlException)
            {
                return;
            }

            if (doc.DocumentElement == null || doc.DocumentElement.Name != "Error")
            {
                return;
            }

            var compilerError = doc.SelectSingleNode("/Error/CompilerError[@Text]") as XmlElement;
            throw new Exception(compilerError != null ? compilerError.GetAttribute("Text") : "Could not publish workflow. " + response);
        }
    }
}
