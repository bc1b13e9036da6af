using HarePoint.SharePointModel;
using Ionic.Zip;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.WorkflowServices;
using HarePoint.WorkflowManagement.ContentTypes;
using HarePoint.WorkflowManagement.Users;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Environment = System.Environment;
using HarePoint.WorkflowManagement.Workflows;

namespace HarePoint.WorkflowManagement.Workflows
{
	/// <summary>
	/// Represents SharePoint 2013 workflow template.
	/// </summary>
	/// <remarks>Please, refer to <see href="http://msdn.microsoft.com/en-us/library/lists.workflowtemplate.aspx">SharePoint Workflow Template</see> @ MSDN.</remarks>
	[DataContract(Namespace = "")]
	[DebuggerDisplay("Title={nameof(Title)}")]
	public partial class WorkflowItem13 : WorkflowItemBase
	{
		[DataMember(Name = "Title")]
		protected string _title;

		[DataMember(Name = "Id")]
		protected Guid _id;

		[DataMember(Name = "ModifiedBy")]
		protected readonly WorkflowContributor _modifiedBy;

		[DataMember(Name = "Author")]
		protected readonly WorkflowContributor _createdBy;

		private readonly ListServiceForWorkflow listServiceForWorkflow;

		/// <summary>
		/// Gets the title of the parent SharePoint task list.
		/// </summary>
		[DataMember(Name = "TaskListTitle", IsRequired = false)]
		protected string _taskListTitle;

		/// <summary>
		/// Gets the title of the parent SharePoint workflow history list.
		/// </summary>
		[DataMember(Name = "HistoryListTitle", IsRequired = false)]
		protected string _historyListTitle;

		/// <summary>
		/// Gets the title of the associated list if this workflow is an attached workflow. Returns null if this workflow is not a list workflow.
		/// </summary>
		[DataMember(Name = "AssociatedListTitle")]
		protected string _associatedListTitle;

		/// <summary>
		/// Gets the list of subscription ids this <see cref="WorkflowItem"/> is linked to.
		/// </summary>
		protected NameIdPair[] _subscriptionIds;

		/// <summary>
		/// Gets the properties of the workflow definition.
		/// </summary>
		[DataMember(Name = "WorkflowProperties")]
		protected Dictionary<string, string> _properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		[DataMember(Name = "ReusableContentType")]
		protected ContentTypeItem _reusableContentType;

		private WorkflowXomlFile _xomlFile;

		public WorkflowItem13(ClientContextEx context, WorkflowDefinition def, ListServiceForWorkflow listService)
			: base(context)
		{
			this.listServiceForWorkflow = listService ?? throw new ArgumentNullException(nameof(listService));

			// Copy all properties
			foreach (var p in def.Properties)
				_properties.Add(p.Key, p.Value);

			// Copy other properties
			_title = def.DisplayName;
			_id = def.Id;

			_taskListTitle = context.Web.Lists.GetListTitleById(context, TaskListId);
			_historyListTitle = context.Web.Lists.GetListTitleById(context, HistoryListId);

			if (WorkflowType == WorkflowTemplateType.List)
			{
				_associatedListTitle = context.Web.Lists.GetListTitleById(context, AssociatedListId);
			}
			else if (WorkflowType == WorkflowTemplateType.Reusable)
			{
				ReusableContentType = new ContentTypeItem(context, "0x01");
			}

			var usersService = new SharePointWorkflowUsersService(new SharePointUsersService(context));
			_createdBy = usersService.ParseContributor(_properties[PropertyNames.AuthorId]);
			_modifiedBy = usersService.ParseContributor(_properties[PropertyNames.EditorId]);

			LoadXomlFile();
		}

