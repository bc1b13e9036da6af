/*
 * Uploads a workflow's ASPX file to a target SharePoint folder: the source content is read as
 * text, run through the GUID replacement with the upload options, and written to the target
 * through AuthorDll.PutDocument.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Ionic.Zip;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement.Workflows
{
    [DataContract(Namespace = "")]
    internal class WorkflowAspxFile : WorkflowFile
    {
        public WorkflowAspxFile(WorkflowItem item, ClientContextEx context, Microsoft.SharePoint.Client.File file) : base(item, context, file)
        {
        }

        internal override void OnLoadFromZip(MigrationItem item, ZipEntry e)
        {
            base.OnLoadFromZip(item, e);
        }

        internal override void Upload(
            WorkflowItemUploadOptions options, WorkflowItemUploadVariables vars)
        {
            // load aspx from source
            var contentString = string.Empty;
            using (var sourceXomlStream = GetContentReadStream())
            {
                using (var sr = new StreamReader(sourceXomlStream))
                {
                    contentString = sr.ReadToEnd();
                }
            }

            // search and replace guids...
            contentString = this.ReplaceGuid(contentString, options);

            // save modifications to workflow target
            using (var stream = new MemoryStream())
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(contentString);
                // Flush pushes the writer's buffered text into the memory stream, and the rewind
                // lets the upload read it from the start with the right Length.
                writer.Flush();
                stream.Position = 0;

                // Trimming a trailing slash keeps one separator, so a folder "/Lists/Wf/" and file
                // X.aspx give "/Lists/Wf/X.aspx".
                var serverRelativePath = (vars.TargetFolder.ServerRelativeUrl.TrimEnd('/') + "/" + this.FileName);

                // try to create the ASPX file using the SharePoint API.
                try
                {
                    AuthorDll.PutDocument(
                        options.TargetSiteContext,
                        serverRelativePath,
                        stream, stream.Length);
                }
                catch (Exception ex)
                {
                    // Failures are logged only when the target server's major version is 16 or
                    // higher; on older versions the exception is dropped and the method goes on to
                    // the final log line.
                    if (options.TargetSiteContext.ServerVersion.Major >= 16)
                    {
                        options.WriteLogError(ex.ToString());
                        options.WriteLogError("Could not upload aspx file.");
                    }
                }
            }

            options.WriteLogFull(".aspx has been uploaded.");
        }
    }
}
