using System.Collections.Generic;
using Microsoft.SharePoint.Client;
using Resource = HarePoint.WorkflowMigrator.Common.Resource;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using HarePoint.WorkflowManagement.WebPartPages;

namespace HarePoint.WorkflowManagement
{
	/// <summary>
	/// Represents an existing SharePoint online workflow package and
	/// exposes all relevant metadata for it.
	/// </summary>
	public class WorkflowPackageOnline : WorkflowPackage
	{
		private List<WorkflowContentTypeField> _associationColumns;
		private ClientContextEx _clientContext;
		private WorkflowContentType _contentType;
		private XomlFieldDictionary _fields;
		private Dictionary<System.Guid, string> _lists;
		private Folder _workflowFolder;

		/// <summary>
		/// Initializes a new instance of the <see cref="WorkflowPackageOnline"/> class.
		/// </summary>
		/// <param name="context">Client Context.</param>
		/// <param name="folder">Workflow Folder in the Workflow Template Documents Library.</param>
		/// <param name="isGlobal">If the workflow is a global workflow.</param>
		public WorkflowPackageOnline(ClientContextEx context, Folder folder, bool isGlobal)
		{
			if (context == null)
			{
				throw new System.ArgumentNullException("context");
			}

			Details = new WorkflowDetails(context, folder, isGlobal);

			_clientContext = context;
			_workflowFolder = folder;
		}

		/// <summary>
		/// Gets the association columns.
		/// </summary>
		public override WorkflowContentTypeField[] AssociationColumns
		{
			get
			{
				if (_associationColumns != null)
				{
					return _associationColumns.ToArray();
				}

				_associationColumns = new List<WorkflowContentTypeField>();

				if (Details.AssociationColumns.Length > 0)
				{
					_clientContext.Load(_clientContext.Web.AvailableFields);
					_clientContext.ExecuteQuery();

					List<Field> packageFields = new List<Field>();

					foreach (System.Guid fieldId in Details.AssociationColumns)
					{
						lock (_clientContext)
						{
							Field field = _clientContext.Web.AvailableFields.GetById(fieldId);
							_clientContext.Load(field);
							packageFields.Add(field);
						}
					}

					lock (_clientContext)
					{
						_clientContext.ExecuteQuery();
					}

					foreach (Field field in packageFields)
					{
						_associationColumns.Add(new WorkflowContentTypeField(field));
					}
				}

				return _associationColumns.ToArray();
			}
		}

		/// <summary>
		/// Gets the content type.
		/// </summary>
		public override WorkflowContentType ContentType
		{
			get
			{
				WorkflowContentType content;
				// Retrieve the content type only if we have not done so before.
				if (_contentType != null)
				{
					return _contentType;
				}

				if (!string.IsNullOrEmpty(Details.ContentTypeId))
				{
					try
					{
						lock (_clientContext)
						{
							_contentType = new WorkflowContentType(_clientContext, Details.ContentTypeId);
							content = _contentType;
						}

						return content;
					}
					catch (WorkflowContentType.ContentTypeNotFoundException)
					{
					}
				}

				return null;
			}
		}

		/// <summary>
		/// Gets a reference to the folder in the document library representing
		/// the workflow.
		/// </summary>
		public Microsoft.SharePoint.Client.Folder Folder
		{
			get { return _workflowFolder; }
		}

		/// <summary>
		/// Gets the URL of the package.
		/// </summary>
		public override string Source
		{
			get { return _clientContext.Url; }
		}

		/// <summary>
		/// Deletes the workflow package from the server.
		/// </summary>
		public void Delete()
		{
			using (WebPartPagesWebService wss = new WebPartPagesWebService())
			{
				Helpers.InitializeWebServiceProxy(wss, "/_vti_bin/WebPartPages.asmx", _clientContext);
				foreach (WorkflowPackageFile pkgFile in GetFiles())
				{
					if (pkgFile.FileName.EndsWith(".wfconfig.xml"))
					{
						string absoluteAssignmentUrl = Helpers.ConvertToSiteRelativeUrl(_clientContext,
							Folder.ServerRelativeUrl.TrimEnd('/') + "/" + pkgFile.FileName);
						string wsRelativeAssignmentUrl = absoluteAssignmentUrl.TrimStart('/');
						lock (_clientContext)
						{
							wss.RemoveWorkflowAssociation(wsRelativeAssignmentUrl, string.Empty);
						}
					}
				}
			}

			lock (_clientContext)
			{
				Folder.DeleteObject();
				_clientContext.ExecuteQuery();
			}
		}