		public void LoadXomlFile()
		{
			if (_xomlFile != null || Context == null)
				return;

			Microsoft.SharePoint.Client.File file = null;
			Context.Execute(() =>
			{
				file = Context.Web.GetFileByServerRelativeUrl(_properties[PropertyNames.XamlServerRelativeUrl]);
				Context.Load(file);
			});

			if (file.ServerObjectIsNull.Value || !file.Exists)
				logger.Error($"The .xoml file doesn't exist at {_properties[PropertyNames.XamlServerRelativeUrl]}");

			_xomlFile = new WorkflowXomlFile(this, Context, file, listServiceForWorkflow);
			Files.Add(_xomlFile);
		}

		private WorkflowXomlFile XomlFile
		{
			get { return _xomlFile; }
			set { _xomlFile = value; }
		}

		public override Guid AssociatedListId
		{
			get
			{
				if (WorkflowType != WorkflowTemplateType.List)
				{
					throw new Exception("Only List workflow can be associated with a list.");
				}

				string value = string.Empty;
				_properties.TryGetValue(PropertyNames.RestrictToScope, out value);
				if (string.IsNullOrEmpty(value))
				{
					return Guid.Empty;
				}

				return new Guid(value);
			}

			set
			{
				if (!_properties.ContainsKey(PropertyNames.RestrictToScope))
					_properties.Add(PropertyNames.RestrictToScope, string.Empty);

				_properties[PropertyNames.RestrictToScope] = value != Guid.Empty ? value.ToString() : string.Empty;
			}
		}

		public override string AssociatedListTitle => _associatedListTitle;

		/// <summary>
		/// Gets the list of subscription ids this <see cref="WorkflowItem"/> is linked to.
		/// </summary>
		[DataMember(Name = "SubscriptionIds")]
		public IEnumerable<NameIdPair> SubscriptionIds
		{
			get
			{
				LazyLoad();
				return _subscriptionIds;
			}
			set
			{
				_subscriptionIds = value != null ? value.ToArray() : new NameIdPair[0];
			}
		}

		public override WorkflowContributor Author => _createdBy;

		public override string ContentTypeId
		{
			get { return "0x01"; }

			set { }
		}

		public override string Description
		{
			get
			{
				return _properties.ContainsKey(PropertyNames.Description)
					? _properties[PropertyNames.Description]
					: string.Empty;
			}
			set { _properties[PropertyNames.Description] = value; }
		}

		public override string HistoryListTitle => _historyListTitle;

		public override Guid Id => _id;

		public override int WorkflowActionsCount => XomlFile.WorkflowActionsCount;

		public override bool HasCustomWorkflowActions => XomlFile.HasCustomWorkflowActions;

		public override bool HasHarePointWorkflowActions => XomlFile.HasHarePointActions;

		public override bool IsReusable => IsPropertyEnabled(PropertyNames.IsReusable);

		public override bool IsStartManually
		{
			get
			{
				bool value = !IsPropertyEnabled(PropertyNames.DisableManualStart);
				if (WorkflowType == WorkflowTemplateType.List && _properties.ContainsKey(PropertyNames.SpdStartManually))
				{
					value = value && (_properties[PropertyNames.SpdStartManually] ?? string.Empty).Equals("true", StringComparison.OrdinalIgnoreCase);
				}
				return value;
			}
			set
			{
				_properties[PropertyNames.DisableManualStart] = value ? "false" : "true";
				if (WorkflowType == WorkflowTemplateType.List)
				{
					_properties[PropertyNames.SpdStartManually] = value ? "true" : "false";
				}
			}
		}

		public override bool IsStartOnChange
		{
			get
			{
				bool value = !IsPropertyEnabled(PropertyNames.DisableAutoStartChange);
				if (WorkflowType == WorkflowTemplateType.List && _properties.ContainsKey(PropertyNames.SpdStartChange))
				{
					value = value && (_properties[PropertyNames.SpdStartChange] ?? string.Empty).Equals("true", StringComparison.OrdinalIgnoreCase);
				}
				return value;
			}

			set
			{
				_properties[PropertyNames.DisableAutoStartChange] = value ? "false" : "true";
				if (WorkflowType == WorkflowTemplateType.List)
				{
					_properties[PropertyNames.SpdStartChange] = value ? "true" : "false";
				}
			}
		}

