/*
 * Builds a serializable description of a legacy SharePoint Designer workflow from its folder on
 * the site. The constructor walks the folder's files: the .xoml file supplies author, editor and
 * timestamps, and the .xoml.wfconfig.xml file is downloaded and passed to ParseWfConfig.
 * ParseWfConfig fills the id, title, a workflow type derived from the category, association
 * columns, startup flags, related list ids and titles, and approval content types. List titles are
 * resolved with separate server round trips through the client context, and a failed lookup leaves
 * that title null. Serialization callbacks move the two timestamps to local time while writing,
 * and back to UTC afterwards and after reading.
 */
using Microsoft.SharePoint.Client;
using HarePoint.WorkflowManagement.Workflows;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using HarePoint.WorkflowMigrator.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.IO;
using System.Runtime.Serialization;

namespace HarePoint.WorkflowManagement.Legacy
{
    /// <summary>
    /// Only FolderName and ContentTypeId can be set from outside; every other property has a
    /// private setter and is filled from the workflow files by the constructor.
    /// </summary>
    [Serializable]
    public class WorkflowDetails
    {
        public string FolderName { get; set; }
        /// <summary>
        /// Folder URL converted from server-relative to site-relative form when the object is
        /// built.
        /// </summary>
        public string OldFolderSiteRelativeUrl { get; private set; }
        public WorkflowContributor ModifiedBy { get; private set; }
        public WorkflowContributor Author { get; private set; }
        public DateTime TimeLastModified { get; private set; }
        public DateTime TimeCreated { get; private set; }
        /// <summary>
        /// Taken from the Template element's BaseID attribute; a missing or non-GUID value makes
        /// the Guid constructor throw, which aborts construction.
        /// </summary>
        public Guid Id { get; private set; }
        public Guid DocumentLibraryId { get; private set; }
        public string Title { get; private set; }
        public string Description { get; private set; }
        public WorkflowTemplateType WorkflowType { get; private set; }
        public string ContentTypeId { get; set; }
        public IEnumerable<string> ApprovalContentTypes { get; private set; }
        /// <summary>
        /// GUIDs of the Extended/Fields/Field elements; an empty array rather than null when the
        /// config lists no fields.
        /// </summary>
        public Guid[] AssociationColumns { get; private set; }
        public string AssociatedListTitle { get; private set; }
        public Guid AssociatedListId { get; private set; }
        public string TaskListTitle { get; private set; }
        public Guid TaskListId { get; private set; }
        public string HistoryListTitle { get; private set; }
        /// <summary>
        /// Holds only the first segment of the semicolon-separated Category attribute, not the
        /// whole list.
        /// </summary>
        public string Category { get; private set; }
        public bool IsStartOnCreate { get; private set; }
        public bool IsStartOnChange { get; private set; }
        public bool IsStartManually { get; private set; }
        public bool IsReusable
        {
            get
            {
                // Both reusable kinds count; Site, List and Unknown do not.
                return (WorkflowType == WorkflowTemplateType.GloballyReusable)
                        || (WorkflowType == WorkflowTemplateType.Reusable);
            }
        }

