/*
 * Reads a workflow package straight from a folder on a SharePoint site through the client object
 * model, building the workflow's details from the same context and folder at construction.
 * Association columns and the content type are fetched on first read and cached in fields, while
 * files and approval content types are queried again on every enumeration. Each batch of Load and
 * ExecuteQuery calls on the shared client context runs inside a lock on that context, so requests
 * queued by one caller are not sent by another caller's query. Delete removes the workflow
 * association named by each .wfconfig.xml file through the WebPartPages web service, and only then
 * deletes the folder itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using HarePoint.WorkflowMigrator.Common;
using System.Diagnostics;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using HarePoint.WorkflowManagement.WebService.WebPartPages;
using HarePoint.WorkflowManagement.Workflows;

namespace HarePoint.WorkflowManagement.Legacy
{
    /// <summary>
    /// Represents a package of files making up a workflow, retrieved from a live
    /// SharePoint server.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This class is not thread-safe.
    /// </para>
    /// </remarks>
    [Obsolete("Do not use this class.", true)]
    public class WorkflowPackageOnline : WorkflowPackage
    {
        /// <summary>
        /// Shared by every query here and passed on to the file and content type objects; it also
        /// serves as the lock object for each query batch.
        /// </summary>
        private ClientContextEx _clientContext;
        private XomlFieldDictionary _fields;
        private Dictionary<Guid, string> _lists;
        private Folder _workflowFolder;

        /// <summary>
        /// Any use of this type is a compile error because of the Obsolete attribute with error set
        /// to true; a null context is rejected before WorkflowDetails is built from it, but the
        /// folder is not checked.
        /// </summary>
        public WorkflowPackageOnline(ClientContextEx context, Folder folder, bool isGlobal)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            Details = new WorkflowDetails(context, folder, isGlobal);

            _clientContext = context;
            _workflowFolder = folder;
        }

        /// <summary>
        /// Filled on the first read and then returned as a fresh array copy each time, even when it
        /// is empty.
        /// </summary>
        private List<WorkflowContentTypeField> _associationColumns;
        public override WorkflowContentTypeField[] AssociationColumns
        {
            get
            {
                if (_associationColumns != null)
                    return _associationColumns.ToArray();

                _associationColumns = new List<WorkflowContentTypeField>();

                // With no association column ids in the details, no query is sent and the empty
                // list is cached.
                if (this.Details.AssociationColumns.Length > 0)
                {
                    // The web's available fields are loaded first so that GetById below can
                    // resolve each column id against them.
                    _clientContext.Load(_clientContext.Web.AvailableFields);
                    _clientContext.ExecuteQuery();

                    List<Field> fields = new List<Field>();
                    // GetById and Load only queue requests, so for three column ids all three
                    // fields come back in the one ExecuteQuery below, in the order of
                    // Details.AssociationColumns.
                    foreach (Guid assocCol in Details.AssociationColumns)
                    {
                        lock (_clientContext)
                        {
                            var fld = _clientContext.Web.AvailableFields.GetById(assocCol);
                            _clientContext.Load(fld);
                            fields.Add(fld);
                        }
                    }
                    lock (_clientContext)
                    {
                        _clientContext.ExecuteQuery();
                    }

                    foreach (var f in fields)
                    {
                        _associationColumns.Add(new WorkflowContentTypeField(f));
                    }
                }

                return _associationColumns.ToArray();
            }
        }

        /// <summary>
        /// Cached only once a content type is found; when the details hold no id, or the id is not
        /// found, null is returned and the lookup runs again on the next read.
        /// </summary>
        private WorkflowContentType _contentType;
        public override WorkflowContentType ContentType
        {
            get
            {
                if (_contentType != null)
                    return _contentType;

                if (!String.IsNullOrEmpty(Details.ContentTypeId))
                {
                    try
                    {
                        lock (_clientContext)
                        {
                            _contentType = new WorkflowContentType(_clientContext, Details.ContentTypeId);
                        }
                        return _contentType;
                    }
                    catch (WorkflowContentType.ContentTypeNotFoundException)
                    {
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Get the folder containing this package.
        /// </summary>
        public Folder Folder
        {
            get
            {
                return _workflowFolder;
            }
        }

        /// <summary>
        /// Gets the source of the workflow package. This could be the path to
        /// a .harewf.zip file, the path to a .harewf.xml file, the URL to a
        /// SharePoint site, or some other identifier.
        /// </summary>
        public override string Source
        {
            get
            {
                return _clientContext.Url;
            }
        }

        /// <summary>
        /// Association removal must come before the folder is deleted, because each .wfconfig.xml
        /// path is built from this folder's URL and the files are listed from the folder.
        /// </summary>
        public void Delete()
        {
            using (WebPartPagesWebService wppws = new WebPartPagesWebService())
            {
                Helpers.InitializeWebServiceProxy(wppws,
                    @"/_vti_bin/WebPartPages.asmx", _clientContext);

                foreach (WorkflowPackageFile f in GetFiles())
                {
                    if (f.FileName.EndsWith(@".wfconfig.xml"))
                    {
                        // For a folder at "/sites/a/Workflows/WF1/" and a file "x.wfconfig.xml",
                        // TrimEnd plus the added slash give
                        // "/sites/a/Workflows/WF1/x.wfconfig.xml" with a single slash between;
                        // this is then made site-relative and its leading slashes are stripped
                        // before it is passed to RemoveWorkflowAssociation.
                        string relateUrl = Helpers.ConvertToSiteRelativeUrl(_clientContext, (Folder.ServerRelativeUrl.TrimEnd('/') + @"/" + f.FileName));
                        string workflowConfig = relateUrl.TrimStart('/');
                        lock (_clientContext)
                        {
                            wppws.RemoveWorkflowAssociation(workflowConfig, String.Empty);
                        }
                    }
                }
            }

            lock (_clientContext)
            {
                this.Folder.DeleteObject();
                // The folder delete is only queued by DeleteObject; this ExecuteQuery sends it to
                // the server.
                _clientContext.ExecuteQuery();
            }
        }

        /// <summary>
        /// Runs lazily as the caller enumerates, and each enumeration reloads the folder and its
        /// file list from the server.
        /// </summary>
        public override IEnumerable<WorkflowPackageFile> GetFiles()
        {
            lock (_clientContext)
            {
                _clientContext.Load(_workflowFolder);
                _clientContext.Load(_workflowFolder.Files);
                _clientContext.ExecuteQuery();
            }

            // Each file is loaded in its own round trip before its name and server-relative URL
            // are read, so a folder of ten files costs ten extra queries.
            foreach (File file in _workflowFolder.Files)
            {
                lock (_clientContext)
                {
                    _clientContext.Load(file);
                    _clientContext.ExecuteQuery();
                }

                // Only the context, the name and the URL are handed on; the file's content is not
                // read here.
                yield return new WorkflowPackageFileOnline(_clientContext, file.Name, file.ServerRelativeUrl);
            }
        }

        /// <summary>
        /// Not cached, so enumerating twice queries the server twice.
        /// </summary>
        public override IEnumerable<WorkflowContentType> ApprovalContentTypes
        {
            get
            {
                if (Details.ApprovalContentTypes != null)
                {
                    foreach (string ctid in Details.ApprovalContentTypes)
                    {
                        WorkflowContentType contentType = null;
                        try
                        {
                            lock (_clientContext)
                            {
                                // For the task workflow types the content type is looked up in the
                                // list given by Details.TaskListId; for every other type it is
                                // looked up by id alone.
                                switch (Details.WorkflowType)
                                {
                                    case WorkflowTemplateType.Task:
                                    case WorkflowTemplateType.Tasks2:
                                        contentType = new WorkflowContentType(_clientContext, Details.TaskListId, ctid);
                                        break;
                                    default:
                                        contentType = new WorkflowContentType(_clientContext, ctid);
                                        break;
                                }
                            }
                        }
                        catch (WorkflowContentType.ContentTypeNotFoundException e)
                        {
                            // Unlike ContentType, a missing approval content type is traced and
                            // rethrown, which ends the enumeration at the first id that cannot be
                            // found.
                            Trace.WriteLine(String.Format("Could not find content type {0}, {1}", ctid, e.ToString()));
                            throw;
                        }

                        if (contentType != null)
                        {
                            yield return contentType;
                        }
                    }
                }
            }
        }
    }
}