		public override bool IsStartOnCreate
		{
			get
			{
				// Return TRUE if property not found since by default Start On Create is enabled
				var value = !IsPropertyEnabled(PropertyNames.DisableAutoStartCreate);
				if (WorkflowType == WorkflowTemplateType.List && _properties.ContainsKey(PropertyNames.SpdStartCreate))
				{
					value = value && (_properties[PropertyNames.SpdStartCreate] ?? string.Empty).Equals("true", StringComparison.OrdinalIgnoreCase);
				}
				return value;
			}
			set
			{
				_properties[PropertyNames.DisableAutoStartCreate] = value ? "false" : "true";
				if (WorkflowType == WorkflowTemplateType.List)
				{
					_properties[PropertyNames.SpdStartCreate] = value ? "true" : "false";
				}
			}
		}

		public override WorkflowContributor ModifiedBy => _modifiedBy;

		public override WorkflowEngineKind Platform => WorkflowEngineKind.Engine2013;

		public override string PlatformName => Resource.StrWorkflowPlatform2013;

		public override ContentTypeItem ReusableContentType
		{
			get { return _reusableContentType; }
			protected set { _reusableContentType = value; }
		}

		public override Guid TaskListId
		{
			get
			{
				string taskListId = null;
				_properties.TryGetValue(PropertyNames.TaskListId, out taskListId);

				if (string.IsNullOrEmpty(taskListId))
				{
					return Guid.Empty;
				}

				return new Guid(taskListId);
			}
		}

		public Guid HistoryListId
		{
			get
			{
				string historyListId = null;
				_properties.TryGetValue(PropertyNames.HistoryListId, out historyListId);

				if (string.IsNullOrEmpty(historyListId))
				{
					return Guid.Empty;
				}

				return new Guid(historyListId);
			}
		}

		public override string TaskListTitle => _taskListTitle;

		protected DateTime ParseDateTime(string dateTime)
		{
			DateTime dt;

			// 1. Try to parse using invariant culture info
			if (DateTime.TryParse(dateTime, CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.AllowWhiteSpaces, out dt))
				return dt;

			// 2. If #1 failed, try to parse using current culture
			if (DateTime.TryParse(dateTime, out dt))
				return dt;

			// 3. Throw exception if both #1 and #2 fail
			throw new ArgumentException("String was not recognized as a valid DateTime. " + "dateTime='" + dateTime + "'");
		}

		public override DateTime TimeCreated
		{
			get
			{
				if (!_properties.ContainsKey(PropertyNames.CreatedDate) || string.IsNullOrWhiteSpace(_properties[PropertyNames.CreatedDate]))
					return XomlFile.TimeCreated;

				return ParseDateTime(_properties[PropertyNames.CreatedDate]);
			}
		}

		public override DateTime TimeLastModified
		{
			get
			{
				if (!_properties.ContainsKey(PropertyNames.ModifiedDate) || string.IsNullOrWhiteSpace(_properties[PropertyNames.ModifiedDate]))
					return XomlFile.TimeLastModified;

				return ParseDateTime(_properties[PropertyNames.ModifiedDate]);
			}
		}

		public override string Title
		{
			get { return _title; }
			set { _title = value; }
		}

		public override WorkflowTemplateType WorkflowType
		{
			get
			{

				if (!_properties.ContainsKey(PropertyNames.RestrictToType))
					return WorkflowTemplateType.Unknown;

				string value = _properties[PropertyNames.RestrictToType] ?? string.Empty;

				if (value.Equals("List", StringComparison.OrdinalIgnoreCase))
				{
					return IsReusable ? WorkflowTemplateType.Reusable : WorkflowTemplateType.List;
				}
				else if (value.Equals("Site", StringComparison.OrdinalIgnoreCase))
				{
					return WorkflowTemplateType.Site;
				}

				return WorkflowTemplateType.Unknown;
			}
		}

