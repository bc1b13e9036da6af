using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Collections.Generic;
using Microsoft.SharePoint.Client;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Resource = HarePoint.WorkflowMigrator.Common.Resource;

namespace HarePoint.WorkflowManagement
{
	/// <summary>
	/// Represents details about a SharePoint online or offline workflow template.
	/// </summary>
	[Serializable]
	public class WorkflowDetails
	{
		/// <summary>
		/// Gets or sets the folder name.
		/// </summary>
		public string FolderName { get; set; }

		/// <summary>
		/// Gets the old folder site relative URL.
		/// </summary>
		public string OldFolderSiteRelativeUrl { get; private set; }

		/// <summary>
		/// Gets who the workflow was last updated by.
		/// </summary>
		public WorkflowContributor ModifiedBy { get; private set; }

		/// <summary>
		/// Gets who the workflow was created by.
		/// </summary>
		public WorkflowContributor Author { get; private set; }

		/// <summary>
		/// Gets the date that the workflow was last updated at in UTC time.
		/// </summary>
		public DateTime TimeLastModified { get; private set; }

		/// <summary>
		/// Gets the date that the workflow was created at in UTC time.
		/// </summary>
		public DateTime TimeCreated { get; private set; }

		/// <summary>
		/// Gets the ID of the deployed workflow.
		/// </summary>
		public Guid Id { get; private set; }

		/// <summary>
		/// Gets the ID of the associated library.
		/// </summary>
		public Guid DocumentLibraryId { get; private set; }

		/// <summary>
		/// Gets the name of the workflow.
		/// </summary>
		public string Title { get; private set; }

		/// <summary>
		/// Gets the description of the workflow.
		/// </summary>
		public string Description { get; private set; }

		/// <summary>
		/// Gets the template type of the workflow.
		/// </summary>
		public WorkflowTemplateType WorkflowType { get; private set; }

		/// <summary>
		/// Gets the content type ID of the associated list for the workflow.
		/// </summary>
		public string ContentTypeId { get; set; }

		/// <summary>
		/// Gets the approval content types taken from the workflow configuration file.
		/// </summary>
		public IEnumerable<string> ApprovalContentTypes { get; private set; }

		/// <summary>
		/// Gets the association columns.
		/// </summary>
		public Guid[] AssociationColumns { get; private set; }

		/// <summary>
		/// Gets the title of the associated list.
		/// </summary>
		public string AssociatedListTitle { get; private set; }

		/// <summary>
		/// Gets the ID of the associated list.
		/// </summary>
		public Guid AssociatedListId { get; private set; }

		/// <summary>
		/// Gets the title of the task list.
		/// </summary>
		public string TaskListTitle { get; private set; }

		/// <summary>
		/// Gets the ID of the associated task list.
		/// </summary>
		public Guid TaskListId { get; private set; }

		/// <summary>
		/// Gets the title of the associated history list.
		/// </summary>
		public string HistoryListTitle { get; private set; }

		/// <summary>
		/// Gets the category of the workflow.
		/// </summary>
		public string Category { get; private set; }

		/// <summary>
		/// Gets if the workflow can be started when an item is created.
		/// </summary>
		public bool IsStartOnCreate { get; private set; }

		/// <summary>
		/// Gets if the workflow can be started when an item is changed.
		/// </summary>
		public bool IsStartOnChange { get; private set; }

		/// <summary>
		/// Gets if the workflow can be started manually.
		/// </summary>
		public bool IsStartManually { get; private set; }

