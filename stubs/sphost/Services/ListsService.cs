// Stand-in for SharePoint's Lists web service (/_vti_bin/Lists.asmx of every web, SOAP 1.1): the operations AddList,
// CreateContentType, GetAttachmentCollection, AddAttachment and DeleteAttachment over the farm's lists. Not the real product.
using System;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint;

namespace SPHost
{
    /// <summary>
    /// Answers SOAP 1.1 posts to Lists.asmx, by the request's body element as ASP.NET's web services route them.
    /// AddList(listName, description, templateID) creates the list from the list template of that type, titled
    /// listName, and answers its schema: the List element with its ID, Title, ServerTemplate and other properties.
    /// CreateContentType(listName, displayName, parentType, fields, contentTypeProperties, addToView) adds a content
    /// type to the list (by title or id) derived from the web's available content type parentType, with links to the
    /// list's fields of fields' FieldRef elements, and answers its id; the stand-in keeps no description of it.
    /// GetAttachmentCollection(listName, listItemID) answers the item's attachments (Attachments, an Attachment with
    /// each one's absolute URL); AddAttachment(listName, listItemID, fileName, attachment) attaches the file (base64
    /// content) and answers its URL; DeleteAttachment(listName, listItemID, url) removes the attachment of that URL.
    /// Failures are SharePoint's SOAP faults: the SoapServerException with errorstring and errorcode in the detail.
    /// </summary>
    public class ListsService : SoapService
    {
        /// <summary>The path of the service under a web.</summary>
        public const string Path = "/_vti_bin/Lists.asmx";

        private static readonly XNamespace Service = "http://schemas.microsoft.com/sharepoint/soap/";

        public ListsService()
            : base(Path, Service, "AddList", "CreateContentType", "GetAttachmentCollection", "AddAttachment", "DeleteAttachment")
        {
        }

        protected override object Invoke(SPWeb web, XElement call)
        {
            if (call.Name.LocalName == "CreateContentType")
            {
                return CreateContentType(web, (string)call.Element(Service + "listName"), (string)call.Element(Service + "displayName"), (string)call.Element(Service + "parentType"), call.Element(Service + "fields"));
            }

            if (call.Name.LocalName.EndsWith("Attachment", StringComparison.Ordinal) || call.Name.LocalName == "GetAttachmentCollection")
            {
                SPListItem item = FindList(web, (string)call.Element(Service + "listName")).GetItemById((int)call.Element(Service + "listItemID"));
                switch (call.Name.LocalName)
                {
                    case "AddAttachment":
                        string name = (string)call.Element(Service + "fileName");
                        item.Attachments.Add(name, Convert.FromBase64String((string)call.Element(Service + "attachment")));
                        return item.Attachments.UrlPrefix + name;
                    case "DeleteAttachment":
                        string url = (string)call.Element(Service + "url");
                        item.Attachments.DeleteNow(Uri.UnescapeDataString(url.Substring(url.LastIndexOf('/') + 1)));
                        return string.Empty;
                    default:
                        return new XElement(Service + "Attachments", item.Attachments.Select(a => new XElement(Service + "Attachment", item.Attachments.UrlPrefix + a)));
                }
            }

            Guid id = web.Lists.Add((string)call.Element(Service + "listName"), (string)call.Element(Service + "description") ?? string.Empty, (SPListTemplateType)(int)call.Element(Service + "templateID"));
            return Schema(web.Lists[id]);
        }

        /// <summary>The list of that title or id, else SharePoint's error for a list that does not exist.</summary>
        private static SPList FindList(SPWeb web, string listName)
        {
            Guid id;
            SPList list = Guid.TryParse(listName, out id) ? web.Lists.Cast<SPList>().FirstOrDefault(l => l.ID == id) : web.Lists.TryGetList(listName);
            if (list == null)
            {
                throw new ListNotFoundException();
            }

            return list;
        }

        /// <summary>Adds a content type derived from the web's available content type to the list; answers its id.</summary>
        private static string CreateContentType(SPWeb web, string listName, string displayName, string parentType, XElement fields)
        {
            SPList list = FindList(web, listName);
            SPContentType parent = WebsService.NewContentTypeParent(web, parentType, list.ContentTypes, displayName);
            SPContentType added = list.ContentTypes.Add(new SPContentType(parent, list.ContentTypes, displayName));
            foreach (XElement reference in fields == null ? Enumerable.Empty<XElement>() : fields.Descendants().Where(e => e.Name.LocalName == "FieldRef"))
            {
                added.FieldLinks.Add(new SPFieldLink(list.Fields[new Guid((string)reference.Attribute("ID"))]));
            }

            added.Update();
            return added.Id.ToString();
        }

        /// <summary>SharePoint's error for a list name that is neither a list's title nor its id.</summary>
        private class ListNotFoundException : Exception
        {
            public ListNotFoundException()
                : base("List does not exist.\n\nThe page you selected contains a list that does not exist.  It may have been deleted by another user.")
            {
                HResult = unchecked((int)0x82000006);
            }
        }

        /// <summary>The list's schema element, as GetList and AddList answer it (its properties, without its fields).</summary>
        private static XElement Schema(SPList list)
        {
            const string time = "yyyyMMdd HH:mm:ss";
            string id = list.ID.ToString("B").ToUpperInvariant();
            return new XElement(Service + "List",
                new XAttribute("ID", id),
                new XAttribute("Title", list.Title),
                new XAttribute("Description", list.Data.Description ?? string.Empty),
                new XAttribute("Name", id),
                new XAttribute("BaseType", (int)list.BaseType),
                new XAttribute("ServerTemplate", (int)list.BaseTemplate),
                new XAttribute("Created", list.Data.Created.ToString(time, CultureInfo.InvariantCulture)),
                new XAttribute("Modified", list.Data.LastItemModifiedDate.ToString(time, CultureInfo.InvariantCulture)),
                new XAttribute("Hidden", list.Hidden ? "True" : "False"),
                new XAttribute("ItemCount", list.ItemCount),
                new XAttribute("RootFolder", list.RootFolder.ServerRelativeUrl),
                new XAttribute("WebFullUrl", list.ParentWeb.ServerRelativeUrl),
                new XAttribute("WebId", list.ParentWeb.ID.ToString("B").ToUpperInvariant()));
        }
    }
}