		internal override LookupFieldCollection LookupFields => XomlFile.LookupFields;

		internal override LookupListsCollection LookupLists => XomlFile.LookupLists;

		public override string XomlUrl
		{
			get
			{
				Uri baseUri = new Uri(Context.Url);

				StringBuilder clickableURI = new StringBuilder();
				clickableURI.Append(baseUri.Scheme);
				clickableURI.Append(Uri.SchemeDelimiter);
				clickableURI.Append(baseUri.Host);
				clickableURI.Append(":");
				clickableURI.Append(baseUri.Port);
				clickableURI.Append('/');
				clickableURI.Append(_properties[PropertyNames.XamlServerRelativeUrl].TrimStart('/'));

				return clickableURI.ToString();
			}
		}

		public override void Delete()
		{
			if (Context != null)
			{
				WorkflowManager13.DeleteWorkflow(Context, Id);
			}
			else
			{
				throw new InvalidOperationException();
			}
		}

		public override void Serialize(IStorage zip, string folder, SaveOptions options)
		{
			OnSerializeProgress(0, string.Format(Resource.StrSavingWorkflow, Title));

			DataContractSerializer serializer = GetDataContractSerializer();

			MemoryStream stream = new MemoryStream();
			var writer = XmlWriter.Create(stream, new XmlWriterSettings
			{
				CloseOutput = false,        // This will be closed separately
				Indent = true,              // Very good for readability
				NewLineHandling = NewLineHandling.Entitize,
			});
			serializer.WriteObject(writer, this);
			writer.Close();
			stream.Flush();
			stream.Position = 0;

			string binaryFilename = $"{Title}.xml";
			string binaryFullpathInZip = Path.Combine(folder, StringUtils.RemoveInvalidFilenameChars(binaryFilename));
			if (zip.HasFile(binaryFullpathInZip))
			{
				logger.Info($"The workflow '{Title}' has already been saved.");
				return;
			}
			zip.AddFile(binaryFullpathInZip, stream);

			// Export other binary files
			int totalItems = Files.Count;
			int current = 0;
			var outputFolder = Path.Combine(folder, StringUtils.RemoveInvalidFilenameChars(Title));

			foreach (var binary in Files)
			{
				zip.AddFile(Path.Combine(outputFolder, binary.FileName), binary.GetContentReadStream());

				OnSerializeProgress(++current * 100 / totalItems,
					string.Format(Resource.StrItemsSaved, current, totalItems));
			}
		}

		public static WorkflowItem13 Deserialize(ZipFile zip, string filename, string foldername)
		{
			WorkflowItem13 item = null;
			DataContractSerializer serializer = GetDataContractSerializer();

			// Read the file's contents first, then process them
			using (var stream = zip[filename].OpenReader())
			{
				item = (WorkflowItem13)serializer.ReadObject(stream);
			}

			// Process other files
			item.LoadFromZip(zip, $"{foldername.TrimEnd('/')}/{StringUtils.RemoveInvalidFilenameChars(item.Title)}");

			return item;
		}

		private void LoadFromZip(ZipFile zip, string folderName)
		{
			ZipFile = zip;

			foreach (var file in Files)
			{
				string filename = $"{folderName.TrimEnd('/')}/{file.FileName}";
				ZipEntry entry = zip[filename];
				if (entry == null)
					throw new FileNotFoundException("Could not find file in the package: " + filename);

				file.OnLoadFromZip(this, entry);

				if (file is WorkflowXomlFile)
					XomlFile = file as WorkflowXomlFile;
			}
		}

		protected bool IsPropertyEnabled(string propertyName)
		{
			if (!_properties.ContainsKey(propertyName))
				return false;

			return (_properties[propertyName] ?? string.Empty).Equals("true", StringComparison.OrdinalIgnoreCase);
		}

