/*
 * Reads and rewrites a SharePoint Designer workflow configuration document (wfconfig.xml) during
 * migration. When an instance is built from a server file or loaded from a ZIP entry, ParseConfig
 * reads the Template, Association, Extended/Fields and ContentTypes nodes into properties such as
 * WorkflowType, start flags, list titles and association column IDs. Upload then reopens the same
 * content as an XmlDocument and gives the template a fresh BaseID. It points list IDs, form URLs
 * and content type IDs at the target site, creates missing association columns, and writes the
 * result to the target folder. Upload shares bundle state through WorkflowItemUploadVariables,
 * reading TargetFolder, TargetList, RenameXsn and cached content types and filling GenerateAspx,
 * ConfigFileUrl and ConfigText.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using HarePoint.WorkflowManagement.Columns;
using HarePoint.WorkflowManagement.ContentTypes;
using HarePoint.WorkflowManagement.WebServiceWrappers;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Ionic.Zip;
using Microsoft.SharePoint.Client;
using File = Microsoft.SharePoint.Client.File;

namespace HarePoint.WorkflowManagement.Workflows
{
	/// <summary>
	/// Serialized with an empty namespace, and only members marked DataMember take part. The parsed
	/// arrays and start flags are filled again by ParseConfig when the item is loaded from a ZIP
	/// entry.
	/// </summary>
	[DataContract(Namespace = "")]
	public class WorkflowConfigFile : WorkflowFile
	{
		/// <summary>
		/// Lowercase literals that Upload writes into the template and association start
		/// attributes; the two parse methods compare against the StringUtils values instead.
		/// </summary>
		private static readonly string FalseString = "false";
		private static readonly string TrueString = "true";
		/// <summary>
		/// Class-wide NLog logger, used when the config XML fails to parse.
		/// </summary>
		private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Title starts as the folder name and is replaced only if the template's Name attribute is
		/// non-empty. Passing the context lets ParseConfig resolve list titles, and
		/// isGlobalPublicWorkflow decides between GloballyReusable and ContentType for reusable
		/// categories.
		/// </summary>
		public WorkflowConfigFile(WorkflowItem item, ClientContextEx context, string folderName, File file, bool isGlobalPublicWorkflow) : base(item, context, file)
		{
			Title = folderName;
			ParseConfig(isGlobalPublicWorkflow, context);
		}

		/// <summary>
		/// Loads this instance from ZIP extract entry.
		/// </summary>
		/// <param name="item">migration item.</param>
		/// <param name="e">Entry in ZIP file.</param>
		internal override void OnLoadFromZip(MigrationItem item, ZipEntry e)
		{
			// Base loading runs before ParseConfig, which reads the content through
			// GetContentReadStream.
			base.OnLoadFromZip(item, e);
			// No context is passed here, so list titles are not looked up. The global flag comes
			// from the WorkflowType held before the call, and ParseConfig then assigns
			// WorkflowType again from the XML.
			ParseConfig(WorkflowType == WorkflowTemplateType.GloballyReusable);
		}

		/// <summary>
		/// Gets the association ContentTypes identifiers.
		/// </summary>
		public string[] ApprovalContentTypeIds { get; private set; }

		/// <summary>
		/// Gets one of the lists, to which a library association column or content type can be added.
		/// </summary>
		public Guid AssociatedListId { get; set; }

		/// <summary>
		/// Filled by ParseConfig from the association ListID only when a context is available;
		/// otherwise it stays null.
		/// </summary>
		[DataMember(Name = "AssociatedListTitle", IsRequired = false)]
		public string AssociatedListTitle { get; private set; }

		/// <summary>
		/// Gets the association columns identifiers.
		/// </summary>
		public Guid[] AssociationColumnIds { get; private set; }

		/// <summary>
		/// Gets the workflow category name.
		/// </summary>
		public string Category { get; set; }

		/// <summary>
		/// Gets the workflow description.
		/// </summary>
		public string Description { get; set; }

		/// <summary>
		/// Title of the list named by the association HistoryListID, resolved through the context.
		/// It stays null without a context or when the lookup throws.
		/// </summary>
		[DataMember(Name = "HistoryListTitle", IsRequired = false)]
		public string HistoryListTitle { get; private set; }

		/// <summary>
		/// Gets the workflow base identifier.
		/// </summary>
		public Guid Id
		{
			// Backed by _id, which ParseConfig sets from the template BaseID. Upload does not
			// change it, even though it writes a new BaseID into the uploaded XML.
			get
			{
				return _id;
			}
		}

		/// <summary>
		/// Gets a value indicating whether workflow can be initiated manually.
		/// </summary>
		public bool IsStartManually { get; set; }

		/// <summary>
		/// Gets a value indicating whether workflow can be initiated when item is updated.
		/// </summary>
		public bool IsStartOnChange { get; set; }

		/// <summary>
		/// Gets a value indicating whether workflow can be initiated when item created.
		/// </summary>
		public bool IsStartOnCreate { get; set; }

		/// <summary>
		/// Gets the reusable content type ID.
		/// </summary>
		public string ReusableContentTypeId { get; set; }

		/// <summary>
		/// Gets the tasks list ID, associated with this workflow.
		/// </summary>
		[DataMember(Name = "TaskListId", IsRequired = false)]
		public Guid TaskListId { get; private set; }

		/// <summary>
		/// Title of the list named by the association TaskListID, resolved only when a context was
		/// passed to ParseConfig.
		/// </summary>
		[DataMember(Name = "TaskListTitle", IsRequired = false)]
		public string TaskListTitle { get; private set; }

		/// <summary>
		/// Gets the workflow title, defined in wfconfig.xml.
		/// </summary>
		[DataMember(Name = "Title", IsRequired = false)]
		public string Title { get; set; }

		/// <summary>
		/// Gets the type of the workflow.
		/// </summary>
		[DataMember]
		public WorkflowTemplateType WorkflowType { get; private set; }

		/// <summary>
		/// Gets or sets a value indicating whether this workflow is globally reusable (overridden property only for serialization).
		/// </summary>
		/// <value>
		///   <c>true</c> if this workflow is globally reusable, <c>false</c> otherwise.
		/// </value>
		[DataMember(Name = "IsGlobal")]
		private bool IsGlobal { get; set; }

		/// <summary>
		/// Casts the base item to WorkflowItem. Its Title, IsReusable, OnlineFolderSiteRelativeUrl
		/// and association data are read through this during parsing and upload.
		/// </summary>
		public WorkflowItem Item
		{
			get
			{
				return (WorkflowItem) _item;
			}
		}

		/// <summary>
		/// Extracts necessary parameters from workflow configuration XML.
		/// </summary>
		/// <param name="isGlobalPublicWorkflow">if set to <c>true</c> the config file is going to be deployed as globally reusable workflow.</param>
		private void ParseConfig(bool isGlobalPublicWorkflow, ClientContextEx context = null)
		{
			// The whole stream is read into a string first, so the same text can be parsed and, on
			// failure, handed to ReportInvalidXmlFile.
			string content = string.Empty;
			using (StreamReader sr = new StreamReader(GetContentReadStream()))
				content = sr.ReadToEnd();

			XPathDocument doc = null;
			using (var stream = GetContentReadStream())
			{
				try
				{
					// DTDs are parsed, but with XmlResolver set to null no external entity or DTD
					// file is loaded.
					var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null };
					doc = new XPathDocument(XmlReader.Create(new StringReader(content), readerSettings));
				}
				catch (XmlException xmlEx)
				{
					// Logs the error, reports the raw content, then rethrows, so an unparsable
					// config aborts construction or ZIP loading.
					logger.Error(xmlEx, "The workflow config file for '" + Item.Title + "' is invalid. FileUrl=" + _serverRelativeUrl);
					ReportInvalidXmlFile("Error parsing workflow config XML file.", content, xmlEx);
					throw;
				}
			}
			

			// Read-only navigator; every query below is rooted at /WorkflowConfig.
			XPathNavigator nav = doc.CreateNavigator();

			// Load template node.
			XPathNavigator templateNode = nav.SelectSingleNode("/WorkflowConfig/Template");
			// Precondition: a Template node whose BaseID is a string Guid accepts. A missing node
			// or attribute throws here, because GetAttribute returns an empty string for an absent
			// attribute.
			_id = new Guid(templateNode.GetAttribute("BaseID", string.Empty));

			// Load template title.
			string templateTitle = templateNode.GetAttribute("Name", string.Empty);
			// Keeps the constructor's folder-name title when Name is absent or empty.
			if (!string.IsNullOrEmpty(templateTitle))
				Title = templateTitle;

			// Load description.
			Description = templateNode.GetAttribute("Description", string.Empty);

			// Load reusable content type ID.
			ReusableContentTypeId = templateNode.GetAttribute("ContentTypeID", string.Empty);

			// Load workflow type, by parsing category. (Site/List/Web/ContentType/;#ContentType/)
			var initialCategory = templateNode.GetAttribute("Category", string.Empty);
			// Category keeps only the text before the first ';'. Example: "List;#ContentType"
			// trims to itself, ';' is at index 4, and Category becomes "List". With no ';' (e.g.
			// "Site") IndexOf returns -1 and the whole value stays.
			Category = initialCategory;
			var index = Category.Trim(';').IndexOf(';');
			if (index > 0)
			{
				Category = initialCategory.Substring(0, index);
			}
		    var isGloballyReusable = false;
		    // Tokens of the full category with empty ones dropped: "List;#ContentType" yields
		    // {"List", "#ContentType"}. The workflow counts as reusable only when both of these
		    // tokens appear.
		    var xml = initialCategory.Split(new []{';'},StringSplitOptions.RemoveEmptyEntries);
		    if (xml.Contains("List") && xml.Contains("#ContentType"))
		    {
		        isGloballyReusable = true;
		    }

			// Site always maps to Site. List maps to List unless the reusable tokens appear.
			// ContentType, and List with those tokens, become GloballyReusable when
			// isGlobalPublicWorkflow is set and ContentType otherwise. Any other category is
			// Unknown unless both reusable tokens appear.
			switch (Category)
			{
				case "Site":
					WorkflowType = WorkflowTemplateType.Site;
					break;

				case "List":					
					WorkflowType = !isGloballyReusable ? WorkflowTemplateType.List : isGlobalPublicWorkflow ? WorkflowTemplateType.GloballyReusable : WorkflowTemplateType.ContentType;
					break;

				case "ContentType":
					WorkflowType = isGlobalPublicWorkflow ? WorkflowTemplateType.GloballyReusable : WorkflowTemplateType.ContentType;
					break;
                default:
			        WorkflowType = isGloballyReusable ? 
			            (isGlobalPublicWorkflow ? WorkflowTemplateType.GloballyReusable : WorkflowTemplateType.ContentType) :     // List;#ContentType
			            WorkflowTemplateType.Unknown;                                       // Consider non-reusable list workflows as unknown.
			        break;			        
			}

			// Load association columns, if any.
			XPathNodeIterator columnsNodes = nav.Select("/WorkflowConfig/Extended/Fields/Field[@ID]");
			// Only Field nodes that already carry an ID are collected; fields without one are
			// created on upload by CreateAssociationColumnsFromXml. Each ID must parse as a Guid,
			// or parsing throws.
			var tmpIds = new List<Guid>();
			if (columnsNodes != null)
			{
				foreach (XPathNavigator node in columnsNodes)
				{
					tmpIds.Add(new Guid(node.GetAttribute("ID", string.Empty)));
				}
			}
			// An empty array, never null, when the config has no such fields.
			AssociationColumnIds = tmpIds.ToArray();

			XPathNavigator associationNode = nav.SelectSingleNode("/WorkflowConfig/Association");
			
			// Reusable workflows keep their start options on the Template node, list and site
			// workflows on the Association node. When that node is absent, the three flags keep
			// their current values.
			switch (WorkflowType)
			{
				case WorkflowTemplateType.GloballyReusable:
				case WorkflowTemplateType.ContentType:
					// Load "Start" options from template node for reusable workflows.
					ParseStartupOptionsReusable(templateNode);
					break;

				default:
					// Load "Start" options from association node for list or site workflows.
					if (associationNode != null)
						ParseStartupOptions(associationNode);
					break;
			}

			// List lookups need a context. Each of the three lookups has its own empty catch, so a
			// bad GUID or a failed lookup leaves only that one title unset while the others still
			// run.
			if (associationNode != null)
			{
				var listId = associationNode.GetAttribute("ListID", string.Empty);
				try
				{
					if (!string.IsNullOrEmpty(listId))
					{
						var listGuid = new Guid(listId);
						// AssociatedListId is set even without a context; only the title lookup
						// needs one.
						AssociatedListId = listGuid;
						if (context != null)
							AssociatedListTitle = context.Web.Lists.GetListTitleById(context, listGuid);
					}
				}
				catch { }

				// TaskListId itself is not assigned here; only the task list title is resolved.
				var taskListId = associationNode.GetAttribute("TaskListID", string.Empty);
				try
				{
					if (!string.IsNullOrEmpty(taskListId))
					{
						if (context != null)
						{
							var taskListGuid = new Guid(taskListId);
							TaskListTitle = context.Web.Lists.GetListTitleById(context, taskListGuid);
						}
					}
				}
				catch { }

				var hisListId = associationNode.GetAttribute("HistoryListID", string.Empty);
				try
				{
					if (!string.IsNullOrEmpty(hisListId))
					{
						if (context != null)
						{
							var hisListGuid = new Guid(hisListId);
							HistoryListTitle = context.Web.Lists.GetListTitleById(context, hisListGuid);
						}
						
					}
				}
				catch { }
			}

			// Load association ContentTypes.
			var tmpContentTypeIds = new List<string>();
			// Collects the IDs of embedded ContentType entries, skipping empty ContentTypeID
			// values. ApprovalContentTypeIds ends up as an empty array when there are none.
			foreach (XPathNavigator ntCt in nav.Select("/WorkflowConfig/ContentTypes/ContentType[@ContentTypeID]"))
			{
				string cid = ntCt.GetAttribute("ContentTypeID", string.Empty);
				if (!string.IsNullOrEmpty(cid))
				{
					tmpContentTypeIds.Add(cid);
				}
			}
			ApprovalContentTypeIds = tmpContentTypeIds.ToArray();
		}

		/// <summary>
		/// Parses the startup options, which are stored in the association XML node.
		/// </summary>
		/// <param name="associationNode">The association node.</param>
		private void ParseStartupOptions(XPathNavigator associationNode)
		{
			// Strict rule: a flag is true only when the attribute equals StringUtils.TrueString
			// ordinally, case included.
			IsStartManually = string.CompareOrdinal(associationNode.GetAttribute("StartManually", string.Empty), StringUtils.TrueString) == 0;
			IsStartOnCreate = string.CompareOrdinal(associationNode.GetAttribute("StartOnCreate", string.Empty), StringUtils.TrueString) == 0;
			IsStartOnChange = string.CompareOrdinal(associationNode.GetAttribute("StartOnChange", string.Empty), StringUtils.TrueString) == 0;            
		}

		/// <summary>
		/// Parses the startup options, which are being saved in the template XML node, for the globally reusable workflows.
		/// </summary>
		/// <param name="templateNode">The template XML node.</param>
		private void ParseStartupOptionsReusable(XPathNavigator templateNode)
		{
			// Inverse rule for reusable templates: a flag is false only on an exact ordinal match
			// with StringUtils.FalseString, and any other value counts as enabled. Upload writes
			// these attributes to fit this rule.
			IsStartManually = string.CompareOrdinal(templateNode.GetAttribute("StartManually", string.Empty), StringUtils.FalseString) != 0;
			IsStartOnCreate = string.CompareOrdinal(templateNode.GetAttribute("StartOnCreate", string.Empty), StringUtils.FalseString) != 0;
			IsStartOnChange = string.CompareOrdinal(templateNode.GetAttribute("StartOnChange", string.Empty), StringUtils.FalseString) != 0;
		}

		/// <summary>
		/// Uploads wfconfig.xml to the target SharePoint site
		/// </summary>
		/// <param name="options">The options for uploading.</param>
		/// <param name="vars">The workflow bundle migration variables.</param>
		internal override void Upload(WorkflowItemUploadOptions options, WorkflowItemUploadVariables vars)
		{
			options.WriteLogFull("Updating wfconfig.xml...");
			var context = options.TargetSiteContext;
			// TrimEnd followed by "/" turns ".../Flow" and ".../Flow//" alike into ".../Flow/", so
			// file names can be appended directly.
			string targetFolderSiteRelativeUrl = context.ConvertToSiteRelativeUrl(vars.TargetFolder.ServerRelativeUrl).TrimEnd('/') + "/";

			// Open the config file for manipulation
			var doc = new XmlDocument();
			// The XML is loaded again from the stored content rather than rebuilt from parsed
			// properties, so every attribute not changed below is carried over.
			using (Stream s = GetContentReadStream())
				doc.Load(s);

			// Save existing associated forms - only save original form url because forms will be copied/uploaded to target folder beforehand.
			var oldPrefixUrl = Item.OnlineFolderSiteRelativeUrl;

			// create new unique ID for workflow template
			var workflowBaseId = Guid.NewGuid().ToString("B").ToUpper();

			// Overwrite version. 
			doc.SetAttribute("/WorkflowConfig", "Version", string.Format("{0}.0.0.{1}", context.ServerVersion.Major, context.ServerVersion.Build));

			// Edit template attributes
			XmlNode templateNode = doc.SelectSingleNode("/WorkflowConfig/Template");

			// A new braced, upper-case GUID on each upload makes every upload a separate template.
			// The same value is also written into any generated initiation form.
			templateNode.SetAttribute("BaseID", workflowBaseId);

			// Renames only when the caller supplied a new name; otherwise the parsed Name stays.
			if (!string.IsNullOrEmpty(vars.NewWorkflowName))
			{
				templateNode.SetAttribute("Name", vars.NewWorkflowName);
			}

			// Reusable workflows are bound by library URL and others by library ID, with the other
			// attribute set to null. The reusable branch needs vars.TargetList; a non-reusable
			// workflow without a target list keeps both attributes unchanged.
			if (Item.IsReusable)
			{
				templateNode.SetAttribute("DocLibID", null);
				templateNode.SetAttribute("DocLibURL", context.ConvertToSiteRelativeUrl(vars.TargetList.RootFolder.ServerRelativeUrl).TrimStart('/'));
			}
			else if (vars.TargetList != null)
			{
				// Update DocLib ID:
				templateNode.SetAttribute("DocLibURL", null);
				templateNode.SetAttribute("DocLibID", vars.TargetList.Id.ToString("B").ToUpper());
			}

			// Update versions for maximum compatibility.
			templateNode.SetAttribute("XomlVersion", "V1.0");
			// RulesVersion and PreviewVersion are normalized only when already present, unlike
			// XomlVersion, which is always written.
			if (templateNode.Attributes["RulesVersion"] != null)
			{
				templateNode.Attributes["RulesVersion"].Value = "V1.0";
			}
			if (templateNode.Attributes["PreviewVersion"] != null)
			{
				templateNode.Attributes["PreviewVersion"].Value = "V1.0";
			}

			// Href attributes are moved to the target folder by UpdateUrl. A URL outside the old
			// folder keeps only its file name under the new folder.
			if (templateNode.Attributes["XomlHref"] != null)
			{
				templateNode.Attributes["XomlHref"].Value = UpdateUrl(oldPrefixUrl, targetFolderSiteRelativeUrl, templateNode.Attributes["XomlHref"].Value);
			}
			if (templateNode.Attributes["RulesHref"] != null)
			{
				templateNode.Attributes["RulesHref"].Value = UpdateUrl(oldPrefixUrl, targetFolderSiteRelativeUrl, templateNode.Attributes["RulesHref"].Value);
			}
			if (templateNode.Attributes["PreviewHref"] != null)
			{
				templateNode.Attributes["PreviewHref"].Value = UpdateUrl(oldPrefixUrl, targetFolderSiteRelativeUrl, templateNode.Attributes["PreviewHref"].Value);
			}

			// set new attributes required by 2013 Workflow manager
			if (context.ServerVersion.Major >= 15)
			{
				// These four attributes are added only for servers with major version 15 or later,
				// and only when GetAttribute reports them missing, so values already in the file
				// win.
				if (templateNode.GetAttribute("LastEditMode") == null)
				{
					templateNode.SetAttribute("LastEditMode", "TextBased");
				}
				if (templateNode.GetAttribute("WFPlatformVersion") == null)
				{
					templateNode.SetAttribute("WFPlatformVersion", "3.5");
				}
				if (templateNode.GetAttribute("SupportStageDesign") == null)
				{
					templateNode.SetAttribute("SupportStageDesign", "false");
				}
				// NOTE: Draft attribute is crucial to identify globally reusable (publishable) worflows from private ones.
				// Globally reusable workflows are normally stored in the '$Resources:core,ReusableWorkflow;' library.
				if (templateNode.GetAttribute("Draft") == null)
				{
					templateNode.SetAttribute("Draft", "false");
				}
			}

			// Start flags come from options only when set; a null option leaves the original
			// attribute. For reusable templates, an enabled create or change start is written as
			// null and a disabled one as FalseString, which fits ParseStartupOptionsReusable,
			// where only FalseString means off.
			if (Item.IsReusable)
			{
				if (options.IsStartManually != null)
					templateNode.SetAttribute("StartManually", options.IsStartManually.Value ? TrueString : FalseString);
				if (options.IsStartOnCreate != null)
					templateNode.SetAttribute("StartOnCreate", options.IsStartOnCreate.Value ? null : FalseString);
				if (options.IsStartOnChange != null)
					templateNode.SetAttribute("StartOnChange", options.IsStartOnChange.Value ? null : FalseString);
			}
			options.WriteLogFull("Template node has been updated");

			// Edit association attributes
			XmlNode associationNode = doc.SelectSingleNode("/WorkflowConfig/Association");
			// ListID is replaced only if the source already had one. TaskListID and HistoryListID
			// are always written, as null when the option is Guid.Empty.
			if (associationNode != null)
			{
				// Update target list:
				if (associationNode.Attributes["ListID"] != null)
					associationNode.SetAttribute("ListID", options.AssociatedListId.ToString("B").ToUpper());

				// Update other lists: Task list:
				associationNode.SetAttribute("TaskListID", options.TaskListId != Guid.Empty ? options.TaskListId.ToString("B").ToUpper() : null);

				// Update other lists: History list:
				associationNode.SetAttribute("HistoryListID", options.HistoryListId != Guid.Empty ? options.HistoryListId.ToString("B").ToUpper() : null);

				// Non-reusable workflows keep their start flags on the association node, written
				// as explicit TrueString or FalseString.
				if (!Item.IsReusable)
				{
					if (options.IsStartManually != null)
						associationNode.SetAttribute("StartManually", options.IsStartManually.Value ? TrueString : FalseString);
					if (options.IsStartOnCreate != null)
						associationNode.SetAttribute("StartOnCreate", options.IsStartOnCreate.Value ? TrueString : FalseString);
					if (options.IsStartOnChange != null)
						associationNode.SetAttribute("StartOnChange", options.IsStartOnChange.Value ? TrueString : FalseString);
				}

				options.WriteLogFull("Association node has been updated");
			}

			bool associationForm = false;

			// Check whether initiation and association form paths are set.
			bool hasInitFormPath = false;
			bool hasAssocFormPath = false;
			XmlNode instFormURI = doc.SelectSingleNode("/WorkflowConfig/MetaData/Instantiation_FormURI");
			XmlNode assocFormURN = doc.SelectSingleNode("/WorkflowConfig/MetaData/Association_FormURN");
			// A metadata form counts as set only when its node exists and has non-empty text.
			hasInitFormPath = (instFormURI != null && true && !string.IsNullOrEmpty(instFormURI.InnerText));
			hasAssocFormPath = (assocFormURN != null && true && !string.IsNullOrEmpty(assocFormURN.InnerText));

			// check to see if the association and init form link are the same. If they are then we need to set this later
			associationForm = (hasInitFormPath && hasAssocFormPath && assocFormURN.InnerText.Equals(instFormURI.InnerText, StringComparison.OrdinalIgnoreCase));

			
			//Set the initiation form path
			XmlNode initiationNode = doc.SelectSingleNode("/WorkflowConfig/Initiation");
			// Only an Initiation node with a URL attribute is processed. URLs outside _layouts/
			// and ~layouts point into the bundle folder and are rebased; layouts URLs go to the
			// else branch.
			if (initiationNode != null && initiationNode.Attributes["URL"] != null)
			{
				string initUrl = initiationNode.Attributes["URL"].Value;
				if (!string.IsNullOrEmpty(initUrl) && !initUrl.StartsWith("_layouts/", StringComparison.OrdinalIgnoreCase) && !initUrl.StartsWith("~layouts", StringComparison.OrdinalIgnoreCase))
				{
					initiationNode.Attributes["URL"].Value = UpdateUrl(oldPrefixUrl, targetFolderSiteRelativeUrl, initiationNode.Attributes["URL"].Value);
					options.WriteLogFull("New URL to .aspx initiation form was written");
				}
				else
				{
					// Matches the exact page _layouts/IniWrkflIP.aspx or any ~layouts URL. Only
					// then is the Instantiation_FormURI metadata rewritten and an .aspx form
					// possibly generated.
					if (!string.IsNullOrEmpty(initUrl) && (initUrl.Equals("_layouts/IniWrkflIP.aspx", StringComparison.OrdinalIgnoreCase) || initUrl.StartsWith("~layouts", StringComparison.OrdinalIgnoreCase)))
					{
						XmlNode instNode = doc.SelectSingleNode("/WorkflowConfig/MetaData/Instantiation_FormURI");
						if (instNode != null)
						{
							// SharePoint 2010 initialization form detected. Update informtion to new format.
							if (instNode.Attributes["Version"] != null)
							{
								instNode.SetAttribute("Version", "V1.0");
							}
							else
							{
								instNode.SetAttribute("Version", "V1.0");
								// RequiresGeneration is read only when the node had no Version
								// attribute. A case-insensitive "true" there sets
								// vars.GenerateAspx.
								string requierGen = instNode.GetAttribute("RequiresGeneration");
								if (!string.IsNullOrEmpty(requierGen) && requierGen.Equals("true", StringComparison.InvariantCultureIgnoreCase))
								{
									options.WriteLogError("No initiation form. New .aspx form will be generated. [1]");
									vars.GenerateAspx = true;
									// remove old attribute to avoid limitations of SPD.
									instNode.SetAttribute("RequiresGeneration", null);
								}
							}
							// Update .xsn paths
							if (instNode.InnerText != null && instNode.ChildNodes.Count == 1)
							{
								// The .xsn path is rebased only when the node holds exactly one
								// child, whose text node is swapped for the rebased one. Nodes
								// with several children are left alone.
								XmlText xsnPath = doc.CreateTextNode(UpdateUrl(oldPrefixUrl, targetFolderSiteRelativeUrl, instNode.InnerText));
								instNode.RemoveChild(instNode.ChildNodes[0]);
								instNode.AppendChild(xsnPath);
							}

							options.WriteLogFull(".xsn parameters were updated");
						}
						else
						{
							options.WriteLogError("No initiation form. New .aspx form will be generated. [2]");
							vars.GenerateAspx = true;
						}
						// Generate initiation form
						if (vars.GenerateAspx)
						{
							// vars.GenerateAspx is shared bundle state, so a true value set before
							// this call also triggers generation here. The form is built with
							// Guid.Empty as list ID and with the new base ID.
							options.WriteLogFull("Creating new .aspx initiation form...");
							var aspxUrl = GenerateAspxInitiationForm(context, targetFolderSiteRelativeUrl, workflowBaseId, Guid.Empty.ToString("B").ToUpper(), doc);
							// Globally reusable workflows reference the form through the
							// shared-form page with a ~sitecollection path. Others store the
							// site-relative path with its leading '/' removed.
							var sharedWorkflowPrefix = Item.WorkflowType == WorkflowTemplateType.GloballyReusable ? "_layouts/sharedwfform.aspx?Form=~sitecollection/" : string.Empty;
							initiationNode.SetAttribute("URL", sharedWorkflowPrefix + aspxUrl.TrimStart('/'));
							options.WriteLogFull("New .aspx initiation form has been uploaded. [1]");
						}
					}

					// Globally reusable workflow with {initialization form in target site collection}/{workflow folder}/workflow.aspx.
					if (!string.IsNullOrEmpty(initUrl) && initUrl.StartsWith("_layouts/sharedwfform.aspx?Form=~sitecollection/"))
					{
						// Example:
						// "_layouts/sharedwfform.aspx?Form=~sitecollection/Workflows/Old/Form.aspx"
						// gives relative "Workflows/Old/Form.aspx". With oldPrefixUrl
						// "Workflows/Old" and target folder "Workflows/New/", UpdateUrl returns
						// "Workflows/New/Form.aspx", and the URL is rewritten with the same prefix
						// in front.
						var relative = initUrl.Substring("_layouts/sharedwfform.aspx?Form=~sitecollection/".Length);
						var updatedUrl = UpdateUrl(oldPrefixUrl, targetFolderSiteRelativeUrl, relative);
						if (updatedUrl != relative)
						{
							initiationNode.SetAttribute("URL", "_layouts/sharedwfform.aspx?Form=~sitecollection/" + updatedUrl);
						}
						options.WriteLogFull("Initiation form URL of globally reusable workflow was updated.");
					}
				}
                
                
				//Update the initiation _LAYOUTS form path
				initUrl = initiationNode.GetAttribute("URL");
				// URL is read again because the branches above may have changed it. Any URL still
				// outside _layouts/ and ~layouts is checked on the target and regenerated if
				// missing.
				if (initUrl != null && !initUrl.StartsWith("_layouts/", StringComparison.OrdinalIgnoreCase) && !initUrl.StartsWith("~layouts", StringComparison.OrdinalIgnoreCase))
				{
					options.WriteLogFull("Checking if .aspx initiation form exists...");
					if (!string.IsNullOrEmpty(initUrl))
					{
						// Errors from the existence check or from generation are only logged, and
						// the upload goes on with the URL as it stands.
						try
						{
							if (!context.IsTargetFileExist(initUrl))
							{
								options.WriteLogError("Initiation form does not exists at specified URL. New .aspx form will be generated. [3]");
								var aspxUrl = GenerateAspxInitiationForm(context, targetFolderSiteRelativeUrl, workflowBaseId, Guid.Empty.ToString("B").ToUpper(), doc);
								var sharedWorkflowPrefix = Item.WorkflowType == WorkflowTemplateType.GloballyReusable ? "_layouts/sharedwfform.aspx?Form=~sitecollection/" : string.Empty;
								initiationNode.Attributes["URL"].Value = sharedWorkflowPrefix + aspxUrl.TrimStart('/');
								options.WriteLogFull("New .aspx initiation form has been uploaded. [4]");
							}
						}
						catch (Exception ex)
						{
							options.WriteLogFull(ex.ToString());
							options.WriteLogFull("Error generating .aspx form.");
						}
					}
				}				
			}

		    // associationForm was computed before the initiation rewrite. When both URNs matched,
		    // the association URN therefore copies the already rebased instantiation path instead
		    // of being rebased on its own.
		    if (associationForm)
		    {
		        options.WriteLogFull("Setting association form URI to the same value as initiation form URI.");
		        doc.SelectSingleNode("/WorkflowConfig/MetaData/Association_FormURN").InnerText = doc.SelectSingleNode("/WorkflowConfig/MetaData/Instantiation_FormURI").InnerText;
		    }
		    else
		    {
		        UpdateAssociationForm(options, doc, targetFolderSiteRelativeUrl, oldPrefixUrl);
		    }
			// Runs after the form handling; it rebases WorkflowForm URLs and swaps embedded
			// content type names and IDs.
			UpdateEmbeddedContentTypes(options, vars, doc, targetFolderSiteRelativeUrl, oldPrefixUrl);

			// Update Content-Type ID
			if (templateNode.Attributes["ContentTypeID"] != null)
			{
				// Three cases, checked in order. First, copy the item's reusable content type and
				// use the ID it returns. Second, use options.NewContentTypeId when given.
				// Otherwise keep the ID, and when not copying, require a content type on the
				// target that matches the item's reusable one, throwing if none is found.
				options.WriteLogFull("Updating Content-Type ID...");
				if (options.IsCopyContentType && Item.ReusableContentType != null && string.IsNullOrEmpty(options.NewContentTypeId))
				{
					// Copying reusable content type to target site:
					var ctOptions = new ContentTypeUploadOptions(options.TargetSiteContext.Clone(), options.LogFile);
                    var contentTypeId = Item.ReusableContentType.Upload(ctOptions);
					templateNode.SetAttribute("ContentTypeID", contentTypeId);
					// Category is rewritten as "ContentType;" plus the ID, which ParseConfig later
					// reads back as Category "ContentType".
					templateNode.SetAttribute("Category", "ContentType;" + contentTypeId);
				}
				else if (!string.IsNullOrEmpty(options.NewContentTypeId))
				{
					// Use pre-defined content type id from upper app:
					templateNode.SetAttribute("ContentTypeID", options.NewContentTypeId);
					templateNode.SetAttribute("Category", "ContentType;" + options.NewContentTypeId);
				}
				else
				{
					// Use existing content type or throw error if content type is not present:
					bool isAmbigous;
					if (!options.IsCopyContentType && Item.ReusableContentType != null && ContentTypeManager.GetContentType(options.TargetSiteContext, Item.ReusableContentType.Title, Item.ReusableContentType, out isAmbigous) == null)
						throw new Exception(string.Format(HarePoint.WorkflowManagement.Properties.Resource.StrNoContentType, Item.ReusableContentType.Title));
				}

				options.WriteLogFull("Content-Type ID has been updated");
			}

			options.WriteLogFull("Creating association columns...");
			// The item's association columns are uploaded with their own cloned context inside
			// TargetSiteContext.Execute; columns already available on the target are only logged.
			// The using block disposes these options afterwards.
			using (var opt = new ColumnItemUploadOptions(context.Clone(), options.LogFile))
			{
			    opt.TargetSiteContext.Execute(()=> {
			        foreach (var column in Item.AssociationColumns)
			        {
			            if (!context.IsFieldAvailable(column.Id))
			            {
			                options.WriteLogFull(" - {0}", column.Title);
			                column.UploadOnly(opt);
			            }
			            else
			            {
			                options.WriteLogFull(" - {0} - already exists", column.Title);
			            }
			        }
			    });
			}

			// Must run before saving, because it rewrites the Extended/Fields schemas into the ID
			// links that the saved file will contain.
			CreateAssociationColumnsFromXml(options, doc);
			// Upload the config file
			options.WriteLogFull("Uploading configuration file...");
			using (MemoryStream stream = new MemoryStream())
			{
				doc.Save(stream);
				// Position is reset so that PutDocument reads the saved XML from the start,
				// matching the length passed with it.
				stream.Position = 0;
				//write to online and zip
				var serverRelativeUrl = GetTargetServerRelativeUrl(vars.TargetFolder);
#pragma warning disable 618
				var me = new MetaInfoDictionary();
				// DateTime.MinValue means the timestamp is unknown, so it is left out of the
				// metadata.
				if (TimeCreated != DateTime.MinValue)
				{
					me.Add(MetaInfoProperty.TimeCreated, MetaInfoProperty.FromDateTime(TimeCreated));
				}
				if (TimeLastModified != DateTime.MinValue)
				{
					me.Add(MetaInfoProperty.TimeLastModified, MetaInfoProperty.FromDateTime(TimeLastModified));
				}
				AuthorDll.PutDocument(context, serverRelativeUrl, stream, stream.Length, true, string.Empty, me);

				// The dictionary is reused for a second call that carries only TimeLastModified. A
				// failure there is logged but does not fail the upload, since the document is
				// already written.
				me.Clear();
				if (TimeLastModified != DateTime.MinValue)
				{
					me.Add(MetaInfoProperty.TimeLastModified, MetaInfoProperty.FromDateTime(TimeLastModified));
				}
				try
				{
					// set meta (fixes preservation of timestamps).
					AuthorDll.SetMetaInfo(context, serverRelativeUrl, me);
				}
				catch (Exception ex)
				{
					options.WriteLogError("SetMetaInfo error, {0}", ex.ToString());
				}
#pragma warning restore 618
				options.WriteLogFull("Configuration file has been uploaded");
				// Handed back through vars for later bundle steps: the site-relative config URL
				// without a leading '/', and the final XML text.
				vars.ConfigFileUrl = options.TargetSiteContext.ConvertToSiteRelativeUrl(serverRelativeUrl).TrimStart('/');
				vars.ConfigText = doc.OuterXml;
			}
		}

		/// <summary>
		/// Changes initiation and association form URLs field for each embedded content type, to match their file names.
		/// </summary>
		/// <param name="options">The options.</param>
		/// <param name="vars">The worklow bundle variables.</param>
		/// <param name="doc">XML document, extracted from WFCONFIG.XML.</param>
		/// <param name="targetFolderSiteRelativeUrl">The new location of the workflow bundle.</param>
		/// <param name="oldPrefixUrl">The old location of the workflow bundle.</param>
		private void UpdateEmbeddedContentTypes(WorkflowItemUploadOptions options, WorkflowItemUploadVariables vars, XmlDocument doc, string targetFolderSiteRelativeUrl, string oldPrefixUrl)
		{
			options.WriteLogFull("Updating content types.");
			XmlNode ctNode = doc.SelectSingleNode("/WorkflowConfig/ContentTypes");
			// A config without a ContentTypes node is left unchanged.
			if (ctNode == null)
				return;
			foreach (XmlNode node in ctNode.ChildNodes)
			{
				// Only direct ContentType children are handled; other child nodes are skipped.
				if (node.Name != "ContentType")
					continue;

				var contentTypeId = node.GetAttribute("ContentTypeID");
				options.WriteLogFull("Content type name='{0}', id={1} ", node.GetAttribute("Name"), contentTypeId);
				WorkflowItemUploadVariables.ApprovalActivityInfo actInfo;

				// Correct content type ID according to save operation from ContentTypeManager:
				if (vars.ContentTypesEmbeddedToConfig.TryGetValue(contentTypeId, out actInfo))
				{
					// The cache is keyed by the original ContentTypeID. On a hit the name is
					// escaped with EscapeSharePointString and the ID is replaced by the target
					// one; on a miss both stay as in the source.
					node.SetAttribute("Name", actInfo.Name.EscapeSharePointString());
					node.SetAttribute("ContentTypeID", actInfo.ContentTypeId);
					options.WriteLogFull("  Content type was updated from cache.");
				}
				else
				{
					options.WriteLogFull("  Could not find the content type in cache.");
				}

				// Correct WorkflowForm file locations to point to the new workflow folder.
				var formUrl = node.GetAttribute("WorkflowForm");
				if (!string.IsNullOrEmpty(formUrl))
				{
					var newUrl = UpdateUrl(oldPrefixUrl, targetFolderSiteRelativeUrl, formUrl);
					try
					{
						// Override target file name based on target folder name, because of inability to upload SPD 2010 workflow bundles to 2013.
						var fileName = System.IO.Path.GetFileName(newUrl);
						// RenameXsn maps an old file name to a new one. Example: newUrl
						// "Workflows/New/Old.xsn" with an entry "Old.xsn" -> "Flow.xsn" becomes
						// "Workflows/New/Flow.xsn". On a miss the URL is unchanged, and a URL
						// without '/' is never renamed.
						if (vars.RenameXsn.TryGetValue(fileName, out fileName))
						{
							var lastIndex = newUrl.LastIndexOf('/');
							if (lastIndex >= 0)
							{
								newUrl = newUrl.Substring(0, lastIndex + 1) + fileName;
							}
						}
					}
					catch (Exception ex)
					{
						// Rename errors are logged, and the rebased URL is still written.
						options.WriteLogFull("Error updating form folderUrl, " + ex.ToString());
					}
					node.SetAttribute("WorkflowForm", newUrl);
				}
				// Set on every ContentType node, with or without a form.
				node.SetAttribute("WorkflowFormVersion", "V1.0");
			}
			options.WriteLogFull("Finished updating content types.");
		}

		/// <summary>
		/// Updates the association form XML entries.
		/// </summary>
		/// <param name="options">The options.</param>
		/// <param name="doc">The source XML document with workflow bundle data.</param>
		/// <param name="targetFolderSiteRelativeUrl">The new workflow folder.</param>
		/// <param name="oldPrefixUrl">The old workflow folder.</param>
		private void UpdateAssociationForm(WorkflowItemUploadOptions options, XmlDocument doc, string targetFolderSiteRelativeUrl, string oldPrefixUrl)
		{
			bool updateAssociationForm = false;

			XmlNode templateNode = doc.SelectSingleNode("/WorkflowConfig/Template");
			// Returns without changes when there is no Template node or no AssociationURL.
			if (templateNode == null)
				return;

			var assocUrl = templateNode.GetAttribute("AssociationURL");
			if (string.IsNullOrEmpty(assocUrl)) // Workflow without association form.
				return;

			options.WriteLogFull("Updating workflow association form settings.");

			//Update the association form path
			if (!assocUrl.StartsWith("_layouts/", StringComparison.OrdinalIgnoreCase) && !assocUrl.StartsWith("~layouts", StringComparison.OrdinalIgnoreCase))
			{
				// A custom association page in the bundle folder is rebased, and nothing else is
				// done.
				templateNode.SetAttribute("AssociationURL", UpdateUrl(oldPrefixUrl, targetFolderSiteRelativeUrl, assocUrl));
				options.WriteLogFull("New URL to .aspx association form was written");
				return;
			}

			if (!string.IsNullOrEmpty(assocUrl))
			{
				// Only _layouts/CstWrkflIP.aspx or a ~layouts URL gets the Association_FormURN
				// metadata update; other _layouts pages are left as they are.
				if (assocUrl.Equals("_layouts/CstWrkflIP.aspx", StringComparison.OrdinalIgnoreCase) || assocUrl.StartsWith("~layouts", StringComparison.OrdinalIgnoreCase))
				{
					var assnNode = doc.SelectSingleNode("/WorkflowConfig/MetaData/Association_FormURN");
					if (assnNode != null)
					{
						// SharePoint 2010 association form detected. Update informtion to new format.
						if (assnNode.Attributes["Version"] != null)
						{
							assnNode.SetAttribute("Version", "V1.0");
						}
						else
						{
							assnNode.SetAttribute("Version", "V1.0");
							string requierGen = assnNode.GetAttribute("RequiresGeneration");
							// As for the initiation form, RequiresGeneration is read only when the
							// node lacked a Version attribute.
							if (!string.IsNullOrEmpty(requierGen) && requierGen.Equals("true", StringComparison.InvariantCultureIgnoreCase))
							{
								options.WriteLogError("No association form. New .aspx form will be generated. [1]");
								updateAssociationForm = true;
								// remove old attribute to avoid limitations of SPD.
								assnNode.SetAttribute("RequiresGeneration", null);
							}
						}

						// Update .xsn paths
						if (assnNode.InnerText != null && assnNode.ChildNodes.Count == 1)
						{
							XmlText xsnPath = doc.CreateTextNode(UpdateUrl(oldPrefixUrl, targetFolderSiteRelativeUrl, assnNode.InnerText));
							assnNode.RemoveChild(assnNode.ChildNodes[0]);
							assnNode.AppendChild(xsnPath);
						}

						options.WriteLogFull(".xsn parameters were updated");
					}
					else
					{
						options.WriteLogError("No association form. New .aspx form will be generated. [2]");
						updateAssociationForm = true;
					}
					assocUrl = templateNode.GetAttribute("AssociationURL");
					if (!string.IsNullOrEmpty(assocUrl) && !assocUrl.StartsWith("_layouts/", StringComparison.OrdinalIgnoreCase) && !assocUrl.StartsWith("~layouts", StringComparison.OrdinalIgnoreCase))
					{
						options.WriteLogFull("Checking if .aspx association form exists...");
						if (!string.IsNullOrEmpty(assocUrl))
						{
							try
							{
								if (!options.TargetSiteContext.IsTargetFileExist(assocUrl))
								{
									options.WriteLogFull("Association form does not exist.");
									updateAssociationForm = true;
								}
							}

							catch (Exception)
							{
							}
						}
					}
					// No association form is generated here. When one seems needed, the method
					// only reports it through WriteLogError.
					if (updateAssociationForm)
					{
						options.WriteLogError(true, "Could not generate .aspx association form.");
					}
				}
			}
		}

		/// <summary>
		/// Updates the URL by using the new prefix.
		/// </summary>
		/// <param name="oldPrefix">The old prefix.</param>
		/// <param name="newPrefix">The new prefix.</param>
		/// <param name="url">The URL to update.</param>
		/// <returns>The updated URL.</returns>
		private string UpdateUrl(string oldPrefix, string newPrefix, string url)
		{
			// If either prefix is empty, the URL is returned untouched.
			if (string.IsNullOrEmpty(newPrefix) || string.IsNullOrEmpty(oldPrefix))
				return url;

			// Prefixes and URL are URL-decoded and stripped of leading '/', and both prefixes are
			// made to end in '/'. So "Workflows/Old%20Flow" and "/Workflows/Old Flow/" both become
			// "Workflows/Old Flow/".
			newPrefix = System.Web.HttpUtility.UrlDecode(newPrefix).TrimStart('/');
			oldPrefix = System.Web.HttpUtility.UrlDecode(oldPrefix).TrimStart('/');

			if (!oldPrefix.EndsWith("/"))
				oldPrefix += "/";

			if (!newPrefix.EndsWith("/"))
				newPrefix += "/";

			var newUrl = System.Web.HttpUtility.UrlDecode(url).TrimStart('/');
			// Example: url "/Workflows/Old Flow/form.xsn", old "Workflows/Old Flow/" and new
			// "Workflows/New/" give "Workflows/New/form.xsn", and then a leading '/' is restored
			// because the input had one. The returned path stays decoded.
			if (newUrl.StartsWith(oldPrefix))
			{
				newUrl = newPrefix + newUrl.Substring(oldPrefix.Length);
				if (url.StartsWith("/") && !newUrl.StartsWith("/"))
					newUrl = "/" + newUrl;
				return newUrl;
			}
			else
			{
                // use the original URL to extract the file name.
                var fileName = url.GetFileName();
				// Outside the old folder, only the part returned by GetFileName is kept, placed
				// under the new prefix without a leading '/'.
				newUrl = newPrefix + fileName;
				return newUrl;
			}
		}
		/// <summary>
		/// Builds an initiation page from Properties.Resource.InitiationFormTemplate by replacing
		/// %% placeholders and adding one table row per initiation field. It uploads the page as
		/// InitiationForm.aspx in the target folder and returns that site-relative URL, so repeated
		/// calls for one folder write to the same path.
		/// </summary>
		private string GenerateAspxInitiationForm(ClientContextEx context, string targetFolderSiteRelativeUrl, string workflowBaseId, string listId, XmlDocument workflowConfig)
		{
			var aspx = Properties.Resource.InitiationFormTemplate;

			// Title is HTML-encoded; the base ID and list ID are inserted as given.
			aspx = aspx.Replace("%%Title%%", System.Web.HttpUtility.HtmlEncode(Item.Title));
			aspx = aspx.Replace("%%BaseTemplateId%%", workflowBaseId);
			aspx = aspx.Replace("%%ListId%%", listId);

			// Assembly references written for version 14 are pointed at the server's major
			// version, e.g. "Version=14." becomes "Version=15." on a version 15 server.
			aspx = aspx.Replace("Microsoft.SharePoint, Version=14.", string.Format("Microsoft.SharePoint, Version={0}.", context.ServerVersion.Major));

			XmlNode fieldList = workflowConfig.SelectSingleNode("/WorkflowConfig/Initiation/Fields");
			// Without an Initiation/Fields node, the %%FieldXml%% placeholder stays in the page.
			if (fieldList != null)
			{
				aspx = aspx.Replace("%%FieldXml%%", System.Web.HttpUtility.HtmlEncode(fieldList.OuterXml));
			}

			var formTable = new StringBuilder();
			var dataFields = new StringBuilder();
			// Only fields whose FormType is Initiation or Both become controls. Each such field
			// must have Name, DisplayName and Type attributes.
			XmlNodeList fieldNodes = workflowConfig.SelectNodes("/WorkflowConfig/Initiation/Fields/Field[@FormType='Initiation' or @FormType='Both']");
			if (fieldNodes != null)
			{
				int itemCounter = 0;
				foreach (XmlNode fieldNode in fieldNodes)
				{
					// itemCounter starts at 1, so control IDs run ff1, ff2 and so on in field
					// order, each followed by {$Pos} in the output.
					itemCounter++;
					var fieldInitTable = new StringBuilder();
					var fieldName = System.Web.HttpUtility.HtmlEncode(fieldNode.Attributes["Name"].Value);
					var fieldDisplayName = System.Web.HttpUtility.HtmlEncode(fieldNode.Attributes["DisplayName"].Value);
					var fieldType = fieldNode.Attributes["Type"].Value;

					fieldInitTable.AppendFormat(@"					<tr>{0}						<td width=""25%"" class=""ms-formlabel"">{0}							<b>{1}:</b>{0}						</td>{0}						<td width=""75%"" class=""ms-formbody"">{0}							", Environment.NewLine, fieldDisplayName);

					// dataFields gathers "@Name,DisplayName;" per field, e.g. "@Reason,Reason;"
					// for a field named and shown as Reason, and later replaces %%datafields%%.
					dataFields.AppendFormat(@"@{0},{1};", fieldName, fieldDisplayName);

					// Text, URL, Note, Number, DateTime, Choice and Boolean get an input control.
					// Any other type gets only the label and an empty cell.
					switch (fieldType)
					{
						case "Text":
						case "URL":
							fieldInitTable.AppendFormat(@"<asp:textbox runat=""server"" id=""ff{0}{{$Pos}}"" text=""{{@{1}}}"" __designer:bind=""{{ddwrt:DataBind('i',concat('ff{0}',$Pos),'Text','TextChanged','',ddwrt:EscapeDelims(string('')),'@{1}')}}""/>{2}", itemCounter, fieldName, Environment.NewLine);
							break;

						case "Note":
							fieldInitTable.AppendFormat(@"<asp:textbox runat=""server"" id=""ff{1}{{$Pos}}"" text=""{{@{2}}}"" TextMode=""MultiLine"" __designer:bind=""{{ddwrt:DataBind('i',concat('ff{1}',$Pos),'Text','TextChanged','',ddwrt:EscapeDelims(string('')),'@{2}')}}""/>{0}", Environment.NewLine, itemCounter, fieldName);
							break;

						case "Number":
							fieldInitTable.AppendFormat(@"<asp:textbox runat=""server"" id=""ff{1}{{$Pos}}"" text=""{{format-number(@{2}, '#,##0.00;-#,##0.00')}}"" __designer:bind=""{{ddwrt:DataBind('i',concat('ff{1}',$Pos),'Text','TextChanged','',ddwrt:EscapeDelims(string('')),'@{2}')}}""/>{0}", Environment.NewLine, itemCounter, fieldName);
							break;

						case "DateTime":
							// DateTime and Choice fields need a Format attribute. "DateOnly", in
							// any case, adds DateOnly="true" to the date control.
							var dateOnly = fieldNode.Attributes["Format"].Value.Equals("DateOnly", StringComparison.CurrentCultureIgnoreCase) ? "DateOnly=\"true\"" : string.Empty;
							fieldInitTable.AppendFormat(@"<SharePoint:DateTimeControl runat=""server"" id=""ff{1}{{$Pos}}"" SelectedDate=""{{@{2}}}"" {3} __designer:bind=""{{ddwrt:DataBind('i',concat('ff{1}',$Pos),'SelectedDate','DateChanged','',ddwrt:EscapeDelims(string('')),'@{2}')}}""/>{0}", Environment.NewLine, itemCounter, fieldName, dateOnly);
							break;

						case "Choice":
							string fieldHeaderInitTable;
							string fieldFooterInitTable;
							// A Choice field renders as a drop-down when Format is "Dropdown" and
							// as radio buttons otherwise, with one HTML-encoded list item per
							// CHOICES/CHOICE.
							if (fieldNode.Attributes["Format"].Value.Equals("Dropdown", StringComparison.CurrentCultureIgnoreCase))
							{
								fieldHeaderInitTable = string.Format(@"<SharePoint:DVDropDownList runat=""server"" id=""ff{1}{{$Pos}}"" SelectedValue=""{{@{2}}}"" __designer:bind=""{{ddwrt:DataBind('i',concat('ff{1}',$Pos),'SelectedValue','SelectedIndexChanged','',ddwrt:EscapeDelims(string('')),'@{2}')}}"">{0}", Environment.NewLine, itemCounter, fieldName);
								fieldFooterInitTable = @"</SharePoint:DVDropDownList>" + Environment.NewLine;
							}
							else
							{
								fieldHeaderInitTable = string.Format(@"<SharePoint:DVRadioButtonList runat=""server"" id=""ff{1}{{$Pos}}"" SelectedValue=""{{@{2}}}"" __designer:bind=""{{ddwrt:DataBind('i',concat('ff{1}',$Pos),'SelectedValue','SelectedIndexChanged','',ddwrt:EscapeDelims(string('')),'@{2}')}}"">{0}", Environment.NewLine, itemCounter, fieldName);
								fieldFooterInitTable = @"</SharePoint:DVRadioButtonList>" + Environment.NewLine;
							}

							fieldInitTable.Append(fieldHeaderInitTable);
							foreach (XmlNode choice in fieldNode.SelectNodes("CHOICES/CHOICE"))
							{
								fieldInitTable.AppendFormat(@"<asp:ListItem>{0}</asp:ListItem>{1}", System.Web.HttpUtility.HtmlEncode(choice.InnerText), Environment.NewLine);
							}
							fieldInitTable.Append(fieldFooterInitTable);
							break;

						case "Boolean":
							// A Boolean is checked when its value is '1' or, ignoring case, 'Yes'
							// or 'True'. The XSL variable ffNChecked carries that result to the
							// checkbox.
							fieldInitTable.AppendFormat(@"<xsl:variable name=""ff{1}Checked"">{0}<xsl:choose>{0}", Environment.NewLine, itemCounter);
							fieldInitTable.AppendFormat(@"<xsl:when test=""@{2}='1' or msxsl:string-compare(string(@{2}),'Yes','','i')=0 or msxsl:string-compare(string(@{2}),'True','','i')=0"">true</xsl:when>{0}", Environment.NewLine, itemCounter, fieldName);
							fieldInitTable.AppendFormat(@"<xsl:otherwise>false</xsl:otherwise>{0}</xsl:choose>{0}</xsl:variable>{0}", Environment.NewLine);
							fieldInitTable.AppendFormat(@"<asp:checkbox runat=""server"" id=""ff{1}{{$Pos}}"" text="" "" checked=""{{$ff{1}Checked}}"" __designer:bind=""{{ddwrt:DataBind('i',concat('ff{1}',$Pos),'Checked','CheckedChanged','',ddwrt:EscapeDelims(string('')),'@{2}')}}""/>", Environment.NewLine, itemCounter, fieldName);
							break;
					}

					fieldInitTable.AppendFormat(@"						</td>{0}					</tr>", Environment.NewLine);
					formTable.Append(fieldInitTable.ToString());
				}
			}
			aspx = aspx.Replace("%%datafields%%", dataFields.ToString());
			aspx = aspx.Replace("%%Table%%", formTable.ToString());

			// The page always lands at the target folder plus "InitiationForm.aspx"; callers strip
			// the leading '/' and may add the shared-form prefix.
			var aspxUrl = targetFolderSiteRelativeUrl + "InitiationForm.aspx";

			using (MemoryStream xmlMemStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(aspx)))
			{
				// Written as UTF-8 bytes through AuthorDll.PutDocument with null metadata.
				AuthorDll.PutDocument(context, aspxUrl, xmlMemStream, xmlMemStream.Length, true, null, null);
			}

			return aspxUrl;
		}

		/// <summary>
		/// Turns inline column schemas under Extended/Fields (those without an ID) into ID links.
		/// Columns already on the target are reused, the rest are created in one Webs.UpdateColumns
		/// batch, and each Field is then replaced by a bare Field element with ID and Name.
		/// </summary>
		private void CreateAssociationColumnsFromXml(WorkflowItemUploadOptions options, XmlDocument doc)
		{
			options.WriteLogFull("Creating association columns from XML schema...");
			var assocFields = new Dictionary<Guid, string>();
			var namesToCreate = new List<string>();
			var context = options.TargetSiteContext;
			StringBuilder method = new StringBuilder();
			//<Fields>
			//	<Method ID="1">
			//		<Field Type="Text" DisplayName="XYZ" Required="FALSE" EnforceUniqueValues="FALSE" Indexed="FALSE" MaxLength="255" IsolateStyles="TRUE" Name="XYZ" />
			//	</Method>
			//</Fields>
			string tail;

			int methodIdCounter = 1;
			// Fields that already carry an ID were linked earlier and are skipped. Each remaining
			// field needs a Name attribute; the other attributes default to empty strings.
			XmlNodeList fields = doc.SelectNodes("/WorkflowConfig/Extended/Fields/Field[not(@ID)]");
			if (fields != null)
			{
				foreach (XmlNode node in fields)
				{
					var fieldName = node.Attributes["Name"].Value;
					var fieldDesc = node.Attributes["Description"] != null ? node.Attributes["Description"].Value : string.Empty;
					var fieldDisplayName = node.Attributes["DisplayName"] != null ? node.Attributes["DisplayName"].Value : string.Empty;
					var fieldGroup = node.Attributes["Group"] != null ? node.Attributes["Group"].Value : string.Empty;
					var fieldType = node.Attributes["Type"] != null ? node.Attributes["Type"].Value : string.Empty;

					// Check if field already exists
					if (context.IsTargetSiteContainsField(fieldName, fieldDesc, fieldDisplayName, fieldType, fieldGroup) == false)
					{
						options.WriteLogFull("Create: {0}", fieldName);
						// Each new field becomes one Method, with IDs counting from 1: two new
						// fields give Method ID='1' and Method ID='2'.
						method.AppendFormat("<Method ID='{0}'>{1}</Method>{2}", methodIdCounter++, node.OuterXml, Environment.NewLine);
						namesToCreate.Add(node.Attributes["Name"].Value);
					}
					else
					{
						options.WriteLogFull("Already exists: {0}", fieldName);
						var id = context.GetTargetSiteFieldId(fieldName, fieldDesc, fieldDisplayName, fieldType, fieldGroup);
						// The map is keyed by field ID, so two fields that resolve to the same
						// existing column make Add throw.
						assocFields.Add(id, fieldName);
					}
				}
			}

			// Run column creation methods
			tail = "<Fields>" + Environment.NewLine + method.ToString() + "</Fields>";

			// Whether methods need to be created or not
			if (method.Length > 0)
			{
				// The web service is called only when at least one field needs creating. The
				// returned nodes supply the new IDs, which go into the same map as the reused
				// columns.
				using (Webs wsWeb = new Webs(context))
				{
					var baseDocument = new XmlDocument();
					// tail parses to a single Fields root holding the methods, passed on as
					// baseDocument.FirstChild.
					baseDocument.LoadXml(tail);
					XmlElement resultElem = baseDocument.CreateElement("Fields");
					XmlElement errorElem = baseDocument.CreateElement("Fields");
					options.WriteLogFull("UpdateColumns: " + tail);
					foreach (XmlNode xnode in wsWeb.UpdateColumns(baseDocument.FirstChild, resultElem, errorElem))
					{
						var fieldName = xnode.Attributes["Name"].Value;
						var fieldId = xnode.Attributes["ID"].Value;
						assocFields.Add(new Guid(fieldId), fieldName);
					}
				}
			}

			options.WriteLogFull("Replacing XML schemas with links...");
			// Exists whenever the map has entries, since every entry came from a Field under this
			// node.
			var nodeFields = doc.SelectSingleNode("/WorkflowConfig/Extended/Fields");

			// Replace the fields list
			foreach (var u in assocFields)
			{
				// The inline schema with the same Name is removed if found, and a link element
				// with the braced upper-case ID and the Name is appended, so linked fields move to
				// the end of the list.
				var fieldNode = nodeFields.SelectSingleNode("//Field[@Name='" + u.Value + "']");
				if (fieldNode != null)
				{
					nodeFields.RemoveChild(fieldNode);
				}

				// Append the XML
				var fldField = doc.CreateElement("Field");

				var fldAttrId = doc.CreateAttribute("ID");
				fldAttrId.Value = u.Key.ToString("B").ToUpper();
				fldField.Attributes.Append(fldAttrId);

				var fldAttrName = doc.CreateAttribute("Name");
				fldAttrName.Value = u.Value;
				fldField.Attributes.Append(fldAttrName);

				nodeFields.AppendChild(fldField);
			}
			options.WriteLogFull("Finished creating association columns from XML schema");
		}
	}
}
