/*
 * Reads a workflow's XML config file, loaded through the WorkflowFile base, into template metadata
 * for the migration tree. The constructor runs ParseConfig at once, which loads the whole stream
 * into an XPathDocument, reads the Template attributes into id, title, description, content type
 * and category, and derives WorkflowType from the category. It then collects association column
 * ids and startup flags, whose parsing rule depends on that type. For each list id on the
 * Association node it asks the server for the list's title through the given context. Of this
 * class's own properties, only the three list titles are DataMember, so only they are written by a
 * data contract serializer.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml.XPath;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Microsoft.SharePoint.Client;
using File = Microsoft.SharePoint.Client.File;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    ///     Node in migration tree, corresponding to Xml file config in Workflows library
    /// </summary>
    [DataContract]
    public class WorkflowConfigFile : WorkflowFile
    {
        /// <summary>
        /// Starts as a random value so Id is never empty before parsing; ParseConfig overwrites it
        /// with the template's BaseID.
        /// </summary>
        private Guid _id = Guid.NewGuid();
        /// <summary>
        ///     Initializes a new instance of the WorkflowConfigFile class.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="context"></param>
        /// <param name="file"></param>
        public WorkflowConfigFile(WorkflowItem item, ClientContextEx context, File file)
            : base(item, context, file)
        {
            // Passes false for the global flag, so reusable templates parsed here come out as
            // Reusable, never GloballyReusable; a missing Template node or a bad BaseID throws and
            // the object is not created.
            ParseConfig(false, context);
        }

        /// <summary>
        /// Set from the Association ListID before the title lookup, so it keeps its value even when
        /// that lookup fails.
        /// </summary>
        public Guid AssociatedListId { get; set; }

        /// <summary>
        /// Stays null when the config has no Association node, no ListID or no context, or when the
        /// lookup fails.
        /// </summary>
        [DataMember(Name = "AssociatedListTitle", IsRequired = false)]
        public string AssociatedListTitle { get; private set; }

        /// <summary>
        ///     Returns array of ids for columns associated with the workflow.
        /// </summary>
        public Guid[] AssociationColumns { get; private set; }

        /// <summary>
        ///     Gets or sets workflow templates category.
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        ///     Gets or sets WorkflowTemplate content type id.
        /// </summary>
        public string ContentTypeId { get; set; }

        /// <summary>
        ///     Gets or sets workflow template description.
        /// </summary>
        public string Description { get; set; }

        [DataMember(Name = "HistoryListTitle", IsRequired = false)]
        public string HistoryListTitle { get; private set; }

        /// <summary>
        ///     Gets WorkflowTemplate identifier
        /// </summary>
        public override Guid Id
        {
            // Returns the BaseID parsed from the Template node.
            get { return _id; }
        }

        /// <summary>
        ///     Gets or sets whether association with workflow is manual.
        /// </summary>
        public bool IsStartManually { get; set; }

        /// <summary>
        ///     Gets or sets whether workflow is started on item change.
        /// </summary>
        public bool IsStartOnChange { get; set; }

        /// <summary>
        ///     Gets or sets whether workflow is started on item creation.
        /// </summary>
        public bool IsStartOnCreate { get; set; }

        [DataMember(Name = "TaskListTitle", IsRequired = false)]
        public string TaskListTitle { get; private set; }

        /// <summary>
        ///     Gets or sets WorkflowTemplate display name.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        ///     Gets Workflow type - regular, reusable, globally-reusable
        /// </summary>
        public WorkflowTemplateType WorkflowType { get; private set; }

        private void ParseConfig(bool isGlobalWorkflow, ClientContextEx context = null)
        {
            XPathDocument doc = null;
            // XPathDocument reads the whole stream into memory, so the stream can be disposed
            // straight after loading.
            using (Stream s = GetContentReadStream())
            {
                doc = new XPathDocument(s);
            }
            XPathNavigator navigator = doc.CreateNavigator();
            // All template metadata below comes from this node; if it is absent, the next line
            // throws NullReferenceException.
            XPathNavigator templateNode = navigator.SelectSingleNode("/WorkflowConfig/Template");

            // An empty or malformed BaseID makes the Guid constructor throw, which ends
            // construction.
            _id = new Guid(templateNode.GetAttribute("BaseID", String.Empty));
            
            Title = templateNode.GetAttribute("Name", String.Empty);
            Description = templateNode.GetAttribute("Description", String.Empty);
            ContentTypeId = templateNode.GetAttribute("ContentTypeID", String.Empty);

            string category;
            // category keeps the full attribute for the prefix checks below, while Category is cut
            // back to its first segment.
            Category = category = templateNode.GetAttribute("Category", String.Empty);
            // For "List;#ContentType" the index is 4, so Category becomes "List"; for "Site" there
            // is no separator, the index is -1 and Category stays whole. The index is found on the
            // trimmed text but applied to the untrimmed one.
            int categorySeparatorIndex = Category.Trim(new[] { ';' }).IndexOf(';');
            if (categorySeparatorIndex > 0)
            {
                Category = category.Substring(0, categorySeparatorIndex);
            }
            switch (Category)
            {
                case "Site":
                {
                    WorkflowType = WorkflowTemplateType.Site;
                    break;
                }
                case "List":
                {
                    WorkflowType = WorkflowTemplateType.List;
                    // A List category whose full text continues with "#ContentType" marks a
                    // reusable, content-type-bound template rather than a plain list workflow.
                    if (category.StartsWith("List;#ContentType"))
                    {
                        WorkflowType = isGlobalWorkflow ? WorkflowTemplateType.GloballyReusable : WorkflowTemplateType.Reusable;
                    }
                    break;
                }
                case "ContentType":
                {
                    WorkflowType = isGlobalWorkflow ? WorkflowTemplateType.GloballyReusable : WorkflowTemplateType.Reusable;
                    break;
                }
                // Any other category, such as an empty attribute, ends as Unknown unless the full
                // text begins with the list content type prefix.
                default:
                {
                    if (category.StartsWith("List;#ContentType"))
                    {
                        WorkflowType = isGlobalWorkflow ? WorkflowTemplateType.GloballyReusable : WorkflowTemplateType.Reusable;
                    }
                    else
                    {
                        WorkflowType = WorkflowTemplateType.Unknown;
                    }
                    break;
                }
            }

            // Each Field with an ID under Extended/Fields counts as an association column; an ID
            // that is not a GUID throws out of the constructor.
            XPathNodeIterator fieldIds = navigator.Select("/WorkflowConfig/Extended/Fields/Field[@ID]");
            var associationColumns = new System.Collections.Generic.List<Guid>();

            if (fieldIds != null)
            {
                foreach (XPathNavigator node in fieldIds)
                {
                    associationColumns.Add(new Guid(node.GetAttribute("ID", String.Empty)));
                }
            }
            // Gives an empty array, not null, when there are no such fields.
            AssociationColumns = associationColumns.ToArray();

            XPathNavigator associationNode = navigator.SelectSingleNode("/WorkflowConfig/Association");

            // Reusable templates keep their startup flags on the Template node and others on the
            // Association node; with no Association node the flags of a non-reusable template stay
            // false.
            switch (WorkflowType)
            {
                case WorkflowTemplateType.Reusable:
                case WorkflowTemplateType.GloballyReusable:
                    {
                        ParseStartupOptionsReusable(templateNode);
                        break;
                    }
                default:
                    {
                        if (associationNode != null)
                        {
                            ParseStartupOptions(associationNode);
                        }
                        break;
                    }
            }

            // Without an Association node, the list ids and titles keep their default values.
            if (associationNode == null)
                return;

            var associatedListId = associationNode.GetAttribute("ListID", String.Empty);
            // Each lookup has its own catch-all block, so a bad GUID or a list missing on the
            // server only leaves that title null, and the remaining lookups still run.
            try
            {
                if (!String.IsNullOrEmpty(associatedListId))
                {
                    var aListId = new Guid(associatedListId);
                    AssociatedListId = aListId;
                    if (context != null)
                    {
                        // Each list title costs a separate server round trip through ExecuteQuery.
                        var list = context.Web.Lists.GetById(aListId);
                        context.Load(list);
                        context.ExecuteQuery();
                        AssociatedListTitle = list.Title;
                    }
                }
            }
            // ReSharper disable EmptyGeneralCatchClause
            catch
            {
            }
            // ReSharper restore EmptyGeneralCatchClause

            var taskListId = associationNode.GetAttribute("TaskListID", String.Empty);
            try
            {
                if (!String.IsNullOrEmpty(taskListId))
                {
                    var aListId = new Guid(taskListId);
                    var list = context.Web.Lists.GetById(aListId);
                    if (context != null)
                    {
                        context.Load(list);
                        context.ExecuteQuery();
                        TaskListTitle = list.Title;
                    }
                }
            }
            // ReSharper disable EmptyGeneralCatchClause
            catch
            {
            }
            // ReSharper restore EmptyGeneralCatchClause

            var historyListId = associationNode.GetAttribute("HistoryListID", String.Empty);
            try
            {
                if (!String.IsNullOrEmpty(historyListId))
                {
                    var aListId = new Guid(historyListId);
                    if (context != null)
                    {
                        var list = context.Web.Lists.GetById(aListId);
                        context.Load(list);
                        context.ExecuteQuery();
                        HistoryListTitle = list.Title;
                    }
                }
            }
            // ReSharper disable EmptyGeneralCatchClause
            catch
            {
            }
            // ReSharper restore EmptyGeneralCatchClause
        }

        /// <summary>
        /// Read remap options from Xml config
        /// </summary>
        /// <param name="associationNode">Xml node with associations</param>
        private void ParseStartupOptions(XPathNavigator associationNode)
        {
            // A flag is true only when the attribute matches StringUtils.TrueString exactly under
            // ordinal comparison; a missing attribute reads as empty and gives false.
            IsStartManually =
                String.CompareOrdinal(associationNode.GetAttribute("StartManually", String.Empty),
                                      StringUtils.TrueString) == 0;

            IsStartOnCreate =
                String.CompareOrdinal(associationNode.GetAttribute("StartOnCreate", String.Empty),
                                      StringUtils.TrueString) == 0;

            IsStartOnChange =
                String.CompareOrdinal(associationNode.GetAttribute("StartOnChange", String.Empty),
                                      StringUtils.TrueString) == 0;
        }

        private void ParseStartupOptionsReusable(XPathNavigator templateNode)
        {
            // The default is reversed here: a flag is false only on an exact match with
            // StringUtils.FalseString, so a missing attribute gives true.
            IsStartManually =
                String.CompareOrdinal(templateNode.GetAttribute("StartManually", String.Empty),
                                      StringUtils.FalseString) != 0;

            IsStartOnCreate =
                String.CompareOrdinal(templateNode.GetAttribute("StartOnCreate", String.Empty),
                                      StringUtils.FalseString) != 0;

            IsStartOnChange =
                String.CompareOrdinal(templateNode.GetAttribute("StartOnChange", String.Empty),
                                      StringUtils.FalseString) != 0;
        }
    }
}