		protected void SetProperty(string name, string value)
		{
			if (string.IsNullOrEmpty(name))
				throw new ArgumentNullException("name");

			if (!_properties.ContainsKey(name))
				_properties.Add(name, string.Empty);

			_properties[name] = value;
		}

		public override void LazyLoad()
		{
			base.LazyLoad();
			if (Context != null)
			{
				LoadXomlFile();
				LoadWorkflowSubscriptions();
			}
		}

		private void LoadWorkflowSubscriptions()
		{
			if (_subscriptionIds == null && Context != null)
			{
				var subscriptionIds = new List<NameIdPair>();
				var subscriptions = WorkflowManager13.GetSubscriptions(Context, _id);
				foreach (WorkflowSubscription subscription in subscriptions)
				{
					var listId = subscription.EventSourceId;
					var listTitle = Context.Web.Lists.GetListTitleById(Context, listId);
					subscriptionIds.Add(new NameIdPair(listId, listTitle));
				}
				_subscriptionIds = subscriptionIds.ToArray();
			}
		}

		private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

		protected static class PropertyNames
		{
			public static readonly string HistoryListId = "HistoryListId";
			public static readonly string TaskListId = "TaskListId";
			public static readonly string Id = "Definition.Id";
			public static readonly string Description = "Definition.Description";
			public static readonly string IsReusable = "isReusable";
			public static readonly string RestrictToType = "RestrictToType";
			public static readonly string RestrictToScope = "RestrictToScope";
			public static readonly string CreatedDate = "Definition.CreatedDate";
			public static readonly string ModifiedDate = "Definition.ModifiedDate";
			public static readonly string AuthorId = "Definition.AuthorId";
			public static readonly string EditorId = "Definition.EditorId";
			public static readonly string AuthorLogin = "Definition.AuthorLogin";
			public static readonly string EditorLogin = "Definition.EditorLogin";
			public static readonly string XamlServerRelativeUrl = "ServerUrl";
			public static readonly string DisableManualStart = "DisableManualStart";
			public static readonly string DisableAutoStartCreate = "DisableAutoStartCreate";
			public static readonly string DisableAutoStartChange = "DisableAutoStartChange";
			public static readonly string SpdStartManually = "SPDConfig.StartManually";
			public static readonly string SpdStartCreate = "SPDConfig.StartOnCreate";
			public static readonly string SpdStartChange = "SPDConfig.StartOnChange";
		}

		protected static DataContractSerializer GetDataContractSerializer()
		{
			return new DataContractSerializer(typeof(WorkflowItem13), GetDataContractSerializerTypes());
		}

		#region Upload

		public override void Upload(WorkflowItemUploadOptions options)
		{
			options.IsCloneContextNeeded = true;
			var vars = new WorkflowItemUploadVariables13();

			try
			{
				options.WriteLogFull("Importing workflow '{0}' ({1}) to {2}.", Title, WorkflowType, options.TargetSiteContext.Url);
				options.OnUpdateProgress(1);

				InitializeWorkflowServices(options, vars);
				CheckIfExists(options, vars);

				// SharePoint will auto-create the missing list when you create a new workflow using
				// WorkflowServices manager. But we want progress bar and more control over the process
				// so we do it manually.
				EnsureDefaultWorkflowLists(options, vars);

				CreateWorkflow(options, vars);
				ValidateAndPublishWorkflow(options, vars);

				options.OnUpdateProgress(100);
				options.WorkflowTitle = vars.NewWorkflowName;
			}
			catch (WorkflowAlreadyExistsException) { throw; }
			catch (WorkflowPublishException wpe)
			{
				options.WriteLogError("Error: {0}, {1}", wpe.GetType().FullName, wpe.Message);
				throw;
			}
			catch (Exception ex)
			{
				options.WriteLogError("Error: {0}, {1}", ex.GetType().FullName, ex.Message);
				options.WriteLogError(ex.StackTrace);

				// Something went wrong. Delete the workflow folder if created.
				try
				{
					if (vars.TargetFolder != null)
					{
						options.TargetSiteContext.Execute(() =>
						{
							vars.TargetFolder.DeleteObject();
						});
						options.WriteLogFull("Target folder has been deleted");
					}
				}
				catch (Exception e)
				{
					options.WriteLogError("Could not delete target folder, {0}, {1}", e.GetType().FullName, e.Message);
				}

				options.WriteLogError("Workflow import failed.");
				throw;
			}
		}