		/// <summary>
		/// Gets the files that are part of the workflow.
		/// </summary>
		public override IEnumerable<WorkflowPackageFile> GetFiles()
		{
			lock (_clientContext)
			{
				_clientContext.Load(_workflowFolder);
				_clientContext.Load(_workflowFolder.Files);
				_clientContext.ExecuteQuery();
			}

			foreach (Microsoft.SharePoint.Client.File file in _workflowFolder.Files)
			{
				lock (_clientContext)
				{
					_clientContext.Load(file);
					_clientContext.ExecuteQuery();
				}

				yield return new WorkflowPackageFileOnline(_clientContext, file.Name,
					file.ServerRelativeUrl);
			}
		}

		/// <summary>
		/// Gets the approval content types.
		/// </summary>
		public override IEnumerable<WorkflowContentType> ApprovalContentTypes
		{
			get
			{
				if (Details.ApprovalContentTypes != null)
				{
					foreach (string cotentTypeName in Details.ApprovalContentTypes)
					{
						string id = cotentTypeName;
						WorkflowContentType contentType = null;
						try
						{
							// IMPORTANT:
							// To assign a workflow to a list you need the content type ID of a
							// content type that is defined as part of the list content type collection.
							// Unfortunately list content types are not included in the site
							// content type collection so we fall back to
							// the list base content type which can also be resolved from 
							// the site content type collection.
							// This also means that lists of the same content type must be created 
							// from the same site content type ID, otherwise the list will not have
							// this content type!!!
							lock (_clientContext)
							{
								switch (Details.WorkflowType)
								{
									case WorkflowTemplateType.List:
									case WorkflowTemplateType.Site:
										try
										{
											contentType = new WorkflowContentType(_clientContext, Details.TaskListId, id);
										}
										catch (System.Exception)
										{
											// If the standard approval content type is not used 
											// there will be no content type and we fall back to  
											// the parent content type ID.
											if (id.Length > 34 && id[id.Length - 34] == '0' &&
												id[id.Length - 33] == '0')
											{
												contentType = new WorkflowContentType(_clientContext,
													id.Substring(0,
													id.Length - 34)
													);
											}
											else
												throw;
										}
										break;
									default:
										contentType = new WorkflowContentType(_clientContext, id);
										break;

								}
							}
						}
						catch (System.Exception ex)
						{
							System.Diagnostics.Trace.WriteLine(string.Format(
								"Could not find content type {0}, {1}", cotentTypeName, ex.ToString()));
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

	/// <summary>
	/// Represents a file in a workflow package in SharePoint online.
	/// </summary>
	internal sealed class WorkflowPackageFileOnline : WorkflowPackageFile
	{
		private ClientContextEx _clientContext;
		private string _fileServerRelativeUrl;

		/// <summary>
		/// Initializes a new instance of the <see cref="WorkflowPackageFileOnline"/> class.
		/// </summary>
		/// <param name="clientContext">The client context.</param>
		/// <param name="fileName">Name of the file.</param>
		/// <param name="fileServerRelativeUrl">The file server relative URL.</param>
		public WorkflowPackageFileOnline(ClientContextEx clientContext, string fileName,
			string fileServerRelativeUrl)
			: base(fileName)
		{
			_clientContext = clientContext;
			_fileServerRelativeUrl = fileServerRelativeUrl;
		}

		/// <summary>
		/// Gets the data of the file in a read-only stream.
		/// </summary>
		/// <returns>
		/// A read-only stream containing the file data.
		/// </returns>
		public override System.IO.Stream GetReadStream()
		{
			System.IO.Stream stream = AuthorDll.GetDocument(_clientContext, _fileServerRelativeUrl);
			return stream;
		}
	}
}