        /// <summary>
        /// Title starts as the folder name and is replaced only if the config has a non-empty Name;
        /// isGlobalWorkflow picks GloballyReusable over Reusable for reusable workflows.
        /// </summary>
        internal WorkflowDetails(ClientContextEx context, Folder folder, bool isGlobalWorkflow)
        {
            Title = folder.Name;
            FolderName = folder.Name;
            OldFolderSiteRelativeUrl = Helpers.ConvertToSiteRelativeUrl(context, folder.ServerRelativeUrl);

            // If several files match a suffix, the last one processed wins; without a
            // .wfconfig.xml file, every config-derived property keeps its default value.
            foreach (Microsoft.SharePoint.Client.File file in folder.Files)
            {
                if (file.Name.EndsWith(".xoml", StringComparison.InvariantCultureIgnoreCase))
                {
                    ModifiedBy = new WorkflowContributor(file.ModifiedBy);
                    Author = new WorkflowContributor(file.Author);
                    // Stored as UTC so they agree with the conversions done by the serialization
                    // callbacks below.
                    TimeLastModified = file.TimeLastModified.ToUniversalTime();
                    TimeCreated = file.TimeCreated.ToUniversalTime();
                }
                else if (file.Name.EndsWith(".xoml.wfconfig.xml", StringComparison.InvariantCultureIgnoreCase))
                {
                    // The downloaded stream is disposed as soon as parsing finishes.
                    using (var stream = AuthorDll.GetDocument(context, file.ServerRelativeUrl))
                    {
                        ParseWfConfig(context, stream, isGlobalWorkflow);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the config XML in a fixed order: category and workflow type first, because the
        /// workflow type decides where the startup flags are read from.
        /// </summary>
        private void ParseWfConfig(ClientContextEx context, Stream content, bool isGlobalWorkflow)
        {
            XPathDocument doc = new XPathDocument(content);
            XPathNavigator navigator = doc.CreateNavigator();

            // The reads that follow assume a /WorkflowConfig/Template element is present.
            XPathNavigator elTemplate = navigator.SelectSingleNode("/WorkflowConfig/Template");

            Id = new Guid(elTemplate.GetAttribute("BaseID", ""));

            string name = elTemplate.GetAttribute("Name", "");
            if (!string.IsNullOrEmpty(name))
            {
                Title = name;
            }

            Description = elTemplate.GetAttribute("Description", "");
            ContentTypeId = elTemplate.GetAttribute("ContentTypeID", "");


            string category = elTemplate.GetAttribute("Category", "");
            Category = category;
            // Example: "List;#ContentType;" trims to "List;#ContentType", the first ';' is at
            // index 4, so Category becomes "List"; "Site" has no ';', gives -1, and stays
            // unchanged.
            int colon = Category.Trim(';').IndexOf(';');
            if (colon > 0)
                Category = category.Substring(0, colon);

            // apparently, there can be different categories that mean the same thing: Workflow3, Reusable, ContentType
            bool isReusableListCategory = false;
            // The split uses the full attribute, so "List;#ContentType" yields both tokens and
            // marks the workflow as reusable.
            string[] categories = category.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (categories.Contains("List") && categories.Contains("#ContentType"))
            {
                isReusableListCategory = true;
            }

            // Example: Category "List" with both tokens and isGlobalWorkflow false gives Reusable;
            // an unrecognised category without both tokens gives Unknown.
            switch (Category)
            {
                case "Site":
                    WorkflowType = WorkflowTemplateType.Site;
                    break;
                case "List":
                    WorkflowType = WorkflowTemplateType.List;
                    if (isReusableListCategory)
                    {
                        WorkflowType = isGlobalWorkflow ? WorkflowTemplateType.GloballyReusable : WorkflowTemplateType.Reusable;
                    }
                    break;
                case "ContentType":
                    WorkflowType = isGlobalWorkflow ? WorkflowTemplateType.GloballyReusable : WorkflowTemplateType.Reusable;
                    break;
                default:
                    if (isReusableListCategory)
                    {
                        WorkflowType = isGlobalWorkflow ? WorkflowTemplateType.GloballyReusable : WorkflowTemplateType.Reusable;
                    }
                    else
                    {
                        WorkflowType = WorkflowTemplateType.Unknown;
                    }
                    break;
            }

            var fieldEls = navigator.Select("/WorkflowConfig/Extended/Fields/Field[@ID]");
            var lstGuids = new List<Guid>();
            if (fieldEls != null)
            {
                foreach (XPathNavigator elField in fieldEls)
                {
                    // An ID attribute that is not a valid GUID throws here.
                    lstGuids.Add(new Guid(elField.GetAttribute("ID", "")));
                }
            }
            AssociationColumns = lstGuids.ToArray();

            XPathNavigator elAssociation = navigator.SelectSingleNode("/WorkflowConfig/Association");
            // Reusable workflows take their startup flags from Template attributes, where a
            // missing flag means true; the others take them from Association, where a missing flag
            // means false, and keep all three false when there is no Association.
            switch (WorkflowType)
            {
                case WorkflowTemplateType.Reusable:
                case WorkflowTemplateType.GloballyReusable:
                    ParseStartupOptionsReusable(elTemplate);
                    break;
                default:
                    // at least one of the following must exist to start this workflow:
                    // 1) any List or Document Library 
                    // 2) specific list or library 
                    // 3) site
                    if (elAssociation != null)
                        ParseStartupOptions(elAssociation);
                    break;
            }


            // Each lookup has its own try block, so a missing association list does not stop the
            // task and history lookups; the ids are stored before the server call, so they survive
            // a failed lookup.
            if (elAssociation != null)
            {
                string assocListId = elAssociation.GetAttribute("ListID", "");
                try
                {
                    if (!String.IsNullOrEmpty(assocListId))
                    {
                        Guid guid = new Guid(assocListId);
                        AssociatedListId = guid;
                        // there were instances if this List is not found, the whole procedure failed.
                        List assocList = context.Web.Lists.GetById(guid);
                        context.Load(assocList);
                        context.ExecuteQuery();
                        AssociatedListTitle = assocList.Title;
                    }
                }
                catch
                {
                    // Ignore error if List is not found.
                }


                string taskListId = elAssociation.GetAttribute("TaskListID", "");
                try
                {
                    if (!String.IsNullOrEmpty(taskListId))
                    {
                        Guid guid = new Guid(taskListId);
                        TaskListId = guid;
                        List list = context.Web.Lists.GetById(guid);
                        context.Load(list);
                        context.ExecuteQuery();
                        TaskListTitle = list.Title;
                    }
                }
                catch
                {
                    // Ignore error if List is not found.
                }

                string historyListId = elAssociation.GetAttribute("HistoryListID", "");
                try
                {
                    if (!String.IsNullOrEmpty(historyListId))
                    {
                        // Unlike the other two lists, only the history list's title is kept, not
                        // its id.
                        Guid guid = new Guid(historyListId);
                        List list = context.Web.Lists.GetById(guid);
                        context.Load(list);
                        context.ExecuteQuery();
                        HistoryListTitle = list.Title;
                    }
                }
                catch
                {
                    // Ignore error if List is not found.
                }
            }

            // read approval content types
            var contentTypes = new List<string>();
            // Only ContentType elements that carry a ContentTypeID attribute are visited, and
            // empty values are dropped.
            foreach (XPathNavigator elContentType in navigator.Select("/WorkflowConfig/ContentTypes/ContentType[@ContentTypeID]"))
            {
                var contentType = elContentType.GetAttribute("ContentTypeID", string.Empty);
                if (!string.IsNullOrEmpty(contentType))
                {
                    contentTypes.Add(contentType);
                }
            }

            ApprovalContentTypes = contentTypes.ToArray();
        }

        private void ParseStartupOptions(XPathNavigator associationNode)
        {
            // A flag is true only when the attribute equals StringUtils.TrueString under a
            // case-sensitive ordinal comparison; a missing attribute reads as "" and gives false.
            IsStartManually =(string.CompareOrdinal(associationNode.GetAttribute("StartManually", ""), StringUtils.TrueString)== 0);
            IsStartOnCreate = (string.CompareOrdinal(associationNode.GetAttribute("StartOnCreate", ""), StringUtils.TrueString) == 0);
            IsStartOnChange = (string.CompareOrdinal(associationNode.GetAttribute("StartOnChange", ""), StringUtils.TrueString) == 0);

        }

        private void ParseStartupOptionsReusable(XPathNavigator templateNode)
        {
            // The reverse rule: a flag is false only when the attribute equals
            // StringUtils.FalseString exactly, so a missing or any other value gives true.
            IsStartManually = !(string.CompareOrdinal(templateNode.GetAttribute("StartManually", ""), StringUtils.FalseString) == 0);
            IsStartOnCreate = !(string.CompareOrdinal(templateNode.GetAttribute("StartOnCreate", ""), StringUtils.FalseString) == 0);
            IsStartOnChange = !(string.CompareOrdinal(templateNode.GetAttribute("StartOnChange", ""), StringUtils.FalseString) == 0);
        }

        // Both classic and newer versions of SharePoint return datetimes in UTC format and let clients decide which timezone to use for displaying.
        // Newer versions of SharePoint deprecated handling of datetime parameters with unspecified timezone and require UTC.
        // Using SoapFormatter serialization framework results in local time datetime objects if they are not explicitly annotated as UTC.
        // This is OK because we serialize in one environment and deserialize in other. But still we should hand off UTC datetimes from SOAPFormatter as explicitly as possible.
        // Conversion should be done to Universal (UTC) for object initialization and to Local for serialization.
        // Those conversion guarantee the same results in both classic and current versions of SharePoint (because of deprecation of unspecified timezone requests).
        [OnSerializing]
        private void OnSerializing(StreamingContext context)
        {
            // Switches to local time only while the formatter writes the object; OnSerialized
            // restores UTC right after.
            TimeLastModified = TimeLastModified.ToLocalTime();
            TimeCreated = TimeCreated.ToLocalTime();
        }

        [OnSerialized]
        private void OnSerialized(StreamingContext context)
        {
            // Returns the live object to UTC once writing ends, so callers never see the
            // local-time values.
            TimeLastModified = TimeLastModified.ToUniversalTime();
            TimeCreated = TimeCreated.ToUniversalTime();
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Freshly deserialized values are converted back to UTC, matching what the constructor
            // produces.
            TimeLastModified = TimeLastModified.ToUniversalTime();
            TimeCreated = TimeCreated.ToUniversalTime();
        }
    }
}
