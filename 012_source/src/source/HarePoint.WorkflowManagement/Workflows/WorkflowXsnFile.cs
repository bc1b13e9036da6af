using System;
using System.Runtime.Serialization;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using File = Microsoft.SharePoint.Client.File;

namespace HarePoint.WorkflowManagement.Workflows
{
    /// <summary>
    /// An InfoPath form (*.xsn) of a workflow (initiation, association or task form). It is uploaded with its
    /// manifest pointed at the target workflow folder, under the name of the task content type created for it.
    /// </summary>
    [DataContract(Namespace = "")]
    public class WorkflowXsnFile : WorkflowFile
    {
        public WorkflowXsnFile(WorkflowItemBase item, ClientContextEx context, File file)
            : base(item, context, file)
        {
        }

        internal override void Upload(WorkflowItemUploadOptions options, WorkflowItemUploadVariables vars)
        {
            string fileName;
            if (!vars.RenameXsn.TryGetValue(FileName, out fileName))
            {
                fileName = FileName;
            }

            var url = vars.TargetFolder.ServerRelativeUrl.TrimEnd('/') + "/" + fileName;

            var metaInfo = new MetaInfoDictionary();
            if (TimeCreated != DateTime.MinValue)
            {
                metaInfo.Add(MetaInfoProperty.TimeCreated, MetaInfoProperty.FromDateTime(TimeCreated));
            }
            if (TimeLastModified != DateTime.MinValue)
            {
                metaInfo.Add(MetaInfoProperty.TimeLastModified, MetaInfoProperty.FromDateTime(TimeLastModified));
            }

            XsnUploader.Upload(options, this, url, metaInfo, null);
            options.WriteLogFull(".xsn has been uploaded: {0}", fileName);
        }
    }
}
