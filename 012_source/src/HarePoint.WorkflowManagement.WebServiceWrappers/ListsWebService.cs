using System;
using System.Collections.Generic;
using System.Xml;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;

namespace HarePoint.WorkflowManagement.WebServiceWrappers
{
    /// <summary>
    /// The Lists web service (/_vti_bin/Lists.asmx) of a site.
    /// </summary>
    public class ListsWebService : SharePointWebServiceWrapper
    {
        /// <summary>
        /// The control that creates new InfoPath forms of a form content type.
        /// </summary>
        private const string InfoPathNewDocumentControl = "SharePoint.OpenXMLDocuments";

        public ListsWebService(ClientContextEx context)
            : base(context, "/_vti_bin/Lists.asmx", SharePointSoapNamespace)
        {
        }

        /// <summary>
        /// Creates a list from the template and returns its &lt;List&gt; schema element.
        /// </summary>
        public XmlNode AddList(string title, string description, int templateId)
        {
            var result = Invoke("AddList",
                "listName", title,
                "description", description,
                "templateID", templateId);
            return result != null ? result.SelectSingleNode("*") : null;
        }

        /// <summary>
        /// Adds an attachment to the list item and returns its URL.
        /// </summary>
        public string AddAttachment(string listName, int itemId, string fileName, byte[] content)
        {
            var result = Invoke("AddAttachment",
                "listName", listName,
                "listItemID", itemId,
                "fileName", fileName,
                "attachment", content);
            return result != null ? result.InnerText : null;
        }

        public void DeleteAttachment(string listName, int itemId, string url)
        {
            Invoke("DeleteAttachment",
                "listName", listName,
                "listItemID", itemId,
                "url", url);
        }

        /// <summary>
        /// Returns the URLs of the list item's attachments.
        /// </summary>
        public IEnumerable<string> GetListItemAttachments(string listName, int itemId)
        {
            var urls = new List<string>();
            var result = Invoke("GetAttachmentCollection",
                "listName", listName,
                "listItemID", itemId);
            if (result != null)
            {
                foreach (XmlNode attachment in result.SelectNodes(".//*[local-name()='Attachment']"))
                {
                    urls.Add(attachment.InnerText);
                }
            }
            return urls;
        }

        /// <summary>
        /// Creates a list content type derived from <paramref name="parentId"/> and returns its ID.
        /// </summary>
        public string CreateContentType(Guid listId, string name, string description, string parentId)
        {
            var doc = new XmlDocument();
            var properties = doc.CreateElement("ContentType");
            properties.SetAttribute("Description", description ?? string.Empty);

            var result = Invoke("CreateContentType",
                "listName", listId.ToString("B").ToUpper(),
                "displayName", name,
                "parentType", parentId,
                "fields", doc.CreateElement("FieldRefs"),
                "contentTypeProperties", properties,
                "addToView", "false");
            return result != null ? result.InnerText : null;
        }

        /// <summary>
        /// Sets the survey settings (description, show user names, allow multiple responses) of a survey list.
        /// </summary>
        public void UpdateSurvey(string listName, string description, bool showUser, bool allowMultiResponses)
        {
            var doc = new XmlDocument();
            var properties = doc.CreateElement("List");
            properties.SetAttribute("Description", description ?? string.Empty);
            properties.SetAttribute("ShowUser", showUser ? "TRUE" : "FALSE");
            properties.SetAttribute("AllowMultiResponses", allowMultiResponses ? "TRUE" : "FALSE");

            Invoke("UpdateList",
                "listName", listName,
                "listProperties", properties);
        }

        /// <summary>
        /// Makes the list content type create new items with the InfoPath form control (for *.xsn templates).
        /// </summary>
        public void UpdateContentTypeNewDocumentControl(string listName, string contentTypeId)
        {
            var doc = new XmlDocument();
            var properties = doc.CreateElement("ContentType");
            properties.SetAttribute("NewDocumentControl", InfoPathNewDocumentControl);
            properties.SetAttribute("RequireClientRenderingOnNew", "TRUE");

            Invoke("UpdateContentType",
                "listName", listName,
                "contentTypeId", contentTypeId,
                "contentTypeProperties", properties,
                "addToView", "false");
        }
    }
}
