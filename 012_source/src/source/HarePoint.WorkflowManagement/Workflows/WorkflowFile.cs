using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using HarePoint.WorkflowManagement.Base;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using File = Microsoft.SharePoint.Client.File;

namespace HarePoint.WorkflowManagement.Workflows
{
    /// <summary>
    /// A file of a workflow (a file in the workflow's folder of the Workflows library). Files without a special
    /// meaning are uploaded to the target workflow folder as they are.
    /// </summary>
    [DataContract(Namespace = "")]
    public class WorkflowFile : FileItem
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Versions of the SharePoint workflow action assemblies in the namespaces and type names of a workflow markup.
        /// </summary>
        private static readonly Regex ActionAssemblyVersion = new Regex(
            @"(Microsoft\.SharePoint\.WorkflowActions|Microsoft\.Office\.Workflow\.Actions), Version=\d+\.\d+\.\d+\.\d+",
            RegexOptions.Compiled);

        public WorkflowFile(WorkflowItemBase item, ClientContextEx context, File file)
            : base(item, context, file)
        {
        }

        /// <summary>
        /// The workflow the file belongs to.
        /// </summary>
        protected new WorkflowItemBase Item
        {
            get { return (WorkflowItemBase)_item; }
        }

        /// <summary>
        /// Uploads the file to the target workflow folder.
        /// </summary>
        internal virtual void Upload(WorkflowItemUploadOptions options, WorkflowItemUploadVariables vars)
        {
            UploadTo(options.TargetSiteContext, vars.TargetFolder.ServerRelativeUrl, true, options.LogFile);
            options.WriteLogFull("{0} has been uploaded.", FileName);
        }

        /// <summary>
        /// Reads the markup text and sets the versions of SharePoint's workflow action assemblies to the target
        /// server's version.
        /// </summary>
        protected string UpdateNamespaceVersion(WorkflowItemUploadOptions options, Stream stream)
        {
            string text;
            using (var reader = new StreamReader(stream))
            {
                text = reader.ReadToEnd();
            }

            var version = options.TargetSiteContext.ServerVersion.Major;
            return ActionAssemblyVersion.Replace(text, m => m.Groups[1].Value + ", Version=" + version + ".0.0.0");
        }

        /// <summary>
        /// Logs a workflow file that is not valid XML, with its content.
        /// </summary>
        protected void ReportInvalidXmlFile(string message, string content, Exception exception)
        {
            logger.Error(exception, "{0} File: {1}{2}{3}", message, _serverRelativeUrl ?? FileName, Environment.NewLine, content);
        }

        /// <summary>
        /// Replaces the IDs of the source workflow's task list and associated list with the target ones.
        /// </summary>
        protected string ReplaceGuid(string content, WorkflowItemUploadOptions options)
        {
            content = ReplaceGuid(content, Item.TaskListId, options.TaskListId);
            if (Item.WorkflowType == WorkflowTemplateType.List)
            {
                content = ReplaceGuid(content, Item.AssociatedListId, options.AssociatedListId);
            }
            return content;
        }

        private static string ReplaceGuid(string content, Guid oldId, Guid newId)
        {
            if (string.IsNullOrEmpty(content) || oldId == Guid.Empty || newId == Guid.Empty || oldId == newId)
            {
                return content;
            }

            var newText = newId.ToString("D");
            return Regex.Replace(content, Regex.Escape(oldId.ToString("D")),
                m => m.Value == m.Value.ToUpperInvariant() ? newText.ToUpperInvariant() : newText,
                RegexOptions.IgnoreCase);
        }
    }
}