		private void InitializeWorkflowServices(WorkflowItemUploadOptions options, WorkflowItemUploadVariables13 vars)
		{
			vars.WorkflowServicesManager = new WorkflowServicesManager(options.TargetSiteContext, options.TargetSiteContext.Web);
			vars.WorkflowDeploymentService = vars.WorkflowServicesManager.GetWorkflowDeploymentService();
			vars.WorkflowSubscriptionService = vars.WorkflowServicesManager.GetWorkflowSubscriptionService();

			options.TargetSiteContext.Execute(() =>
			{
				options.TargetSiteContext.Load(vars.WorkflowServicesManager);
				options.TargetSiteContext.Load(vars.WorkflowDeploymentService);
				options.TargetSiteContext.Load(vars.WorkflowSubscriptionService);
			});
		}

		private void CheckIfExists(WorkflowItemUploadOptions options, WorkflowItemUploadVariables13 vars)
		{
			vars.NewWorkflowName = Title;
			if (!string.IsNullOrEmpty(options.WorkflowTitle))
				vars.NewWorkflowName = options.WorkflowTitle;

			var context = options.TargetSiteContext;
			WorkflowDefinitionCollection definitions = null;
			context.Execute(() =>
			{
				definitions = vars.WorkflowServicesManager.GetWorkflowDeploymentService().EnumerateDefinitions(false);
				context.Load(definitions);
			});

			// Search for existing workflow
			var existedDef = definitions.ToArray().FirstOrDefault(d => d.DisplayName.Equals(vars.NewWorkflowName, StringComparison.OrdinalIgnoreCase));
			if (existedDef != null) // If already exists
			{
				switch (options.AlreadyExistsAction)
				{
					case MigrationItemAlreadyExists.Overwrite:
						options.WriteLogFull("Workflow already exists. Deleting existing workflow...");

						// Delete the existing workflow.
						var oldWorkflowId = existedDef.Id;
						var context2 = context;
						WorkflowManager13.DeleteWorkflow(context2, oldWorkflowId);
						break;
					case MigrationItemAlreadyExists.Rename:
						options.WriteLogFull("Workflow already exists. Renaming...");

						// Get a list of all existing workflow names
						var existingNames = (definitions.ToArray().Select(d => d.DisplayName)).ToArray();

						// Get a new unique name.
						vars.NewWorkflowName = vars.NewWorkflowName.AppendNumericSuffix(new HashSet<string>(existingNames));

						options.WriteLogFull("Workflow already exists. New workflow name: {0}", vars.NewWorkflowName);
						break;
					default:
						options.WriteLogError("Error: workflow or workflow folder already exists.");
						throw new WorkflowAlreadyExistsException(this, vars.NewWorkflowName,
							string.Format(Resource.StrErrorWorkflowAlreadyExists, vars.NewWorkflowName,
								options.TargetSiteContext.Web.Title));
				}
			}
		}