		/// <summary>
		/// Gets if the workflow is a reusable one.
		/// </summary>
		public bool IsReusable
		{
			get
			{
				return WorkflowType == WorkflowTemplateType.GloballyReusable ||
					WorkflowType == WorkflowTemplateType.Reusable;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="WorkflowDetails"/> class.
		/// </summary>
		/// <param name="context">Client Context.</param>
		/// <param name="folder">Workflow Folder in the Workflow Template Documents Library.</param>
		/// <param name="isGlobalWorkflow">If this is a global workflow.</param>
		internal WorkflowDetails(ClientContextEx context, Folder folder, bool isGlobalWorkflow)
		{
			Title = folder.Name;
			FolderName = folder.Name;

			OldFolderSiteRelativeUrl = Helpers.ConvertToSiteRelativeUrl(context, folder.ServerRelativeUrl);

			foreach (Microsoft.SharePoint.Client.File file in folder.Files)
			{
				if (file.Name.EndsWith(".xoml", StringComparison.InvariantCultureIgnoreCase))
				{
					context.Load(file.ListItemAllFields);
					context.ExecuteQuery();

					// This is the most accurate metadata for the last workflow folder changes.
					ModifiedBy = GetContributor(context, file, file.ModifiedBy, "Editor");
					Author = GetContributor(context, file, file.Author, "Author");
					TimeLastModified = file.TimeLastModified.ToUniversalTime();
					TimeCreated = file.TimeCreated.ToUniversalTime();
				}
				else if (file.Name.EndsWith(".xoml.wfconfig.xml", StringComparison.InvariantCultureIgnoreCase))
				{
					using (Stream stream = AuthorDll.GetDocument(context, file.ServerRelativeUrl))
					{
						ParseWfConfig(context, stream, isGlobalWorkflow);
					}
				}
			}
		}

		#region Private Methods

		private WorkflowContributor GetContributor(ClientContextEx context, Microsoft.SharePoint.Client.File file, 
			User user, string alternateFieldName)
		{
			if (user.IsPropertyAvailable("Title"))
			{
				// Good, we already have all the information we need.
				return new WorkflowContributor(user);
			}

			try
			{
				context.Load(file.ListItemAllFields);
				context.ExecuteQuery();

				object fieldValue = null;
				if (file.ListItemAllFields.FieldValues.TryGetValue(
					alternateFieldName, out fieldValue))
				{
					FieldUserValue fieldUserValue = fieldValue as FieldUserValue;
					if (fieldUserValue != null)
					{
						return new WorkflowContributor(Resource.StrNA,
							fieldUserValue.LookupValue, Resource.StrNA);
					}
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex.ToString());
				System.Diagnostics.Trace.WriteLine("Could not get workflow contributor.");
			}

			return new WorkflowContributor(Resource.StrNA, Resource.StrNA, Resource.StrNA);
		}

		private void ParseWfConfig(ClientContextEx context, Stream content, bool isGlobalWorkflow)
		{
			XmlReaderSettings settings = new XmlReaderSettings
			{
				DtdProcessing = DtdProcessing.Ignore,
				XmlResolver = null
			};
			XPathDocument xPathDocument;
			using (XmlReader xmlReader = XmlReader.Create(content, settings))
			{
				xPathDocument = new XPathDocument(xmlReader);
			}
			XPathNavigator root = xPathDocument.CreateNavigator();

			XPathNavigator node = root.SelectSingleNode("/WorkflowConfig/Template");
			Id = new Guid(node.GetAttribute("BaseID", ""));
			string name = node.GetAttribute("Name", "");
			if (!string.IsNullOrEmpty(name))
			{
				Title = name;
			}
			Description = node.GetAttribute("Description", "");
			ContentTypeId = node.GetAttribute("ContentTypeID", "");

			string categoryAttribute = node.GetAttribute("Category", "");
			Category = categoryAttribute;
			int semicolon = Category.Trim(';').IndexOf(';');
			if (semicolon > 0)
			{
				Category = categoryAttribute.Substring(0, semicolon);
			}

			bool isListNatureTypeole = false;
			string[] categories = categoryAttribute.Split(new char[] { ';' },
				StringSplitOptions.RemoveEmptyEntries);
			if (categories.Contains("List") && categories.Contains("#ContentType"))
			{
				isListNatureTypeole = true;
			}

			switch (Category)
			{
				case "Site":
					WorkflowType = WorkflowTemplateType.Site;
					break;
				case "List":
					WorkflowType = WorkflowTemplateType.List;
					if (isListNatureTypeole)
					{
						WorkflowType = isGlobalWorkflow ?
							WorkflowTemplateType.GloballyReusable : // Content Type Nature
							WorkflowTemplateType.Reusable;			// List Nature
					}
					break;
				case "ContentType":
					WorkflowType = isGlobalWorkflow ?
						WorkflowTemplateType.GloballyReusable : // Content Type Nature
						WorkflowTemplateType.Reusable;			// List Nature
					break;
				default:
					if (isListNatureTypeole)
					{
						WorkflowType = isGlobalWorkflow ?
							WorkflowTemplateType.GloballyReusable : // Content Type Nature
							WorkflowTemplateType.Reusable;			// List Nature
					}
					else
					{
						WorkflowType = WorkflowTemplateType.Unknown;
					}
					break;
			}

			XPathNodeIterator associationColumnsNodes = root.Select(
				"/WorkflowConfig/Extended/Fields/Field[@ID]");

			List<Guid> associationId = new List<Guid>();
			if (associationColumnsNodes != null)
			{
				foreach (XPathNavigator fieldNode in associationColumnsNodes)
				{
					associationId.Add(new Guid(fieldNode.GetAttribute("ID", "")));
				}
			}
			AssociationColumns = associationId.ToArray();

			XPathNavigator associationNode = root.SelectSingleNode("/WorkflowConfig/Association");

			switch (WorkflowType)
			{
				case WorkflowTemplateType.Reusable:
				case WorkflowTemplateType.GloballyReusable:
					ParseStartupOptionsReusable(node); // template
					break;
				default:
					if (associationNode != null)
					{
						ParseStartupOptions(associationNode);
					}
					break;
			}

			if (associationNode != null)
			{
				string associatedListIdAttribute = associationNode.GetAttribute("ListID", "");
				try
				{
					if (!string.IsNullOrEmpty(associatedListIdAttribute))
					{
						Guid associatedlist = new Guid(associatedListIdAttribute);
						AssociatedListId = associatedlist;
						List list = context.Web.Lists.GetById(associatedlist);
						context.Load(list);
						context.ExecuteQuery();
						AssociatedListTitle = list.Title;
					}
				}
				catch
				{
				}

				string taskListIdAttribute = associationNode.GetAttribute("TaskListID", "");
				try
				{
					if (!string.IsNullOrEmpty(taskListIdAttribute))
					{
						Guid taskList = new Guid(taskListIdAttribute);
						TaskListId = taskList;
						List list = context.Web.Lists.GetById(taskList);
						context.Load(list);
						context.ExecuteQuery();
						TaskListTitle = list.Title;
					}
				}
				catch
				{
				}

				string historyListIdAttribute = associationNode.GetAttribute("HistoryListID", "");
				try
				{
					if (!string.IsNullOrEmpty(historyListIdAttribute))
					{
						Guid historyList = new Guid(historyListIdAttribute);
						List list = context.Web.Lists.GetById(historyList);
						context.Load(list);
						context.ExecuteQuery();
						HistoryListTitle = list.Title;
					}
				}
				catch
				{
				}
			}

			List<string> contentTypes = new List<string>();
			XPathNodeIterator contentTypesNodes = root.Select(
				"/WorkflowConfig/ContentTypes/ContentType[@ContentTypeID]");
			foreach (XPathNavigator contentTypeNode in contentTypesNodes)
			{
				string contentType = contentTypeNode.GetAttribute("ContentTypeID", string.Empty);
				if (!string.IsNullOrEmpty(contentType))
				{
					contentTypes.Add(contentType);
				}
			}

			ApprovalContentTypes = contentTypes.ToArray();
		}

		private void ParseStartupOptions(XPathNavigator associationNode)
		{
			IsStartManually = string.CompareOrdinal(associationNode.GetAttribute(
				"StartManually", ""), StringUtils.TrueString) == 0;
			IsStartOnCreate = string.CompareOrdinal(associationNode.GetAttribute(
				"StartOnCreate", ""), StringUtils.TrueString) == 0;
			IsStartOnChange = string.CompareOrdinal(associationNode.GetAttribute(
				"StartOnChange", ""), StringUtils.TrueString) == 0;
		}

		private void ParseStartupOptionsReusable(XPathNavigator templateNode)
		{
			IsStartManually = string.CompareOrdinal(templateNode.GetAttribute(
				"StartManually", ""), StringUtils.FalseString) != 0;
			IsStartOnCreate = string.CompareOrdinal(templateNode.GetAttribute(
				"StartOnCreate", ""), StringUtils.FalseString) != 0;
			IsStartOnChange = string.CompareOrdinal(templateNode.GetAttribute(
				"StartOnChange", ""), StringUtils.FalseString) != 0;
		}

		[System.Runtime.Serialization.OnSerializing]
		private void OnSerializing(System.Runtime.Serialization.StreamingContext context)
		{
			TimeLastModified = TimeLastModified.ToLocalTime();
			TimeCreated = TimeCreated.ToLocalTime();
		}

		[System.Runtime.Serialization.OnSerialized]
		private void OnSerialized(System.Runtime.Serialization.StreamingContext context)
		{
			TimeLastModified = TimeLastModified.ToUniversalTime();
			TimeCreated = TimeCreated.ToUniversalTime();
		}

		[System.Runtime.Serialization.OnDeserialized]
		private void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
		{
			TimeLastModified = TimeLastModified.ToUniversalTime();
			TimeCreated = TimeCreated.ToUniversalTime();
		}

		#endregion Private Methods
	}
}