		private void CreateWorkflow(WorkflowItemUploadOptions options, WorkflowItemUploadVariables13 vars)
		{
			var context = options.TargetSiteContext;
			var wds = vars.WorkflowDeploymentService;

			// Create definition
			var definition = new WorkflowDefinition(options.TargetSiteContext);
			vars.WorkflowDefinition = definition;

			Guid newId = Guid.NewGuid();
			definition.Id = newId;
			definition.DisplayName = vars.NewWorkflowName;
			definition.Description = Description;
			definition.RestrictToType = _properties[PropertyNames.RestrictToType];
			definition.Xaml = XomlFile.GetTargetXomlDocument(options, vars).OuterXml;

			foreach (var kvp in _properties)
			{
				var propName = kvp.Key;
				var propValue = kvp.Value;

				if (IsSkipProperty(propName))
				{
					continue;
				}

				if (propValue == null)
				{
					propValue = string.Empty;
				}

				// Replace old workflow id with the new id.
				propValue = propValue.Replace(Id.ToString().ToLower(), newId.ToString().ToLower());

				definition.SetProperty(propName, propValue);
			}

			// Additional properties
			definition.SetProperty(PropertyNames.TaskListId, options.TaskListId.ToString("B"));
			definition.SetProperty(PropertyNames.HistoryListId, options.HistoryListId.ToString("B"));
			definition.SetProperty(PropertyNames.Id, newId.ToString());

			switch (WorkflowType)
			{
				case WorkflowTemplateType.List:
					definition.RestrictToScope = options.AssociatedListId.ToString("D").ToString();
					if (options.IsStartManually.HasValue)
					{
						definition.SetProperty(
							PropertyNames.SpdStartManually,
							options.IsStartManually.Value ? "true" : "false");
					}

					if (options.IsStartOnCreate.HasValue)
					{
						definition.SetProperty(
							PropertyNames.SpdStartCreate,
							options.IsStartOnCreate.Value ? "true" : "false");
					}

					if (options.IsStartOnChange.HasValue)
					{
						definition.SetProperty(
							PropertyNames.SpdStartChange,
							options.IsStartOnChange.Value ? "true" : "false");
					}
					break;
			}

			context.Execute(() =>
			{
				wds.SaveDefinition(definition);
			});
		}

		private void ValidateAndPublishWorkflow(WorkflowItemUploadOptions options, WorkflowItemUploadVariables13 vars)
		{
			var context = options.TargetSiteContext;
			var wds = vars.WorkflowDeploymentService;
			var definitionId = vars.WorkflowDefinition.Id;
			var definition = vars.WorkflowDefinition;

			context.Execute(() =>
			{
				wds.PublishDefinition(definitionId);
			});

			WorkflowSubscription ws = null;
			context.Execute(() =>
			{
				switch (WorkflowType)
				{
					case WorkflowTemplateType.List:
						ws = CreateSubscription(options, vars);
						vars.WorkflowSubscriptionService.PublishSubscriptionForList(ws, options.AssociatedListId);
						context.Load(ws);
						break;
					case WorkflowTemplateType.Site:
						ws = CreateSubscription(options, vars);
						vars.WorkflowSubscriptionService.PublishSubscription(ws);
						context.Load(ws);
						break;
					case WorkflowTemplateType.Reusable:
						foreach (var listId in options.SubscriptionListIds)
						{
							var currentSubscription = CreateSubscription(options, vars, listId);
							vars.WorkflowSubscriptionService.PublishSubscriptionForList(currentSubscription, listId);
						}
						break;
				}
			});

			context.Execute(() =>
			{
				definition = wds.GetDefinition(definitionId);
				context.Load(definition);
			});
			context.Execute(() =>
			{
				if (ws != null)
				{
					definition.Properties["SubscriptionName"] = ws.Name;
					definition.Properties["SubscriptionId"] = ws.Id.ToString("B");
				}

				// Save and publish the definition again for the changes to be applied
				wds.SaveDefinition(definition);
				wds.PublishDefinition(definitionId);
			});
		}

		private WorkflowSubscription CreateSubscription(WorkflowItemUploadOptions options, WorkflowItemUploadVariables13 vars)
		{
			return CreateSubscription(options, options.AssociatedListId, options.TaskListId, options.HistoryListId, vars);
		}

		private WorkflowSubscription CreateSubscription(WorkflowItemUploadOptions options, WorkflowItemUploadVariables13 vars, Guid listId)
		{
			return CreateSubscription(options, listId, options.TaskListId, options.HistoryListId, vars);
		}

		private WorkflowSubscription CreateSubscription(WorkflowItemUploadOptions options, Guid associatedListId, Guid taskListId, Guid historyListId, WorkflowItemUploadVariables13 vars)
		{
			var context = options.TargetSiteContext;
			var definition = vars.WorkflowDefinition;

			var subscription = new WorkflowSubscription(context);
			subscription.DefinitionId = definition.Id;
			subscription.Name = definition.DisplayName;
			subscription.Enabled = true;

			#region EventTypes

			var eventTypes = new List<string>();
			// "Start options" take precendence. If any of them are set (ot not set) relevant event types will be ADDED in the subscription
			bool isStartOnCreate = options.IsStartOnCreate ?? IsStartOnCreate;
			bool isStartOnChange = options.IsStartOnChange ?? IsStartOnChange;
			bool isStartManually = options.IsStartManually ?? IsStartManually;
			switch (WorkflowType)
			{
				case WorkflowTemplateType.List:
				case WorkflowTemplateType.Reusable:
					subscription.StatusFieldName = definition.DisplayName;
					subscription.EventSourceId = associatedListId;
					if (isStartOnCreate)
					{
						eventTypes.Add("ItemAdded");
					}
					if (isStartOnChange)
					{
						eventTypes.Add("ItemUpdated");
					}
					break;
				case WorkflowTemplateType.Site:
					subscription.EventSourceId = context.Web.Id;
					break;
			}
			if (isStartManually)
			{
				eventTypes.Add("WorkflowStart");
			}
			subscription.EventTypes = eventTypes;

			#endregion

			subscription.SetProperty("TaskListId", taskListId.ToString("D"));
			subscription.SetProperty("HistoryListId", historyListId.ToString("D"));
			subscription.SetProperty("CreatedBySPD", "1");

			return subscription;
		}

		private bool IsSkipProperty(string propertyName)
		{
			switch (propertyName)
			{
				case "Definition.Description":
				case "RestrictToScope":
				case "SubscriptionName":
				case "SubscriptionId":
				case "Definition.CreatedDate":
				case "Definition.ModifiedDate":
				case "Definition.AuthorId":
				case "Definition.EditorId":
				case "Definition.AuthorLogin":
				case "Definition.EditorLogin":
				case "MetaInfo":
				case "ServerUrl":
				case "EncodedAbsUrl":
				case "Definition.Path":
				case "Definition.FullName":
				case "DraftVersion":
				case "vti_modifiedby":
				case "ContentTypeId":
				case "GUID":
				case "Definition.DisplayName":
				case "TaskListId":
				case "HistoryListId":
				case "ScopeId":
				case "ParentUniqueId":
				case "SyncClientId":
				case "ParentVersionString":
				case "CheckedOutUserId":
				case "Definition.ListItemId":
				case "ParentLeafName":
				case "FileSizeDisplay":
				case "Definition.ModifiedDateUTC":
				case "Definition.CreatedDateUTC":
				case "UniqueId":
					return true;
				default:
					return false;
			}
		}
		#endregion
	}

#if false // duplicate of WorkflowItemUploadVariables13 : WorkflowItemUploadVariables (source/.../Workflows), which the upload needs
    /// <summary>
    /// Holds temporary variables used to upload workflow.
    /// </summary>
    public class WorkflowItemUploadVariables13
    {
        public WorkflowServicesManager WorkflowServicesManager;
        public WorkflowDeploymentService WorkflowDeploymentService;
        public WorkflowSubscriptionService WorkflowSubscriptionService;
        public string NewWorkflowName;
        public Folder TargetFolder;
        public WorkflowDefinition WorkflowDefinition;
    }
#endif
}
