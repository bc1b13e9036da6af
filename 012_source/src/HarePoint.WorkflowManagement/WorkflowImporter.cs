using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.SharePoint.Client;
using System.Collections;
using System.Xml.Linq;
using Microsoft.Deployment.Compression;
using Microsoft.Deployment.Compression.Cab;
using System.IO;
using System.Net;
using System.Web;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// An instance keeps its target context only until its ImportWorkflow call ends, because that
    /// call sets the context to null in its finally block and only the constructor sets it; use a
    /// new importer for each import.
    /// </summary>
    public class WorkflowImporter
    {
        /// <summary>
        /// Attribute values written into wfconfig.xml for the start options.
        /// </summary>
        readonly string falseString = "false", trueString = "true";
        /// <summary>
        /// These lock objects are static, so each lock serializes its guarded step across every
        /// importer instance in the process, not only within one instance.
        /// </summary>
        static object createFolderSyncRoot = new object();
        static object publishSyncRoot = new object();
        static object validateSyncRoot = new object();
        static object approvalContentTypeSyncRoot = new object();

        /// <summary>
        /// Set when no usable InfoPath initiation form exists: publishing the .xsn failed because
        /// Forms Services is missing, or the configuration asks for generation.
        /// UpdateAndCopyWfconfig then writes InitiationForm.aspx. ImportWorkflow resets it to false
        /// before any file is handled.
        /// </summary>
        bool _generateAspx;
        /// <summary>
        /// Target context given to the constructor; every server call in this class goes through
        /// it, and ImportWorkflow sets it to null when it finishes.
        /// </summary>
        ClientContextEx _targetClientContext;
        /// <summary>
        /// Folder created for this workflow by CreateWorkflowFolder; every uploaded file URL and
        /// each rewritten form URL is built from its ServerRelativeUrl.
        /// </summary>
        Folder _targetFolder;
        /// <summary>
        /// Workflow list holding _targetFolder. Its root folder gives DocLibURL for reusable
        /// workflows and its Id gives DocLibID for list workflows.
        /// </summary>
        List _targetList;

        /// <summary>
        /// Text gathered by the WriteLogError and WriteLogFull overloads that take true, and shown
        /// to callers through DetailedMessage.
        /// </summary>
        StringBuilder _detailedMessage = new StringBuilder();

        /// <summary>
        /// Gets or sets mapped embedded content types
        /// </summary>
        Dictionary<string, ApprovaActivityInfo> _embeddedContentTypes;
        /// <summary>
        /// Key = xsn name
        /// Value = target xsn name
        /// </summary>
        Dictionary<string, string> _renameXsn;

        /// <summary>
        /// Action has to be set before import
        /// </summary>
        public AlreadyExistsAction AlreadyExistsAction { get; set; }

        /// <summary>
        /// Returns a copy of the text; Initialize replaces the builder, so the text covers only the
        /// latest import.
        /// </summary>
        public string DetailedMessage
        {
            get
            {
                return _detailedMessage.ToString();
            }
        }

        /// <summary>
        /// When true and ImportWorkflow gets no content type id, UpdateAndCopyWfconfig recreates
        /// the package's content type hierarchy on the target and writes the new id into the
        /// configuration.
        /// </summary>
        public bool IsCopyContentType { get; set; }

        /// <summary>
        /// The three start options use null to mean "leave the value in wfconfig.xml as it is". For
        /// reusable workflows they are written on the Template node, for list workflows on the
        /// Association node.
        /// </summary>
        public bool? IsStartManually { get; set; }

        public bool? IsStartOnChange { get; set; }

        public bool? IsStartOnCreate { get; set; }

        /// <summary>
        /// Optional. When null, the log writes are skipped, but detailed-message text is still
        /// collected.
        /// </summary>
        public LogFile LogFile { get; set; }

        /// <summary>
        /// Lookup columns referenced by the .xoml that UpdateAndCopyXoml could not find on the
        /// target. An entry with the same list id and internal name as an existing one is not added
        /// again.
        /// </summary>
        public List<UnavailableField> UnavailableFields
        {
            get;
            private set;
        }

        /// <summary>
        /// Ids of lists referenced by the .xoml that could not be loaded on the target; each id
        /// appears once.
        /// </summary>
        public List<Guid> UnavailableLists
        {
            get;
            private set;
        }

        /// <summary>
        /// With these defaults, an import stops with WorkflowAlreadyExistsException when a workflow
        /// with the same title or folder exists, and the package's content type is not copied.
        /// </summary>
        public WorkflowImporter(ClientContextEx targetClientContext)
        {
            this.IsCopyContentType = false;//default
            this.AlreadyExistsAction = AlreadyExistsAction.Cancel;//default

            _targetClientContext = targetClientContext;
            // Creates the result collections so the public lists are non-null even before the
            // first import.
            Initialize();
        }

        /// <summary>
        /// Runs the whole import. workflowTitle becomes the folder name and the Template Name, and
        /// it may gain a numeric suffix under AlreadyExistsAction.Rename. A non-empty contentTypeId
        /// replaces the Template content type id. Empty task or history list ids leave those
        /// attributes unset. Any failure is logged and rethrown.
        /// </summary>
        public void ImportWorkflow(WorkflowPackage workflow, Guid associatedListId, Guid tasksList,
            Guid workflowHistoryList, string contentTypeId, string workflowTitle)
        {
            // Clears all per-import state: the result lists, the detailed message, and the content
            // type and .xsn rename maps.
            Initialize();

            // Reset here because the .xsn handler and the wfconfig update may both set it during
            // this import.
            _generateAspx = false;
            _targetList = null;

            try
            {
                WriteLogFull("Importing workflow '{0}' ({1}) to {2}",
                    workflow.Details.Title, workflow.Details.WorkflowType, _targetClientContext.Url);

                // The existence check and the folder creation happen under one lock. This way two
                // concurrent imports cannot both find a title free and then create the same
                // folder.
                lock (createFolderSyncRoot)
                {
                    //Test if workflow exists (by id, not by newName)
                    TestIfWorkflowExists(workflow.Details.Id, ref workflowTitle);

                    //Test if WorkflowType is GloballyReusable and destination sitecollection is subsite
                    ThrowIfGloballyResuableToSubsite(workflow);

                    // The folder name comes from workflowTitle after any rename by
                    // TestIfWorkflowExists.
                    WriteLogFull("Creating target foder...");
                    //Create target folder
                    CreateWorkflowFolder(workflow, workflowTitle);
                }

                WriteLogFull("Uploading files");

                // These strings collect the markup passed to ValidateAndPublish.
                // wfconfigSiteRelativeUrl stays empty if the package has no .xoml.wfconfig.xml.
                string xomlContent = string.Empty, rulesContent = string.Empty, wfconfigContent = string.Empty, wfconfigSiteRelativeUrl = string.Empty;
                // A failure inside this block deletes the partly filled target folder before
                // rethrowing. A failure in ValidateAndPublish further down does not, and leaves
                // the uploaded folder in place.
                try
                {
                    //Prepare Embedded content types
                    PrepareApprovalContentTypes(workflow, tasksList);

                    // PrepareApprovalContentTypes, called just above, must run before the file
                    // loop: ReplaceApprovalTaskSettings reads _embeddedContentTypes for the .xoml,
                    // and the .xsn branch reads _renameXsn for target names. wfconfig.xml is only
                    // loaded in the loop and processed after it, once every other file is in place
                    // and _generateAspx reflects the .xsn publishing outcome.
                    XmlDocument wfconfig = new XmlDocument();
                    // External entities and DTDs in the configuration are not resolved while it is
                    // loaded.
                    wfconfig.XmlResolver = null;
                    string wfconfigTargetUrl = null;

                    // Files are sent to a handler by name suffix, compared case-insensitively. A
                    // name like X.xoml.wfconfig.xml ends in .xml, so the .xoml test does not catch
                    // it.
                    foreach (var file in workflow.GetFiles())
                    {
                        // Example: folder /sites/a/Workflows/Flow and file Flow.xoml give
                        // /sites/a/Workflows/Flow/Flow.xoml.
                        string targetFileUrl = _targetFolder.ServerRelativeUrl.TrimEnd('/') + "/" + file.FileName;
                        {
                            WriteLogFull("Uploading: {0}", targetFileUrl);

                            using (Stream fileStream = file.GetReadStream())
                            {
                                //xoml + Upload
                                if (file.FileName.EndsWith(".xoml", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // Returns the namespace-updated markup, which is kept for
                                    // validation.
                                    xomlContent = UpdateAndCopyXoml(fileStream, targetFileUrl, workflow, associatedListId);
                                }
                                //wfconfig.xml + Prepare to update
                                else if (file.FileName.EndsWith(".xoml.wfconfig.xml", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // Only parsed and remembered here. Its server-relative URL is
                                    // also converted to the site-relative form that
                                    // AssociateWorkflowMarkup later receives.
                                    wfconfig.Load(fileStream);
                                    wfconfigTargetUrl = targetFileUrl;
                                    wfconfigSiteRelativeUrl = HarePoint.WorkflowMigrator.Common.Helpers.ConvertToSiteRelativeUrl(_targetClientContext, targetFileUrl);
                                }
                                // xsn + Update/Compress + Upload
                                else if (file.FileName.EndsWith(".xsn", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // An approval form is uploaded under the name
                                    // PrepareApprovalContentTypes gave its new content type, when
                                    // a rename was recorded; otherwise under its own name.
                                    string actualFileName = null;
                                    if (!_renameXsn.TryGetValue(file.FileName, out actualFileName))
                                    {
                                        actualFileName = file.FileName;
                                    }
                                    targetFileUrl = _targetFolder.ServerRelativeUrl.TrimEnd('/') + "/" + actualFileName;

                                    UpdateAndCopyXsn(fileStream, targetFileUrl);
                                }
                                //.rules + Upload
                                else if (file.FileName.EndsWith(".rules", StringComparison.InvariantCultureIgnoreCase))//Upload
                                {
                                    // Uploads the rules file and keeps its text for validation.
                                    rulesContent = CopyRules(fileStream, targetFileUrl);
                                }
                                else //other files 
                                {
                                    // Any other package file is uploaded unchanged.
                                    HarePoint.WorkflowMigrator.Common.AuthorDll.PutDocument(_targetClientContext, targetFileUrl, fileStream);
                                }
                            }
                        }
                    }

                    // Runs after every file is uploaded. It may generate InitiationForm.aspx in
                    // the same folder, and it returns the final configuration XML.
                    wfconfigContent = UpdateAndCopyWfconfig(wfconfig, wfconfigTargetUrl, workflow, associatedListId,
                         tasksList, workflowHistoryList, contentTypeId, workflowTitle);

                }
                catch (Exception ex)
                {
                    WriteLogError("Error: {0}, {1}", ex.GetType().FullName, ex.Message);
                    WriteLogError(ex.StackTrace);

                    WriteLogFull("Deleting target folder...");
                    try
                    {
                        // Loads the target folder and then deletes it, in two round trips. A
                        // failure here is only logged, so the exception rethrown below is still
                        // the original upload failure.
                        _targetClientContext.Load(_targetFolder);
                        _targetClientContext.ExecuteQuery();

                        _targetFolder.DeleteObject();
                        _targetClientContext.ExecuteQuery();

                        WriteLogFull("Target folder has been deleted");
                    }
                    catch (Exception ex2)
                    {
                        WriteLogError("Error2: could not delete target folder, {0}, {1}", ex2.GetType().FullName, ex2.Message);
                    }

                    // Rethrows the upload failure, which the outer catch logs again.
                    throw;
                }

                //Validate + Publish
                ValidateAndPublish(xomlContent, rulesContent, wfconfigContent, wfconfigSiteRelativeUrl, true);

                // Reached only when ValidateAndPublish, called just above, validated and published
                // without throwing. A failure there arrives as WorkflowPublishException.
                WriteLogFull("Workflow has been migrated successfully.");
            }
            catch (Exception ex)
            {
                WriteLogError("Error importing workflow, {0}, {1}", ex.GetType().FullName, ex.Message);
                WriteLogError(ex.StackTrace);

                throw;
            }
            finally
            {
                // Clearing these ends this instance's use of the target, whether the import
                // succeeded or not.
                _targetClientContext = null;
                _targetFolder = null;
            }
        }

        /// <summary>
        /// Creates a renamed copy of each approval task content type from the package on the
        /// target. Keyed by original id, it records the new name and id in _embeddedContentTypes
        /// and the matching .xsn rename in _renameXsn. Content types already in the map are
        /// skipped, so an id repeated in the package is created once.
        /// </summary>
        private void PrepareApprovalContentTypes(WorkflowPackage package, Guid taskListId)
        {
            // Packages without approval content types need no mapping.
            if (package.ApprovalContentTypes == null) return;

            foreach (var ct in package.ApprovalContentTypes)
            {
                if (!_embeddedContentTypes.ContainsKey(ct.Id))
                {
                    try
                    {
                        string ctId = ct.Id;
                        string ctName = ct.Name;

                        // The name is chosen and the content type created under one static lock,
                        // so two imports cannot pick the same free name before either creates it.
                        lock (approvalContentTypeSyncRoot)
                        {
                            // Existing names are compared case-insensitively.
                            var usedCtNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                            // A failure to list content types is logged and treated as an empty
                            // list, which leads to the GUID suffix below.
                            try
                            {
                                foreach (var usedCt in GetWebContentTypeNames())
                                {
                                    if (!usedCtNames.Contains(usedCt))
                                        usedCtNames.Add(usedCt);
                                }
                            }
                            catch (Exception ex1)
                            {
                                WriteLogFull("Could not get web content types list, " + ex1.ToString());
                                //ignore
                            }

                            // With a list of names, the unescaped name gets a numeric suffix
                            // between " (" and ")" that no existing name uses, and is then escaped
                            // again for SharePoint.
                            if (usedCtNames.Count > 0)
                            {
                                string unescapedName = StringUtils.UnescapeSharePointString(ctName);
                                ctName = StringUtils.EscapeSharePointString(StringUtils.AppendNumericSuffix(unescapedName, usedCtNames, " (", ")"));
                            }
                            else
                            {
                                //no content types found? create a new one
                                ctName = ct.Name + StringUtils.EscapeSharePointString(string.Format(" ({0})", Guid.NewGuid().ToString("N").ToUpper()));
                            }

                            // In the fallback without names, uniqueness comes instead from a GUID
                            // written as 32 uppercase hex digits in parentheses, appended to the
                            // original name.
                            WriteLogFull("Creating site content type: {0}.", ctName);

                            //create_or_update a site content type
                            using (Webs.Webs webs = new Webs.Webs())
                            {
                                Helpers.InitializeWebServiceProxy(webs, "/_vti_bin/Webs.asmx", _targetClientContext);

                                // A list content type is recreated under its parent's parent. The
                                // new site copy therefore derives from a site content type rather
                                // than from the list one.
                                string parentCtId = ct.ParentContentType.Id;
                                if (ct.IsList)
                                {
                                    parentCtId = ct.ParentContentType.ParentContentType.Id;
                                }

                                // Both documents are nearly empty: the new content type adds no
                                // columns of its own and only sets its title and description,
                                // escaped for XML.
                                XmlDocument fieldRefsXml = new XmlDocument(); fieldRefsXml.LoadXml("<Fields xmlns=\"http://schemas.microsoft.com/sharepoint/soap/\"></Fields>");

                                XmlDocument attributesXml = new XmlDocument();
                                attributesXml.LoadXml(string.Format("<ContentType Title=\"{0}\" Description=\"{1}\" xmlns=\"http://schemas.microsoft.com/sharepoint/soap/\" />", System.Security.SecurityElement.Escape(ctName),
                                        System.Security.SecurityElement.Escape(ct.Description)));
                                // ctId now holds the id the server assigned to the site content
                                // type.
                                ctId = webs.CreateContentType(ctName, parentCtId, fieldRefsXml, attributesXml);

                                WriteLogFull("Site content type was created: name={0}, id={1}.", ctName, ctId);
                            }
                        }

                        // For workflows tied to one list, a list content type that derives from
                        // the new site type is also added to the task list, and its id replaces
                        // ctId.
                        if (!package.Details.IsReusable)
                        {
                            WriteLogFull("Creating list content type: {0}.", ctName);

                            //create_or_update a list content type (needed for access to the form url)
                            using (Lists.Lists lists = new Lists.Lists())
                            {
                                Helpers.InitializeWebServiceProxy(lists, "/_vti_bin/Lists.asmx", _targetClientContext);

                                XmlDocument fieldRefsXml = new XmlDocument(); fieldRefsXml.LoadXml("<Fields xmlns=\"http://schemas.microsoft.com/sharepoint/soap/\"></Fields>");

                                XmlDocument attributesXml = new XmlDocument();
                                attributesXml.LoadXml(string.Format("<ContentType Title=\"{0}\" Description=\"{1}\" xmlns=\"http://schemas.microsoft.com/sharepoint/soap/\" />", System.Security.SecurityElement.Escape(ctName),
                                        System.Security.SecurityElement.Escape(ct.Description)));

                                // The task list id is passed in uppercase braced form, as in
                                // {XXXXXXXX-…}.
                                ctId = lists.CreateContentType(taskListId.ToString("B").ToUpper(), ctName, ctId, fieldRefsXml, attributesXml, string.Empty);

                                WriteLogFull("Content type was created: name={0}, id={1}.", ctName, ctId);
                            }
                        }

                        // The name is stored unescaped; UpdateEmbeddedContentTypes escapes it
                        // again when it writes wfconfig.xml.
                        _embeddedContentTypes.Add(ct.Id, new ApprovaActivityInfo() { Name = StringUtils.UnescapeSharePointString(ctName), ContentTypeId = ctId });

                        // Maps the form file named after the original content type to one named
                        // after the new type, for example 'Task.xsn' to the new name plus '.xsn'.
                        if (!_renameXsn.ContainsKey(ct.Name + ".xsn"))
                        {
                            _renameXsn.Add(ct.Name + ".xsn", ctName + ".xsn");
                        }
                    }
                    catch (System.Web.Services.Protocols.SoapException ex2)
                    {
                        // A SOAP failure is logged, with actor and role when present, and then
                        // rethrown, which aborts the import.
                        WriteLogFull(ex2.ToString());
                        if (!string.IsNullOrEmpty(ex2.Actor))
                            WriteLogFull("Exception Actor={0}", ex2.Actor);
                        if (!string.IsNullOrEmpty(ex2.Role))
                            WriteLogFull("Exception Role={0}", ex2.Role);
                        if (ex2.Detail != null)
                        {
                            StringBuilder sb = new StringBuilder();
                            using (XmlWriter xw = XmlWriter.Create(sb, new XmlWriterSettings()))
                            {
                                ex2.Detail.WriteTo(xw);
                            }
                        }
                        throw;
                    }
                }

            }
        }

        /// <summary>
        /// Returns the names of all content types that Webs.asmx reports for the target web,
        /// unescaped. Errors propagate to the caller.
        /// </summary>
        string[] GetWebContentTypeNames()
        {
            var l = new List<string>();

            using (Webs.Webs webs = new Webs.Webs())
            {
                Helpers.InitializeWebServiceProxy(webs, "/_vti_bin/Webs.asmx", _targetClientContext);

                var node = webs.GetContentTypes();

                XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(node.OwnerDocument.NameTable);
                xmlNamespaceManager.AddNamespace("soap", "http://schemas.microsoft.com/sharepoint/soap/");

                // Elements are matched through the soap prefix because the response lives in the
                // SharePoint SOAP namespace. Only ContentType elements with a Name attribute are
                // read.
                foreach (XmlNode ctNode in node.SelectNodes("//soap:ContentType[@Name]", xmlNamespaceManager))
                {
                    l.Add(StringUtils.UnescapeSharePointString(ctNode.GetAttribute("Name")));
                }
            }

            return l.ToArray();
        }

        /// <summary>
        /// Uploads the rules file and returns its text. A seekable stream is read again from
        /// position 0; otherwise the uploaded copy is downloaded from the target and read instead.
        /// </summary>
        string CopyRules(Stream sourceStream, string targetFileUrl)
        {
            HarePoint.WorkflowMigrator.Common.AuthorDll.PutDocument(_targetClientContext, targetFileUrl, sourceStream);

            //rewind first
            string content;
            if (sourceStream.CanSeek)
            {
                sourceStream.Position = 0;
                // Disposing the reader also closes the source stream.
                using (StreamReader reader = new StreamReader(sourceStream))
                {
                    content = reader.ReadToEnd();
                }
            }
            else
            {
                using (StreamReader reader = new StreamReader(HarePoint.WorkflowMigrator.Common.AuthorDll.GetDocument(_targetClientContext, targetFileUrl)))
                {
                    content = reader.ReadToEnd();
                }
            }

            return content;
        }

        /// <summary>
        /// Turns the inline field schemas under /WorkflowConfig/Extended/Fields (those without an
        /// ID attribute) into site columns, and replaces each schema with a reference holding only
        /// ID and Name. A field that matches an existing column on name, description, display name,
        /// type and group reuses that column's id. The rest are created in one UpdateColumns call.
        /// </summary>
        void CreateAssociationColumnsFromXml(XmlDocument doc, WorkflowPackage package)
        {
            WriteLogFull("Creating association columns from XML schema...");

            var replaceMap = new Dictionary<Guid, string>();
            var list = new List<string>();
            StringBuilder methods = new StringBuilder();

            // Method ids in the batch start at 1 and count only the fields to create.
            int methodID = 1;
            var xmlFields = doc.SelectNodes("/WorkflowConfig/Extended/Fields/Field[not(@ID)]");
            if (xmlFields != null)
            {
                foreach (XmlNode node in xmlFields)
                {
                    // Each inline field must have a Name attribute; the other attributes default
                    // to empty strings.
                    var name = node.Attributes["Name"].Value;
                    var desc = node.Attributes["Description"] != null ? node.Attributes["Description"].Value : string.Empty;
                    var displayName = node.Attributes["DisplayName"] != null ? node.Attributes["DisplayName"].Value : string.Empty;
                    var fieldGroup = node.Attributes["Group"] != null ? node.Attributes["Group"].Value : string.Empty;
                    var type = node.Attributes["Type"] != null ? node.Attributes["Type"].Value : string.Empty;

                    if (!IsTargetSiteContainsField(name, desc, displayName, type, fieldGroup))
                    {
                        WriteLogFull("Create: {0}", name);

                        // Example: the second field to create becomes <Method ID='2'>, holding the
                        // field's XML and closing with </Method>, on its own line.
                        methods.AppendFormat("<Method ID='{0}'>{1}</Method>{2}", methodID++, node.OuterXml, System.Environment.NewLine);
                        list.Add(node.Attributes["Name"].Value);
                    }
                    else
                    {
                        WriteLogFull("Already exists: {0}", name);

                        Guid id = GetTargetSiteFieldId(name, desc, displayName, type, fieldGroup);
                        replaceMap.Add(id, name);
                    }
                }
            }

            // update fields
            string xmlUpdate = "<Fields>" + System.Environment.NewLine + methods.ToString() + "</Fields>";
            // No call is made when every field already exists.
            if (methods.Length > 0)
            {
                //get new id from update response and update into wfconfig.xml
                using (Webs.Webs web = new Webs.Webs())
                {
                    Helpers.InitializeWebServiceProxy(web, "/_vti_bin/Webs.asmx", _targetClientContext);
                    //Fix for error (invalid input xml)
                    XmlDocument doc1 = new XmlDocument();
                    // The batch is parsed again and its root passed as the new-fields argument,
                    // with empty Fields elements for the update and delete arguments.
                    doc1.LoadXml(xmlUpdate);
                    XmlElement e = doc1.CreateElement("Fields");
                    XmlElement e1 = doc1.CreateElement("Fields");
                    WriteLogFull("UpdateColumns: " + xmlUpdate);
                    var responseNode = web.UpdateColumns(doc1.FirstChild, e, e1);
                    if (responseNode != null)
                    {
                        WriteLogFull("UpdateColumns response: " + responseNode.OuterXml);
                    }

                    XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(responseNode.OwnerDocument.NameTable);
                    xmlNamespaceManager.AddNamespace("sp", "http://schemas.microsoft.com/sharepoint/soap/");

                    // Any Method that comes back with ErrorText aborts the import with that text.
                    XmlNode errorNode = responseNode.SelectSingleNode("//sp:NewFields/sp:Method/sp:ErrorText", xmlNamespaceManager);
                    if (errorNode != null)
                    {
                        WriteLogError("Could not create fields specified by workflow. " + errorNode.InnerText);
                        throw new System.Exception("Could not create fields specified by workflow. " + errorNode.InnerText);
                    }

                    // The server returns the created fields with their new IDs; each is added to
                    // the replacement map.
                    var nodes = responseNode.SelectNodes("//sp:NewFields/sp:Method/sp:Field[@ID and @Name]", xmlNamespaceManager);
                    foreach (XmlNode node in nodes)
                    {
                        string name = node.Attributes["Name"].Value;
                        string id = node.Attributes["ID"].Value;

                        replaceMap.Add(new Guid(id), name);
                    }
                }
            }

            // unpack fields
            WriteLogFull("Replacing XML schemas with links...");
            {
                // Each mapped field is rebuilt as <Field ID='{GUID}' Name='…'/>, with the ID
                // braced and uppercase, taking the place of its inline schema.
                var xmlFields2 = doc.SelectSingleNode("/WorkflowConfig/Extended/Fields");
                foreach (var pair in replaceMap)
                {
                    // The XPath begins with //, so the field with that Name is searched across the
                    // whole document, not only under Extended/Fields.
                    var fieldNode = xmlFields2.SelectSingleNode("//Field[@Name='" + pair.Value + "']");
                    if (fieldNode != null)
                    {
                        xmlFields2.RemoveChild(fieldNode);
                    }

                    var newNode = doc.CreateElement("Field");

                    XmlAttribute nodeId = doc.CreateAttribute("ID");
                    nodeId.Value = pair.Key.ToString("B").ToUpper();
                    newNode.Attributes.Append(nodeId);

                    XmlAttribute nodeName = doc.CreateAttribute("Name");
                    nodeName.Value = pair.Value;
                    newNode.Attributes.Append(nodeName);

                    xmlFields2.AppendChild(newNode);
                }
            }

            WriteLogFull("Finished creating association columns from XML schema");
        }

        /// <summary>
        /// Finds or creates the workflow list whose template fits the workflow type, and adds a
        /// folder for this workflow under its root. Sets _targetList and _targetFolder, which the
        /// uploads and the configuration update rely on.
        /// </summary>
        void CreateWorkflowFolder(WorkflowPackage workflow, string newWorkflowName)
        {
            // Base template ids compared with each list: the first for list and reusable
            // workflows, the second for globally reusable ones.
            const int LIST_TEMPLATE_TYPEID_WORKFLOWPROCESS = 117;
            const int LIST_TEMPLATE_TYPEID_WORKFLOWPROCESSGLOBAL = 122;

            Folder folder = null;
            foreach (List list in WorkflowConnection.GetWorkflowsList(_targetClientContext))
            {
                // The first list with the matching template is taken, but a later match titled
                // 'Workflows' or 'wfpub' replaces it.
                if (folder == null || list.Title == "Workflows" || list.Title == "wfpub")
                {
                    if ((workflow.Details.WorkflowType == WorkflowTemplateType.GloballyReusable && list.BaseTemplate == LIST_TEMPLATE_TYPEID_WORKFLOWPROCESSGLOBAL) ||
                        (workflow.Details.WorkflowType != WorkflowTemplateType.GloballyReusable && list.BaseTemplate == LIST_TEMPLATE_TYPEID_WORKFLOWPROCESS))
                    {
                        folder = list.RootFolder;
                        _targetList = list;
                    }
                }
            }

            // Create root folder if not exist
            if (folder == null)
            {
                // With no matching list, one is added through Lists.asmx, named 'wfpub' for
                // globally reusable workflows and 'Workflows' otherwise.
                WriteLogFull("Workflows root folder does not exist.");
                using (Lists.Lists list = new Lists.Lists())
                {
                    Helpers.InitializeWebServiceProxy(list, "/_vti_bin/Lists.asmx", _targetClientContext);

                    XmlNode ret = null;
                    if (workflow.Details.WorkflowType == WorkflowTemplateType.GloballyReusable)
                    {
                        ret = list.AddList("wfpub", string.Empty, LIST_TEMPLATE_TYPEID_WORKFLOWPROCESSGLOBAL);
                    }
                    else
                    {
                        ret = list.AddList("Workflows", string.Empty, LIST_TEMPLATE_TYPEID_WORKFLOWPROCESS);
                    }

                    // A successful AddList returns a List element; any other response is logged
                    // and aborts the import.
                    if (ret.Name != "List")
                    {
                        WriteLogError(ret.OuterXml);
                        throw new System.Exception("Could not create workflows root folder.");
                    }

                    // The list is looked up again by the title the server reported.
                    string title = ret.Attributes["Title"].Value;
                    _targetList = _targetClientContext.Web.Lists.GetByTitle(title);

                    _targetClientContext.Load(_targetList);
                    _targetClientContext.ExecuteQuery();

                    folder = _targetList.RootFolder;
                }

                _targetClientContext.Load(folder);
                _targetClientContext.ExecuteQuery();

                WriteLogFull("Workflows root folder has been created.");
            }

            // Create target folder
            {
                // Each character that is invalid in a file name becomes '_'; for example 'Review:
                // HR' becomes 'Review_ HR'.
                string folderName = newWorkflowName;

                foreach (var ch in Path.GetInvalidFileNameChars())
                {
                    folderName = folderName.Replace(ch, '_');
                }

                // The folder URL is the root folder URL plus the cleaned name. The folder is
                // loaded so its ServerRelativeUrl can be read.
                _targetFolder = folder.Folders.Add(folder.ServerRelativeUrl.TrimEnd('/') + "/" + folderName);

                _targetClientContext.Load(_targetFolder);
                _targetClientContext.ExecuteQuery();
                WriteLogFull("Target folder has been created successfully: {0}", _targetFolder.ServerRelativeUrl);
            }
        }

        /// <summary>
        /// Builds an .aspx initiation form from the InitiationFormTemplate resource, with one table
        /// row per initiation field in the configuration. Uploads it as InitiationForm.aspx in the
        /// target folder and returns its site-relative URL.
        /// </summary>
        string GenerateAspxInitiationForm(WorkflowDetails details, string workflowBaseId, string listId, XmlDocument workflowConfig)
        {
            string targetFolderSiteRelativeUrl = HarePoint.WorkflowMigrator.Common.Helpers.ConvertToSiteRelativeUrl(_targetClientContext, _targetFolder.ServerRelativeUrl);
            if (!targetFolderSiteRelativeUrl.EndsWith("/"))
            {
                targetFolderSiteRelativeUrl += "/";
            }

            string targetFileUrl = targetFolderSiteRelativeUrl + "InitiationForm.aspx";

            // add file content
            string content = Resource.InitiationFormTemplate;
            // Placeholders are replaced by plain text substitution. The title, base id and list id
            // are inserted as they are; the field XML is HTML-encoded.
            content = content.Replace("%%Title%%", details.Title);
            content = content.Replace("%%BaseTemplateId%%", workflowBaseId);
            content = content.Replace("%%ListId%%", listId);

            // %%FieldXml%% is filled only when an Initiation/Fields node exists.
            var fieldsNode = workflowConfig.SelectSingleNode("/WorkflowConfig/Initiation/Fields");
            if (fieldsNode != null)
            {
                content = content.Replace("%%FieldXml%%", HttpUtility.HtmlEncode(fieldsNode.OuterXml));
            }

            StringBuilder sbFormField = new StringBuilder();
            StringBuilder sbVariables = new StringBuilder();

            // Only fields shown on the initiation form (FormType Initiation or Both) get controls.
            // Name, DisplayName and Type are required on each.
            var xmlFields = workflowConfig.SelectNodes("/WorkflowConfig/Initiation/Fields/Field[@FormType='Initiation' or @FormType='Both']");
            if (xmlFields != null)
            {
                int field_count = 0;
                foreach (XmlNode node in xmlFields)
                {
                    // field_count numbers the controls from 1 in field order, giving ids
                    // ff1{$Pos}, ff2{$Pos} and so on.
                    field_count++;
                    StringBuilder fieldGen = new StringBuilder();
                    var fieldInternalName = node.Attributes["Name"].Value;
                    var fieldName = node.Attributes["DisplayName"].Value;
                    var fieldType = node.Attributes["Type"].Value;

                    fieldGen.AppendFormat("\t\t\t\t\t<tr>{0}\t\t\t\t\t\t<td width=\"25%\" class=\"ms-formlabel\">{0}\t\t\t\t\t\t\t<b>{1}:</b>{0}\t\t\t\t\t\t</td>{0}\t\t\t\t\t\t<td width=\"75%\" class=\"ms-formbody\">{0}\t\t\t\t\t\t\t", Environment.NewLine, fieldName);
                    // Adds a data field entry, for example '@Due,Due Date;' for internal name Due
                    // and display name Due Date.
                    sbVariables.AppendFormat("@{0},{1};", fieldInternalName, fieldName);

                    // A type not listed below gets a row with an empty input cell.
                    switch (fieldType)
                    {
                        case "Text":
                        case "URL":
                            // Doubled braces are escaped by AppendFormat, so field 3 named Comment
                            // yields id="ff3{$Pos}" and text="{@Comment}".
                            fieldGen.AppendFormat("<asp:textbox runat=\"server\" id=\"ff{0}{{$Pos}}\" text=\"{{@{1}}}\" __designer:bind=\"{{ddwrt:DataBind('i',concat('ff{0}',$Pos),'Text','TextChanged','',ddwrt:EscapeDelims(string('')),'@{1}')}}\"/>{2}", field_count, fieldInternalName, Environment.NewLine);
                            break;
                        case "Note":
                            fieldGen.AppendFormat("<asp:textbox runat=\"server\" id=\"ff{1}{{$Pos}}\" text=\"{{@{2}}}\" TextMode=\"MultiLine\" __designer:bind=\"{{ddwrt:DataBind('i',concat('ff{1}',$Pos),'Text','TextChanged','',ddwrt:EscapeDelims(string('')),'@{2}')}}\"/>{0}", Environment.NewLine, field_count, fieldInternalName);
                            break;
                        case "Number":
                            fieldGen.AppendFormat("<asp:textbox runat=\"server\" id=\"ff{1}{{$Pos}}\" text=\"{{format-number(@{2}, '#,##0.00;-#,##0.00')}}\" __designer:bind=\"{{ddwrt:DataBind('i',concat('ff{1}',$Pos),'Text','TextChanged','',ddwrt:EscapeDelims(string('')),'@{2}')}}\"/>{0}", Environment.NewLine, field_count, fieldInternalName);
                            break;
                        case "DateTime":
                            // DateTime fields need a Format attribute; the value DateOnly, in any
                            // case, adds DateOnly="true" to the control.
                            var format = node.Attributes["Format"].Value;
                            string dateOnly = format.Equals("DateOnly", StringComparison.CurrentCultureIgnoreCase) ? "DateOnly=\"true\"" : string.Empty;
                            fieldGen.AppendFormat("<SharePoint:DateTimeControl runat=\"server\" id=\"ff{1}{{$Pos}}\" SelectedDate=\"{{@{2}}}\" {3} __designer:bind=\"{{ddwrt:DataBind('i',concat('ff{1}',$Pos),'SelectedDate','DateChanged','',ddwrt:EscapeDelims(string('')),'@{2}')}}\"/>{0}", Environment.NewLine, field_count, fieldInternalName, dateOnly);
                            break;
                        case "Choice":
                            string gen_start;
                            string gen_end;
                            // Choice fields need Format: Dropdown gives a drop-down list and any
                            // other value gives radio buttons, each with one ListItem per
                            // CHOICES/CHOICE.
                            var choiceFormat = node.Attributes["Format"].Value;
                            if (choiceFormat.Equals("Dropdown", StringComparison.CurrentCultureIgnoreCase))
                            {
                                gen_start = string.Format("<SharePoint:DVDropDownList runat=\"server\" id=\"ff{1}{{$Pos}}\" SelectedValue=\"{{@{2}}}\" __designer:bind=\"{{ddwrt:DataBind('i',concat('ff{1}',$Pos),'SelectedValue','SelectedIndexChanged','',ddwrt:EscapeDelims(string('')),'@{2}')}}\">{0}", Environment.NewLine, field_count, fieldInternalName);
                                gen_end = "</SharePoint:DVDropDownList>" + Environment.NewLine;
                            }
                            else
                            {
                                gen_start = string.Format("<SharePoint:DVRadioButtonList runat=\"server\" id=\"ff{1}{{$Pos}}\" SelectedValue=\"{{@{2}}}\" __designer:bind=\"{{ddwrt:DataBind('i',concat('ff{1}',$Pos),'SelectedValue','SelectedIndexChanged','',ddwrt:EscapeDelims(string('')),'@{2}')}}\">{0}", Environment.NewLine, field_count, fieldInternalName);
                                gen_end = "</SharePoint:DVRadioButtonList>" + Environment.NewLine;
                            }

                            fieldGen.Append(gen_start);

                            var xmlChoices = node.SelectNodes("CHOICES/CHOICE");
                            foreach (XmlNode subNode in xmlChoices)
                            {
                                fieldGen.AppendFormat("<asp:ListItem>{0}</asp:ListItem>{1}", subNode.InnerText, Environment.NewLine);
                            }
                            fieldGen.Append(gen_end);
                            break;
                        case "Boolean":
                            // Booleans first compute an XSL variable that is true for '1', 'Yes'
                            // or 'True' (case-insensitive), and the checkbox is bound to it.
                            fieldGen.AppendFormat("<xsl:variable name=\"ff{1}Checked\">{0}<xsl:choose>{0}", Environment.NewLine, field_count);
                            fieldGen.AppendFormat("<xsl:when test=\"@{2}='1' or msxsl:string-compare(string(@{2}),'Yes','','i')=0 or msxsl:string-compare(string(@{2}),'True','','i')=0\">true</xsl:when>{0}", Environment.NewLine, field_count, fieldInternalName);
                            fieldGen.AppendFormat("<xsl:otherwise>false</xsl:otherwise>{0}</xsl:choose>{0}</xsl:variable>{0}", Environment.NewLine);
                            fieldGen.AppendFormat("<asp:checkbox runat=\"server\" id=\"ff{1}{{$Pos}}\" text=\" \" checked=\"{{$ff{1}Checked}}\" __designer:bind=\"{{ddwrt:DataBind('i',concat('ff{1}',$Pos),'Checked','CheckedChanged','',ddwrt:EscapeDelims(string('')),'@{2}')}}\"/>", Environment.NewLine, field_count, fieldInternalName);
                            break;
                    }
                    fieldGen.AppendFormat("\t\t\t\t\t\t</td>{0}\t\t\t\t\t</tr>", Environment.NewLine);

                    sbFormField.Append(fieldGen.ToString());
                }
            }

            content = content.Replace("%%datafields%%", sbVariables.ToString());
            content = content.Replace("%%Table%%", sbFormField.ToString());
            
            //Upload/create the file
            using (MemoryStream mem = new MemoryStream(Encoding.UTF8.GetBytes(content)))
            {
                // The form is uploaded as UTF-8 bytes without a byte order mark.
                HarePoint.WorkflowMigrator.Common.AuthorDll.PutDocument(_targetClientContext, targetFileUrl, mem);
            }

            return targetFileUrl;
        }

        /// <summary>
        /// Finds a target content type for a package one. It first looks by id among the available
        /// content types. Failing that, it looks for one with the same name whose parent has the
        /// same name or id, and which has every package column by internal name (case-insensitive)
        /// with the same field kind. Returns null when none qualifies.
        /// </summary>
        ContentType GetContentType(WorkflowContentType contentType)
        {
            // Sends any queued requests first, so that the ServerException caught below can only
            // come from this lookup.
            _targetClientContext.ExecuteQuery();
            //try to find by id first
            ContentType targetContentType = _targetClientContext.Web.AvailableContentTypes.GetById(contentType.Id);
            
            _targetClientContext.Load(targetContentType);
            // A ServerException on the id lookup is treated as no match.
            try
            {
                _targetClientContext.ExecuteQuery();
            }
            catch (ServerException)//content type with such id does not exist
            {
                targetContentType = null;
            }

            if (targetContentType == null)
            {
                //look for a similar content type
                ContentTypeCollection contentTypes = _targetClientContext.Web.AvailableContentTypes;

                _targetClientContext.Load(contentTypes);
                _targetClientContext.ExecuteQuery();

                // The loop stops at the first candidate that passes both the parent and the column
                // checks.
                foreach (var ct in contentTypes)
                {
                    if (ct.Name == contentType.Name)//simple name check, content type can have the same columns but different parent ct
                    {
                        WriteLogFull("Content type {0} already exists but with different ID.", contentType.Name);

                        _targetClientContext.Load(ct);
                        _targetClientContext.Load(ct.Parent);
                        _targetClientContext.Load(ct.Fields);
                        _targetClientContext.Load(ct.FieldLinks);
                        _targetClientContext.ExecuteQuery();

                        if (ct.Parent.Name == contentType.ParentContentType.Name ||
                            ct.Parent.Id.ToString() == contentType.ParentContentType.Id)
                        {
                            targetContentType = ct;

                            Dictionary<string, int> fieldMap = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
                            foreach (var field in ct.Fields)
                            {
                                fieldMap.Add(field.InternalName, (int)field.FieldTypeKind);
                            }

                            foreach(var c_field in contentType.Fields)
                            {
                                int kind;
                                // A missing column or a different FieldTypeKind rejects the
                                // candidate, and the search goes on.
                                if (!fieldMap.TryGetValue(c_field.InternalName, out kind) || kind != c_field.FieldTypeKind)
                                {
                                    targetContentType = null;
                                    break;
                                }
                            }

                            if (targetContentType != null)
                                break;
                        }
                    }
                }
            }

            return targetContentType;
        }

        /// <summary>
        /// Returns name + '(n)' with the lowest n of 1 or more for which no workflow title on the
        /// connection equals that text. A trailing numeric suffix is removed first, so 'Flow(2)' is
        /// retried as 'Flow(1)', then 'Flow(2)', and so on.
        /// </summary>
        string GetNewWorkflowNameWithSuffix(string name, WorkflowConnection conn)
        {
            const int MAX_SUFFIX = int.MaxValue;
            int suffix;
            string suffixStr;
            int suffixNameEnd;

            var newWfTitle = name;

            //try to remove existing suffix (x)
            if (name.EndsWith(")"))
            {
                // A '(' counts only after the first character, and only when the text up to the
                // final ')' parses as an integer. For example, 'Flow(12)' gives base 'Flow', while
                // 'Flow(x)' stays whole.
                suffixNameEnd = name.LastIndexOf('(');
                if (suffixNameEnd > 0)
                {
                    suffixStr = name.Substring(suffixNameEnd + 1, name.Length - suffixNameEnd - 2);
                    if (int.TryParse(suffixStr, out suffix))
                    {
                        newWfTitle = name.Substring(0, suffixNameEnd);
                    }
                }
            }

            var usedWfTitles = new Dictionary<string, int>();

            // Only titles that start with the base name can collide, so only they are collected.
            foreach (var wf in conn.WorkflowPackages)
            {
                if (wf.Details.Title.StartsWith(newWfTitle))
                {
                    usedWfTitles.Add(wf.Details.Title, 0);
                }
            }

            // Because suffix++ is in the condition, the loop exits with suffix one past the free
            // number. Trace with 'Flow(1)' taken: checks (1), suffix becomes 2, taken; checks (2),
            // suffix becomes 3, free. It returns --suffix = 2, giving 'Flow(2)'.
            for (suffix = 1; usedWfTitles.ContainsKey(newWfTitle + "(" + suffix++ + ")") && suffix < MAX_SUFFIX; )
            {
                //do nothing
            }

            return newWfTitle + "(" + (--suffix) + ")";
        }

        /// <summary>
        /// Returns the id of the first available field that matches all five values. It is called
        /// only after IsTargetSiteContainsField reported such a match.
        /// </summary>
        Guid GetTargetSiteFieldId(string name, string description, string displayName, string type, string fieldGroup)
        {
            var fields = _targetClientContext.Web.AvailableFields.Where(f =>
                            f.Group == fieldGroup &&
                            f.Description == description &&
                            f.InternalName == name &&
                            f.TypeAsString == type &&
                            f.Title == displayName);

            var results = _targetClientContext.LoadQuery(fields);
            _targetClientContext.ExecuteQuery();

            return results.First().Id;
        }

        /// <summary>
        /// Recreates a package content type and its ancestors on the target, reusing any level that
        /// GetContentType matches, and returns the target id of the content type passed in.
        /// </summary>
        string ImportContentType(WorkflowContentType contentType)
        {
            WriteLogFull("Uploading content type name='{0}', id={1}.", contentType.Name, contentType.Id);

            //get parent list from bottom to top
            Stack<WorkflowContentType> contentTypeStack = new Stack<WorkflowContentType>();

            // The content type is pushed first and its root last, so the stack pops the root first
            // and each parent exists before its child is created.
            do
            {
                contentTypeStack.Push(contentType);
                contentType = contentType.ParentContentType;
            } while (contentType != null);

            ContentType parent = null;
            while (contentTypeStack.Count > 0)
            {
                //Create missing nodes (id?) upper to lower
                contentType = contentTypeStack.Pop();

                //match exists
                var matchedCt = GetContentType(contentType);
                if (matchedCt != null)//exists
                {
                    WriteLogFull("Content type '{0}' already exists", contentType.Name);

                    parent = matchedCt;
                }
                //Create
                else
                {
                    WriteLogFull("Creating content type: {0}", contentType.Name);

                    ContentTypeCreationInformation contentTypeInfo = new ContentTypeCreationInformation();
                    // parent holds the previous level's target content type; for an unmatched root
                    // it is null.
                    contentTypeInfo.ParentContentType = parent;
                    contentTypeInfo.Name = contentType.Name;
                    contentTypeInfo.Group = contentType.Group;
                    contentTypeInfo.Description = contentType.Description;
                    parent = _targetClientContext.Web.ContentTypes.Add(contentTypeInfo);

                    _targetClientContext.ExecuteQuery();
                    WriteLogFull("Content type has been created: {0}", contentType.Name);

                    _targetClientContext.Load(parent);
                    _targetClientContext.Load(parent.FieldLinks);
                    _targetClientContext.Load(parent.Fields);
                    _targetClientContext.ExecuteQuery();

                    // Form URLs, templates, visibility and the document template are copied before
                    // the columns are linked; the Update below saves them all.
                    parent.DisplayFormUrl = contentType.DisplayFormUrl;
                    parent.DisplayFormTemplateName = contentType.DisplayFormTemplateName;

                    parent.EditFormUrl = contentType.EditFormUrl;
                    parent.EditFormTemplateName = contentType.EditFormTemplateName;

                    parent.NewFormUrl = contentType.NewFormUrl;
                    parent.NewFormTemplateName = contentType.NewFormTemplateName;

                    parent.Hidden = contentType.Hidden;
                    parent.ReadOnly = contentType.ReadOnly;
                    parent.DocumentTemplate = contentType.DocumentTemplate;

                    // Columns already linked, such as those inherited from the parent, are not
                    // linked again.
                    Dictionary<Guid, int> existingFields = new Dictionary<Guid, int>();
                    foreach (var field in parent.FieldLinks)
                    {
                        existingFields.Add(field.Id, 0);
                    }

                    foreach (var field in contentType.Fields)
                    {
                        // Each missing column is resolved in order: the same id; then the same
                        // internal name or title with equal type and default value; otherwise it
                        // is created from its schema XML without being added to any content type.
                        if (!existingFields.ContainsKey(field.Id))
                        {
                            //get field by id
                            Field targetField = _targetClientContext.Web.AvailableFields.GetById(field.Id);

                            _targetClientContext.Load(targetField);
                            try
                            {
                                _targetClientContext.ExecuteQuery();
                            }
                            catch (ServerException)
                            {
                                WriteLogFull("Column '{0}' (id={1}) does not exist (by id)", field.Title, field.Id);
                                targetField = null;
                            }

                            //field id does not exist?
                            if (targetField == null)
                            {
                                targetField = _targetClientContext.Web.AvailableFields.GetByInternalNameOrTitle(field.Title);

                                _targetClientContext.Load(targetField);
                                try
                                {
                                    _targetClientContext.ExecuteQuery();
                                }
                                catch (ServerException)//field with such internalname/title does not exist
                                {
                                    targetField = null;
                                }

                                if (targetField != null)
                                {

                                    //Check if type and default value matches
                                    if (targetField.FieldTypeKind != (FieldType)field.FieldTypeKind ||
                                        targetField.DefaultValue != field.DefaultValue)
                                    {
                                        targetField = null;
                                        WriteLogFull("Column '{0}' (id={1}) already exists (by name) but column type or default value differs.", field.Title, field.Id);
                                    }
                                    else
                                    {
                                        WriteLogFull("Column '{0}' (id={1}) already exists (by name), using existing column", field.Title, field.Id);
                                    }
                                }
                            }
                            else
                            {
                                WriteLogFull("Column '{0}' (id={1}) already exists (by id). Using existing column.", field.Title, field.Id);
                            }

                            //Create missing field
                            if (targetField == null)
                            {
                                WriteLogFull("Creating column: {0}", field.Title);

                                // The created column is loaded after the add so it can be used for
                                // the field link.
                                targetField = _targetClientContext.Web.Fields.AddFieldAsXml(field.SchemaXml, false,
                                    AddFieldOptions.AddToNoContentType);

                                _targetClientContext.ExecuteQuery();
                                _targetClientContext.Load(targetField);
                                _targetClientContext.ExecuteQuery();
                                WriteLogFull("Column has been created: {0}", field.Title);
                            }

                            FieldLinkCreationInformation fieldLinkInfo = new FieldLinkCreationInformation();
                            fieldLinkInfo.Field = targetField;
                            parent.FieldLinks.Add(fieldLinkInfo);
                        }
                    }

                    // Update(false) saves this content type without pushing the change to content
                    // types derived from it.
                    parent.Update(false);
                    _targetClientContext.ExecuteQuery();

                    WriteLogFull("Content type columns have been created.");
                }
            }

            WriteLogFull("Content types were uploaded.");

            // parent is set on every loop pass, so this returns the target id of the last level
            // popped, the content type originally passed in.
            string id = (parent != null ? parent.Id.ToString() : contentType.Id);

            return id;
        }

        /// <summary>
        /// Replaces all per-import state. The content type and .xsn maps compare keys
        /// case-insensitively, so ids or file names that differ only by case share one entry.
        /// </summary>
        void Initialize()
        {
            UnavailableFields = new List<UnavailableField>();
            UnavailableLists = new List<Guid>();
            _detailedMessage = new StringBuilder();
            _embeddedContentTypes = new Dictionary<string, ApprovaActivityInfo>(StringComparer.OrdinalIgnoreCase);
            _renameXsn = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when an available field of the web has this id. Each call runs its own query, which
        /// also sends any requests still queued on the context.
        /// </summary>
        bool IsTargetSiteContainsField(Guid id)
        {
            var fields = _targetClientContext.Web.AvailableFields.Where(f => f.Id == id);
            var results = _targetClientContext.LoadQuery(fields);
            _targetClientContext.ExecuteQuery();

            return results.Count() > 0;
        }

        /// <summary>
        /// True when an available field matches the internal name, description, title, type and
        /// group exactly; only all five together count as the same column.
        /// </summary>
        bool IsTargetSiteContainsField(string name, string description, string displayName, string type, string fieldGroup)
        {
            var fields = _targetClientContext.Web.AvailableFields.Where(f =>
                            f.Group == fieldGroup &&
                            f.Description == description &&
                            f.InternalName == name &&
                            f.TypeAsString == type &&
                            f.Title == displayName);

            var results = _targetClientContext.LoadQuery(fields);
            _targetClientContext.ExecuteQuery();

            return results.Count() > 0;
        }

        /// <summary>
        /// Looks for a target workflow whose title equals newWorkflowName or whose folder has that
        /// name, and applies AlreadyExistsAction to it. Overwrite deletes the existing folder
        /// unless it has the same package id. Rename replaces newWorkflowName with a free suffixed
        /// name, which the caller then uses. Any other action throws
        /// WorkflowAlreadyExistsException.
        /// </summary>
        void TestIfWorkflowExists(Guid packageId, ref string newWorkflowName)
        {
            var currentWorkflowTitle = newWorkflowName;

            using (var conn = new WorkflowConnection())
            {
                conn.Connect(_targetClientContext);
                conn.Refresh();

                // Title and folder name are compared case-sensitively, and only the first match is
                // acted on.
                var wf = conn.WorkflowPackages.Where(X => X.Details.Title.Equals(currentWorkflowTitle)
                    || X.Details.FolderName == currentWorkflowTitle).FirstOrDefault();
                if (wf != null)
                {
                    switch (this.AlreadyExistsAction)
                    {
                        case AlreadyExistsAction.Overwrite:
                            WriteLogFull("Workflow already exists. Deleting existing workflow...");
                            // Importing a package over a workflow with the same package id is
                            // refused.
                            if (wf.Details.Id == packageId)
                            {
                                throw new Exception("Could not overwrite itself.");
                            }

                            wf.Folder.DeleteObject();
                            conn.Refresh();

                            WriteLogFull("Existing workflow has been deleted.");
                            break;
                        case AlreadyExistsAction.Rename:
                            WriteLogFull("Workflow already exists. Renaming...");
                            newWorkflowName = GetNewWorkflowNameWithSuffix(newWorkflowName, conn);
                            WriteLogFull("Workflow already exists. New workflow name: {0}", newWorkflowName);
                            break;
                        default:
                            WriteLogError("Error: workflow or workflow folder already exists.");
                            throw new WorkflowAlreadyExistsException(
                                string.Format(Resource.StrErrorWorkflowAlreadyExists, newWorkflowName, _targetClientContext.Web.Title));
                    }
                }
            }
        }

        /// <summary>
        /// Globally reusable workflows are accepted only on the root web of a site collection; this
        /// is decided by comparing the web id with the root web id.
        /// </summary>
        void ThrowIfGloballyResuableToSubsite(WorkflowPackage workflow)
        {
            if (workflow.Details.WorkflowType != WorkflowTemplateType.GloballyReusable) return;

            _targetClientContext.Load(_targetClientContext.Web);
            _targetClientContext.Load(_targetClientContext.Site);
            _targetClientContext.ExecuteQuery();

            // The root web is loaded in a second round trip, after Site itself.
            _targetClientContext.Load(_targetClientContext.Site.RootWeb);
            _targetClientContext.ExecuteQuery();

            if (_targetClientContext.Web.Id != _targetClientContext.Site.RootWeb.Id)
            {
                WriteLogError("Error: couldn't import globally reusable workflow to non top-level site");

                throw new Exception(Resource.StrErrorGloballyReusableSubsite);
            }
        }

        /// <summary>
        /// Rewrites wfconfig.xml for the target folder, lists and server version, creates the
        /// columns and content types it refers to, uploads it to targetFileUrl and returns its XML.
        /// URLs that start with the package's old folder prefix are moved to the new folder through
        /// UpdateUrl.
        /// </summary>
        string UpdateAndCopyWfconfig(XmlDocument doc, string targetFileUrl, WorkflowPackage package, Guid associationId,
            Guid tasksList, Guid workflowHistoryList, string newContentTypeId, string newWorkflowName)
        {
            WriteLogFull("Updating wfconfig.xml...");
            string targetFolderSiteRelativeUrl = HarePoint.WorkflowMigrator.Common.Helpers.ConvertToSiteRelativeUrl(_targetClientContext, _targetFolder.ServerRelativeUrl);
            if (!targetFolderSiteRelativeUrl.EndsWith("/"))
            {
                targetFolderSiteRelativeUrl += "/";
            }

            string oldPrefixUrl = package.Details.OldFolderSiteRelativeUrl;

            //Version
            string baseID = Guid.NewGuid().ToString("B").ToUpper();
            // Version becomes '{major}.0.0.{build}' of the server; for example 15.0.4569.1000
            // gives 15.0.0.4569. BaseID gets a fresh braced GUID, which is also used as the
            // generated form's base template id.
            doc.SetAttribute("/WorkflowConfig", "Version", string.Format("{0}.0.0.{1}", _targetClientContext.ServerVersion.Major, _targetClientContext.ServerVersion.Build));

            //Template
            var template = doc.SelectSingleNode("/WorkflowConfig/Template");
            template.SetAttribute("BaseID", baseID);

            if (!string.IsNullOrEmpty(newWorkflowName))
            {
                template.SetAttribute("Name", newWorkflowName);
            }

            // Reusable workflows point at the workflow list by site-relative URL, with the leading
            // '/' removed, and drop DocLibID. List workflows drop DocLibURL and name the list by
            // its braced id.
            if (package.Details.WorkflowType == WorkflowTemplateType.GloballyReusable ||
                package.Details.WorkflowType == WorkflowTemplateType.Reusable)
            {
                template.SetAttribute("DocLibID", null);
                template.SetAttribute("DocLibURL", HarePoint.WorkflowMigrator.Common.Helpers.ConvertToSiteRelativeUrl(_targetClientContext, 
                    _targetList.RootFolder.ServerRelativeUrl).TrimStart('/'));
            }
            else if (_targetList != null)
            {
                template.SetAttribute("DocLibURL", null);
                template.SetAttribute("DocLibID", _targetList.Id.ToString("B").ToUpper());
            }

            // Every version reference is reset to V1.0, to match the files just uploaded.
            template.SetAttribute("XomlVersion", "V1.0");
            if (template.Attributes["RulesVersion"] != null)
            {
                template.Attributes["RulesVersion"].Value = "V1.0";
            }
            if (template.Attributes["PreviewVersion"] != null)
            {
                template.Attributes["PreviewVersion"].Value = "V1.0";
            }

            // Each Href is moved to the new folder only when it begins with the old folder prefix.
            if (template.Attributes["XomlHref"] != null)
            {
                template.Attributes["XomlHref"].Value = UpdateUrl(oldPrefixUrl, targetFolderSiteRelativeUrl, template.Attributes["XomlHref"].Value);
            }
            if (template.Attributes["RulesHref"] != null)
            {
                template.Attributes["RulesHref"].Value = UpdateUrl(oldPrefixUrl, targetFolderSiteRelativeUrl, template.Attributes["RulesHref"].Value);
            }
            if (template.Attributes["PreviewHref"] != null)
            {
                template.Attributes["PreviewHref"].Value = UpdateUrl(oldPrefixUrl, targetFolderSiteRelativeUrl, template.Attributes["PreviewHref"].Value);
            }

            // From major version 15 on, the designer attributes below are added with defaults, but
            // only where GetAttribute returns null.
            if (_targetClientContext.ServerVersion.Major >= 15)//SP2013 onwards
            {
                if (template.GetAttribute("LastEditMode") == null)
                    template.SetAttribute("LastEditMode", "TextBased");
                if (template.GetAttribute("WFPlatformVersion") == null)
                    template.SetAttribute("WFPlatformVersion", "3.5");
                if (template.GetAttribute("SupportStageDesign") == null)
                    template.SetAttribute("SupportStageDesign", "false");
                if (template.GetAttribute("Draft") == null)
                    template.SetAttribute("Draft", "false");
            }

            // For reusable workflows the start options go on Template. StartManually is written as
            // true or false. For StartOnCreate and StartOnChange, true passes null and false
            // writes 'false'.
            if (package.Details.WorkflowType == WorkflowTemplateType.GloballyReusable ||
                package.Details.WorkflowType == WorkflowTemplateType.Reusable)
            {
                if (IsStartManually != null)
                {
                    template.SetAttribute("StartManually", IsStartManually.Value ? trueString : falseString);
                }
                if (IsStartOnCreate != null)
                {
                    template.SetAttribute("StartOnCreate", IsStartOnCreate.Value ? null : falseString);
                }
                if (IsStartOnChange != null)
                {
                    template.SetAttribute("StartOnChange", IsStartOnChange.Value ? null : falseString);
                }
            }

            WriteLogFull("Template node has been updated");

            //Association
            var association = doc.SelectSingleNode("/WorkflowConfig/Association");
            // ListID is replaced only if present. An empty task or history list id passes null for
            // that attribute.
            if (association != null)
            {
                if (association.Attributes["ListID"] != null)
                {
                    association.SetAttribute("ListID", associationId.ToString("B").ToUpper());
                }

                association.SetAttribute("TaskListID", (tasksList != Guid.Empty ? tasksList.ToString("B").ToUpper() : null));
                association.SetAttribute("HistoryListID", (workflowHistoryList != Guid.Empty ? workflowHistoryList.ToString("B").ToUpper() : null));

                // List workflows keep their start options on Association, written as true or
                // false.
                if (package.Details.WorkflowType != WorkflowTemplateType.GloballyReusable &&
                    package.Details.WorkflowType != WorkflowTemplateType.Reusable)
                {
                    if (IsStartManually != null)
                    {
                        association.SetAttribute("StartManually", IsStartManually.Value ? trueString : falseString);
                    }
                    if (IsStartOnCreate != null)
                    {
                        association.SetAttribute("StartOnCreate", IsStartOnCreate.Value ? trueString : falseString);
                    }
                    if (IsStartOnChange != null)
                    {
                        association.SetAttribute("StartOnChange", IsStartOnChange.Value ? trueString : falseString);
                    }
                }
                WriteLogFull("Association node has been updated");
            }

            bool isAssociationFormSameAsInitiation = false;//Form used both for initiation and association
            // Initiate Form
            // Check if use .aspx or .xsn
            // If use xsn, update path
            // if use .aspx, and file not exists, recreate file

            var nIinit_uri = doc.SelectSingleNode("/WorkflowConfig/MetaData/Instantiation_FormURI");
            var nAssoc_urn = doc.SelectSingleNode("/WorkflowConfig/MetaData/Association_FormURN");

            // Decided from the original values, before any URL is rewritten: true when
            // Instantiation_FormURI and Association_FormURN are both non-empty and equal ignoring
            // case.
            isAssociationFormSameAsInitiation = (nIinit_uri != null && nAssoc_urn != null &&
                !string.IsNullOrEmpty(nIinit_uri.InnerText) && !string.IsNullOrEmpty(nAssoc_urn.InnerText) &&
                nAssoc_urn.InnerText.Equals(nIinit_uri.InnerText, StringComparison.OrdinalIgnoreCase));

            var initiation = doc.SelectSingleNode("/WorkflowConfig/Initiation");
            // Three kinds of initiation URL are handled. A custom page outside _layouts/ is moved
            // to the new folder. The InfoPath host page IniWrkflIP.aspx leads to an update of the
            // .xsn metadata and may trigger a generated form. The shared form page for globally
            // reusable workflows gets its embedded path moved.
            if (initiation != null && initiation.Attributes["URL"] != null)
            {
                var url = initiation.Attributes["URL"].Value;
                if (!string.IsNullOrEmpty(url) && !url.StartsWith("_layouts/"))
                {
                    //Update form url
                    initiation.Attributes["URL"].Value = UpdateUrl(oldPrefixUrl, targetFolderSiteRelativeUrl, initiation.Attributes["URL"].Value);
                    WriteLogFull("New URL to .aspx initiation form was written");
                }
                else if (!string.IsNullOrEmpty(url) && url.Equals("_layouts/IniWrkflIP.aspx"))
                {

                    //Generate .aspx form if missing
                    var nmeta_init_form = doc.SelectSingleNode("/WorkflowConfig/MetaData/Instantiation_FormURI");
                    if (nmeta_init_form != null)
                    {
                        // Version is set to V1.0 in either case; RequiresGeneration is read only
                        // when Version was absent.
                        if (nmeta_init_form.Attributes["Version"] != null)
                        {
                            nmeta_init_form.SetAttribute("Version", "V1.0");
                        }
                        else
                        {
                            nmeta_init_form.SetAttribute("Version", "V1.0");
                            var gen = nmeta_init_form.GetAttribute("RequiresGeneration");
                            if (!string.IsNullOrEmpty(gen) && gen.Equals("true", StringComparison.InvariantCultureIgnoreCase))
                            {
                                WriteLogError("No initiation form. New .aspx form will be generated. [1]");
                                _generateAspx = true;
                                //remove RequiresGeneration to prevent from creation of URL=_layouts/IniWrkflIP.aspx in InfoPath 2010
                                nmeta_init_form.SetAttribute("RequiresGeneration", null);
                            }
                        }

                        // A single text child holds the .xsn path, which is moved to the new
                        // folder.
                        if (nmeta_init_form.InnerText != null && nmeta_init_form.ChildNodes.Count == 1)//Update xsn, sample: my.xsn
                        {
                            var globalTemplatePath = package.Details.WorkflowType == WorkflowTemplateType.GloballyReusable ? "" : "";

                            XmlText xsn_path = doc.CreateTextNode(globalTemplatePath + UpdateUrl(oldPrefixUrl, targetFolderSiteRelativeUrl, nmeta_init_form.InnerText));

                            nmeta_init_form.RemoveChild(nmeta_init_form.ChildNodes[0]);
                            nmeta_init_form.AppendChild(xsn_path);
                        }
                        WriteLogFull(".xsn parameters were updated");
                    }
                    else
                    {
                        WriteLogError("No initiation form. New .aspx form will be generated. [2]");
                        _generateAspx = true;
                    }


                    //Generate new form
                    if (_generateAspx)
                    {
                        // Runs when this method or an earlier .xsn publishing failure set
                        // _generateAspx. The generated form's URL loses its leading '/' and, for
                        // globally reusable workflows, is prefixed with
                        // '_layouts/sharedwfform.aspx?Form=~sitecollection/'.
                        WriteLogFull("Creating new .aspx initiation form...");

                        string result = GenerateAspxInitiationForm(package.Details, baseID, Guid.Empty.ToString("B").ToUpper(), doc);
                        var globalTemplatePath = package.Details.WorkflowType == WorkflowTemplateType.GloballyReusable ? "_layouts/sharedwfform.aspx?Form=~sitecollection/" : string.Empty;
                        initiation.SetAttribute("URL", globalTemplatePath + result.TrimStart('/'));

                        WriteLogFull("New .aspx initiation form has been uploaded. [1]");
                    }
                }
                else if (!string.IsNullOrEmpty(url) && url.StartsWith("_layouts/sharedwfform.aspx?Form=~sitecollection/"))
                {
                    // Example: the path 'Old/f.aspx' after the shared form prefix, with old prefix
                    // 'Old' and new prefix 'New', becomes 'New/f.aspx'. An unchanged path leaves
                    // the attribute alone.
                    var oldurl = url.Substring("_layouts/sharedwfform.aspx?Form=~sitecollection/".Length);
                    var newurl = UpdateUrl(oldPrefixUrl, targetFolderSiteRelativeUrl, oldurl);
                    if (newurl != oldurl)
                    {
                        initiation.SetAttribute("URL", "_layouts/sharedwfform.aspx?Form=~sitecollection/" + newurl);
                    }
                    WriteLogFull("Initiation form URL of globally reusable workflow was updated.");
                }

                //Test if action file exists. Recreate if missing.
                url = initiation.GetAttribute("URL");
                // The URL is read again after the branches above. A page outside _layouts/ that is
                // missing on the target is generated again. Errors from the existence check are
                // ignored and leave the URL as it is.
                if (url != null && !url.StartsWith("_layouts/"))
                {
                    WriteLogFull("Checking if .aspx initiation form exists...");

                    if (!string.IsNullOrEmpty(url))
                    {
                        try
                        {
                            if (!IsTargetFileExist(url))
                            {
                                WriteLogError("Initiation form does not exists at specified URL. New .aspx form will be generated. [3]");
                                string result = GenerateAspxInitiationForm(package.Details, baseID, Guid.Empty.ToString("B").ToUpper(), doc);
                                var globalTemplatePath = package.Details.WorkflowType == WorkflowTemplateType.GloballyReusable ? "_layouts/sharedwfform.aspx?Form=~sitecollection/" : string.Empty;
                                initiation.Attributes["URL"].Value = globalTemplatePath + result.TrimStart('/');

                                WriteLogFull("New .aspx initiation form has been uploaded. [4]");
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }
            // When both forms are the same, the association URN is set to the rewritten initiation
            // URI. Otherwise UpdateAssociationForm handles the association form on its own.
            if (isAssociationFormSameAsInitiation)
            {
                //x. AssoicationForm should be the same as InitiationForm. Keep the resulting URI the same as Initiation_FormURI, do not update it.
                WriteLogFull("Setting association form URI to the same value as initiation form URI.");
                doc.SelectSingleNode("/WorkflowConfig/MetaData/Association_FormURN").InnerText = doc.SelectSingleNode("/WorkflowConfig/MetaData/Instantiation_FormURI").InnerText;
            }
            else
            {
                //Update Association form url and recreate form if missing
                UpdateAssociationForm(doc, targetFolderSiteRelativeUrl, oldPrefixUrl);
            }

            //Embedded content types
            UpdateEmbeddedContentTypes(doc, targetFolderSiteRelativeUrl, oldPrefixUrl);

            //ContentType?
            if (template.Attributes["ContentTypeID"] != null)
            {
                // The content type id is replaced only if Template has one. A copied hierarchy is
                // used when IsCopyContentType is set, the package has a content type and no id was
                // given; otherwise the given id. With neither, the original id stays. Category
                // mirrors it as 'ContentType;' + id.
                WriteLogFull("Updating Content-Type ID...");
                //create new CT
                if (IsCopyContentType && package.ContentType != null && string.IsNullOrEmpty(newContentTypeId))
                {
                    string ctId = ImportContentType(package.ContentType);
                    template.SetAttribute("ContentTypeID", ctId);
                    template.SetAttribute("Category", "ContentType;" + ctId);
                }
                //use existing CT
                else if (!string.IsNullOrEmpty(newContentTypeId))
                {
                    template.SetAttribute("ContentTypeID", newContentTypeId);
                    template.SetAttribute("Category", "ContentType;" + newContentTypeId);
                }
                WriteLogFull("Content-Type ID has been updated");
            }

            //Association columns

            _targetClientContext.Load(_targetClientContext.Web.AvailableFields);
            _targetClientContext.ExecuteQuery();

            //create association columns defined in .STSM file
            WriteLogFull("Creating association columns...");
            // Association columns from the package are added only when no available field has
            // their id. The AddFieldAsXml calls are queued, and each later existence check and the
            // ExecuteQuery below send them to the server.
            foreach (WorkflowContentTypeField column in package.AssociationColumns)
            {
                if (!IsTargetSiteContainsField(column.Id))
                {
                    WriteLogFull(" - {0}", column.Title);
                    _targetClientContext.Web.Fields.AddFieldAsXml(column.SchemaXml, false, AddFieldOptions.AddToNoContentType);

                }
                else
                {
                    WriteLogFull(" - {0} - already exists", column.Title);
                }
            }

            _targetClientContext.ExecuteQuery();

            WriteLogFull("Association columns have been created");

            //create association columns defined in .XML file
            CreateAssociationColumnsFromXml(doc, package);

            WriteLogFull("Uploading configuration file...");

            //Upload wfconfig.xml file
            using (MemoryStream ms = new MemoryStream())
            {
                // The saved bytes are uploaded from position 0, and InnerXml is returned for
                // validation.
                doc.Save(ms);
                ms.Position = 0;
                HarePoint.WorkflowMigrator.Common.AuthorDll.PutDocument(_targetClientContext, targetFileUrl, ms);
                WriteLogFull("Configuration file has been uploaded");

                return doc.InnerXml;
            }
        }

        /// <summary>
        /// Checks a site-relative file URL by appending it to the web's server-relative URL; for
        /// example, web '/sites/a' and 'Workflows/F/InitiationForm.aspx' give
        /// '/sites/a/Workflows/F/InitiationForm.aspx'. Throws ArgumentNullException for null or
        /// empty input.
        /// </summary>
        bool IsTargetFileExist(string targetFile)
        {
            if (string.IsNullOrEmpty(targetFile))
            {
                throw new ArgumentNullException("targetFile");
            }

            try
            {
                WriteLogFull("Checking if file exists on the target site: " + targetFile);

                string relativeUrl = _targetClientContext.Web.ServerRelativeUrl;
                if (!relativeUrl.EndsWith("/", StringComparison.OrdinalIgnoreCase))
                {
                    relativeUrl += "/";
                }

                relativeUrl += targetFile.TrimStart('/');

                global::Microsoft.SharePoint.Client.File file = _targetClientContext.Web.GetFileByServerRelativeUrl(relativeUrl);
                _targetClientContext.Load(file);
                _targetClientContext.ExecuteQuery();
                return file.Exists;
            }
            catch (ServerException exc)
            {
                WriteLogError("Error: {0}, code {1}, {2}", exc.GetType().FullName, (uint)exc.ServerErrorCode, exc.Message);

                // This one server error code is reported as "not present"; any other
                // ServerException is logged and rethrown.
                if (exc.ServerErrorCode == -2147024894)
                {
                    return false;
                }
                
                throw;
            }
            catch (Exception ex)
            {
                WriteLogError("Error: {0}, {1}", ex.GetType().FullName, ex.Message);

                throw;
            }
        }

        /// <summary>
        /// Updates the .xoml for the target version and the approval content types, uploads it, and
        /// then checks that its custom actions and the lists and columns it looks up exist on the
        /// target. Missing items are only reported, in the detailed message, UnavailableLists and
        /// UnavailableFields; they do not stop the import.
        /// </summary>
        string UpdateAndCopyXoml(Stream streamSrc, string targetFileUrl, WorkflowPackage package, Guid associatedListId)
        {
            //Workaround for non seekable Stream for UpdateNamespace which uses XDocument.Load(Stream) and ReplaceApprovalTaskSettings which uses XmlDocument.Load(Stream)
            if (!streamSrc.CanSeek)
            {
                // UpdateNamespaceVersion seeks to 0 twice, so a non-seekable stream is first
                // copied into memory and the original is closed.
                MemoryStream mem = new MemoryStream();
                streamSrc.CopyTo(mem);
                streamSrc.Close();
                streamSrc = mem;
            }

            // This string holds the namespace-updated text before the XmlDocument edits below, and
            // it is the value returned at the end for validation.
            var contentChanged = UpdateNamespaceVersion(streamSrc);

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(contentChanged);

            // Both edits run on the document after the namespace update, whose xmlns values now
            // carry the target major version that their XPath prefixes use.
            ReplaceApprovalTaskSettings(doc);
            UpdateWorkflowDataField(doc);

            //upload modified content
            using (MemoryStream mem = new MemoryStream())
            {
                doc.Save(mem);
                mem.Position = 0;

                HarePoint.WorkflowMigrator.Common.AuthorDll.PutDocument(_targetClientContext, targetFileUrl, mem);
                WriteLogFull(".xoml has been uploaded.");
            }

            //Check if certain actions exists
            {
                //in the target site
                WorkflowActionCollection targetSiteWorkflowActions = new WorkflowActionCollection(_targetClientContext);
                
                // Target actions are keyed 'ClassName@AssemblyName', case-insensitively, with
                // duplicates kept once.
                Dictionary<string, int> existingActions = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
                foreach (WorkflowAction action in targetSiteWorkflowActions)
                {
                    string actionId = action.ClassName + "@" + action.AssemblyName;
                    if (!existingActions.ContainsKey(actionId))
                    {
                        existingActions.Add(actionId, 0);
                    }
                }

                targetSiteWorkflowActions = null;

                bool missing = false;

                //in the updated xoml
                WorkflowActionCollection actionCollection = new WorkflowActionCollection(doc);

                //Keep it to avoid duplicate warnings
                Dictionary<string /*class name*/, int> reportedList = new Dictionary<string, int>();

                foreach (WorkflowAction action in actionCollection)
                {
                    //ignore builtin actions
                    if (action.IsBuiltin)
                    {
                        continue;
                    }

                    // Built-in actions are not checked. The error heading goes into the detailed
                    // message once and each missing class name once, and a blank line then ends
                    // the block.
                    string actionId = action.ClassName + "@" + action.AssemblyName;
                    if (!existingActions.ContainsKey(actionId))
                    {
                        if (!missing)
                        {
                            WriteLogError(true, Resource.StrErrorTargetSiteNoAction);
                        }

                        if (!reportedList.ContainsKey(action.ClassName))
                        {
                            WriteLogError(true, action.ClassName);
                            reportedList.Add(action.ClassName, 0);
                        }

                        missing = true;
                    }
                }

                if (missing)
                {
                    WriteDetailedMessage(string.Empty);
                }
                else
                {
                    WriteLogFull(".xoml actions ok");
                }
            }

            //Check if certain fields exists
            //We allow the workflow to be exported even if the lookup field does not exist on the target site
            {
                Web web = _targetClientContext.Web;
                bool missing = false;

                WriteLog(LogLevel.FULL, "Checking lookup field actions...");

                XomlParser parser = new XomlParser();
                parser.Parse(doc);

                List<XomlField> fields = new List<XomlField>();

                fields.AddRange(parser.Fields);

                // Columns of named lists are always checked; fields of the current item only for
                // list workflows with an associated list.
                IEnumerable<XomlField> results = parser.Fields;

                //add current
                if (associatedListId != Guid.Empty && package.Details.WorkflowType == WorkflowTemplateType.List)
                {
                    results = results.Concat(parser.CurrentItemFields);
                }

                foreach (XomlField xomlField in results)
                {
                    // An empty parent list id means the current item's list. For non-list
                    // workflows the field is skipped; otherwise it is resolved to
                    // associatedListId.
                    Guid fieldListId = xomlField.ParentListId;
                    if (fieldListId == Guid.Empty)
                    {
                        if (package.Details.WorkflowType != WorkflowTemplateType.List)
                        {
                            continue;
                        }
                        fieldListId = associatedListId;
                    }

                    // A list that cannot be loaded is recorded once in UnavailableLists and logged
                    // with the package's title for it, and its fields are not checked.
                    List list = web.Lists.GetById(fieldListId);
                    _targetClientContext.Load(list);

                    try
                    {
                        _targetClientContext.ExecuteQuery();
                    }
                    catch (ServerException exc)
                    {
                        string listTitle = string.Empty;
                        package.Lists.TryGetValue(fieldListId, out listTitle);

                        if (!UnavailableLists.Contains(fieldListId))
                        {
                            UnavailableLists.Add(fieldListId);
                        }

                        WriteLogError("Warning: could not find list '{0}' (id={1}) on the target site '{2}', {3}", listTitle, fieldListId.ToString(), web.Title, exc.Message);
                        missing = true;
                        continue;
                    }

                    Field field = list.Fields.GetByInternalNameOrTitle(xomlField.InternalName);
                    _targetClientContext.Load(field);

                    try
                    {
                        _targetClientContext.ExecuteQuery();
                    }
                    catch (ServerException exc)
                    {
                        string listTitle = list.Title;
                        string text = string.Empty;
                        // The package's field title is looked up with the workflow's original
                        // associated list id when the field names no list.
                        Guid parentListId = (xomlField.ParentListId == Guid.Empty ? package.Details.AssociatedListId : xomlField.ParentListId);
                        XomlField newXomlField = new XomlField(xomlField.InternalName, parentListId);
                        if (package.Fields.ContainsKey(newXomlField))
                        {
                            package.Fields.TryGetValue(newXomlField, out text);
                        }

                        WriteLogError(
                            "Warning: could not find list column with internal name '{0}' in the list '{1}' (id={2}) on the target site '{3}', {4}",
                            xomlField.InternalName, listTitle, xomlField.ParentListId.ToString(), web.Title, exc.Message);
                        missing = true;

                        UnavailableField field2 = new UnavailableField() 
                        {
                             InternalName = xomlField.InternalName, 
                             ParentListId = fieldListId,
                             ParentListTitle = listTitle,
                             Title = text
                        };

                        // Contains uses the field's equality, so a field already recorded for the
                        // same list id and internal name is not added again.
                        if (!UnavailableFields.Contains(field2))
                        {
                            UnavailableFields.Add(field2);
                        }
                    }
                }

                if (!missing)
                {
                    WriteLogFull("Lookup field actions ok");
                }
                else
                {
                    package.Fields.ContainsKey(string.Empty, Guid.Empty);
                }

            }


            return contentChanged;
        }

        /// <summary>
        /// Updates the old namespace version numbers to the target ones
        /// Eg. clr-namespace:Microsoft.SharePoint.WorkflowActions;Assembly=Microsoft.SharePoint.WorkflowActions, Version=12.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c
        /// to
        /// clr-namespace:Microsoft.SharePoint.WorkflowActions;Assembly=Microsoft.SharePoint.WorkflowActions, Version=14.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c
        /// </summary>
        string UpdateNamespaceVersion(Stream streamSrc)
        {
            streamSrc.Position = 0;
            XDocument root;
            // CloseInput=false keeps the stream open so the raw text can be read again below; that
            // second reader closes it.
            using (XmlReader xr = XmlReader.Create(streamSrc, new XmlReaderSettings() { CloseInput = false }))
            {
                root = XDocument.Load(xr);
            }

            streamSrc.Position = 0;
            string xoml = string.Empty;

            using (StreamReader reader = new StreamReader(streamSrc))
            {
                xoml = reader.ReadToEnd();
            }
            
            //v 12->14, 14->15
            string[] wfNamespaces = new string[] 
            {
                string.Format("clr-namespace:Microsoft.SharePoint.WorkflowActions;Assembly=Microsoft.SharePoint.WorkflowActions, Version={0}.0.0.0, Culture=neutral, PublicKeyToken=null", _targetClientContext.ServerVersion.Major),
                string.Format("clr-namespace:Microsoft.SharePoint.WorkflowActions.WithKey;Assembly=Microsoft.SharePoint.WorkflowActions, Version={0}.0.0.0, Culture=neutral, PublicKeyToken=null", _targetClientContext.ServerVersion.Major),
                string.Format("clr-namespace:Microsoft.Office.Workflow.Actions;Assembly=Microsoft.Office.Workflow.Actions, Version={0}.0.0.0, Culture=neutral, PublicKeyToken=null", _targetClientContext.ServerVersion.Major)
            };

            // For each target namespace, it finds the root xmlns declaration with the same
            // 'clr-namespace:…' part before ';' but a different full value. That declaration's
            // text form (prefix, '=' and quoted value) is mapped to the same prefix with the
            // target value. The raw text is then rewritten by string replacement, so formatting
            // elsewhere is kept.
            Dictionary<string, string> nsList = new Dictionary<string, string>();
            foreach (string ns in wfNamespaces)
            {
                string prefix = ns.Split(';')[0];
                IEnumerable<XAttribute> values = root.Root.Attributes().Where(attr =>
                {
                    if (attr.Name.Namespace == XNamespace.Xmlns)
                    {
                        if (prefix.Equals(attr.Value.Split(';')[0], StringComparison.OrdinalIgnoreCase))
                        {
                            if (!ns.Equals(attr.Value, StringComparison.OrdinalIgnoreCase))
                            {
                                return true;
                            }
                        }
                    }
                    return false;
                });

                XAttribute xatr = values.FirstOrDefault();
                if (xatr != null)
                {
                    string key = xatr.ToString();
                    string value = @"xmlns:" + xatr.Name.LocalName + "=\"" + ns + "\"";
                    if (!nsList.ContainsKey(key))
                    {
                        nsList.Add(key, value);
                    }
                }
            }

            if (nsList.Count > 0)
            {
                foreach (var pair in nsList)
                {
                    xoml = xoml.Replace(pair.Key, pair.Value);

                    WriteLogFull("Namespace replaced, old={0}, new={1}", pair.Key, pair.Value);
                }
            }

            return xoml;
        }

        /// <summary>
        /// Replaces the old Microsoft.SharePoint.WorkflowActions.WorkflowDataField xml type definition 
        /// with the Field on the target site, eg. from
        ///<ns0:WorkflowDataField x:Name="Fld_1e293751" Type="Microsoft.SharePoint, Version=12.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c;Microsoft.SharePoint.SPFieldText" />
        ///to
        ///<ns0:WorkflowDataField x:Name="Fld_1e293751" Type="Microsoft.SharePoint, Version=14.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c;Microsoft.SharePoint.SPFieldText" />
        /// </summary>
        void UpdateWorkflowDataField(XmlDocument doc)
        {
            int targetMajor = _targetClientContext.ServerVersion.Major;

            XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(doc.NameTable);
            xmlNamespaceManager.AddNamespace("ns0", string.Format("clr-namespace:Microsoft.SharePoint.WorkflowActions;Assembly=Microsoft.SharePoint.WorkflowActions, Version={0}.0.0.0, Culture=neutral, PublicKeyToken=null", targetMajor));
            xmlNamespaceManager.AddNamespace("ns1", string.Format("clr-namespace:Microsoft.Office.Workflow.Actions;Assembly=Microsoft.Office.Workflow.Actions, Version={0}.0.0.0, Culture=neutral, PublicKeyToken=null", targetMajor));

            string[] wfDataFieldType = new string[]
            {
                "Microsoft.SharePoint, Version={0}.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c"
            };

            // Only WorkflowDataField nodes under the root RootWorkflowActivityWithData are
            // changed. The ns0 prefix matches because UpdateNamespaceVersion has already set the
            // target version.
            var nodes = doc.SelectNodes("/ns0:RootWorkflowActivityWithData/ns0:RootWorkflowActivityWithData.WorkflowFields/ns0:WorkflowDataField", xmlNamespaceManager);
            string type;
            foreach (XmlNode node in nodes)
            {
                type = node.GetAttribute("Type");
                if (!string.IsNullOrEmpty(type))
                {
                    foreach (string dataFieldIdentityRegEx in wfDataFieldType)
                    {
                        // The pattern is the Microsoft.SharePoint identity with \d\d as its
                        // version and its dots unescaped. Any two-digit major, such as 12 or 14,
                        // becomes the target major, and the rest of the Type text is kept.
                        type = System.Text.RegularExpressions.Regex.Replace(type, string.Format(dataFieldIdentityRegEx, @"\d\d"), string.Format(dataFieldIdentityRegEx, targetMajor));
                    }
                    node.SetAttribute("Type", type);
                }
            }
        }

        /// <summary>
        /// Target name (unescaped) and id recorded for an approval content type, keyed by its
        /// original id.
        /// </summary>
        class ApprovaActivityInfo
        {
            public string ContentTypeId
            {
                get;
                set;
            }

            public string Name
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Points Office workflow actions at the recreated approval content types. Any ns1 element
        /// whose ContentTypeId equals an original id, and that has a TaskProcessName, gets the new
        /// name and id.
        /// </summary>
        void ReplaceApprovalTaskSettings(XmlDocument doc)
        {
            int targetMajor = _targetClientContext.ServerVersion.Major;

            XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(doc.NameTable);
            xmlNamespaceManager.AddNamespace("ns0", string.Format("clr-namespace:Microsoft.SharePoint.WorkflowActions;Assembly=Microsoft.SharePoint.WorkflowActions, Version={0}.0.0.0, Culture=neutral, PublicKeyToken=null", targetMajor));
            xmlNamespaceManager.AddNamespace("ns1", string.Format("clr-namespace:Microsoft.Office.Workflow.Actions;Assembly=Microsoft.Office.Workflow.Actions, Version={0}.0.0.0, Culture=neutral, PublicKeyToken=null", targetMajor));

            foreach (var pair in _embeddedContentTypes)
            {
                // The original id is inserted between single quotes in the XPath.
                foreach (XmlNode node in doc.SelectNodes(string.Format("//ns1:*[@ContentTypeId='{0}']", pair.Key), xmlNamespaceManager))
                {
                    string oldTaskProcessName = node.GetAttribute("TaskProcessName");
                    string oldContentTypeId = node.GetAttribute("ContentTypeId");

                    if (!string.IsNullOrEmpty(oldTaskProcessName))
                    {
                        var taskProcessName = pair.Value;

                        node.SetAttribute("TaskProcessName", taskProcessName.Name);
                        node.SetAttribute("ContentTypeId", taskProcessName.ContentTypeId);

                        WriteLogFull("Content type name={0}, id={1} was replaced with name={2}, id={3}",
                            oldTaskProcessName, oldContentTypeId, taskProcessName.Name, taskProcessName.ContentTypeId);
                    }
                }
            }
        }


        /// <summary>
        /// Updates each ContentType entry under /WorkflowConfig/ContentTypes. Name and id come from
        /// _embeddedContentTypes when mapped, WorkflowForm is moved to the new folder and renamed
        /// through _renameXsn, and WorkflowFormVersion is set to V1.0 on every entry.
        /// </summary>
        void UpdateEmbeddedContentTypes(XmlDocument doc, string targetFolderSiteRelativeUrl, string oldPrefixUrl)
        {
            WriteLogFull("Updating content types.");

            XmlNode ctParent = doc.SelectSingleNode("/WorkflowConfig/ContentTypes");

            if (ctParent == null)
            {
                return;
            }

            foreach (XmlNode ct in ctParent.ChildNodes)
            {
                if (ct.Name == "ContentType")
                {
                    var originalId = ct.GetAttribute("ContentTypeID");
                    WriteLogFull("Content type name='{0}', id={1} ", ct.GetAttribute("Name"), originalId);

                    ApprovaActivityInfo targetCtId;

                    //match exists
                    if (_embeddedContentTypes.TryGetValue(originalId, out targetCtId))
                    {
                        ct.SetAttribute("Name", StringUtils.EscapeSharePointString(targetCtId.Name));
                        ct.SetAttribute("ContentTypeID", targetCtId.ContentTypeId);
                        WriteLogFull("  Content type was updated from cache.");
                    }
                    else
                    {
                        WriteLogFull("  Could not find the content type in cache.");
                    }

                    var ct_form = ct.GetAttribute("WorkflowForm");
                    if (!string.IsNullOrEmpty(ct_form))
                    {
                        string fixedFormUrl = UpdateUrl(oldPrefixUrl, targetFolderSiteRelativeUrl, ct_form);
                        
                        try
                        {
                            // Only the file name is looked up. For example, '…/Old/Task.xsn' with
                            // the map entry Task.xsn to 'Task 2.xsn' becomes '…/New/Task 2.xsn';
                            // with no entry, the moved URL stays.
                            string formName = System.IO.Path.GetFileName(fixedFormUrl);
                            if (_renameXsn.TryGetValue(formName, out formName))
                            {
                                int sep = fixedFormUrl.LastIndexOf('/');
                                if (sep >= 0)
                                {
                                    fixedFormUrl = fixedFormUrl.Substring(0, sep + 1) + formName;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An error here keeps the moved URL without the rename.
                            WriteLogFull("Error updating form url, " + ex.ToString());
                            //ignore
                        }

                        ct.SetAttribute("WorkflowForm", fixedFormUrl);
                    }

                    ct.SetAttribute("WorkflowFormVersion", "V1.0");
                }
            }

            WriteLogFull("Finished updating content types.");
        }

        /// <summary>
        /// Handles Template's AssociationURL. A page outside _layouts/ is moved to the new folder.
        /// For the InfoPath host CstWrkflIP.aspx, in any case, the Association_FormURN metadata is
        /// updated. No association .aspx is generated; when _generateAspx is set, a message saying
        /// so goes to the detailed message.
        /// </summary>
        void UpdateAssociationForm(XmlDocument doc, string targetFolderSiteRelativeUrl, string oldPrefixUrl)
        {
            var template = doc.SelectSingleNode("/WorkflowConfig/Template");
            if (template == null)
            {
                return;
            }

            var assoc_form = template.GetAttribute("AssociationURL");
            if (string.IsNullOrEmpty(assoc_form))
            {
                return;
            }

            WriteLogFull("Updating workflow association form settings.");
            if (!assoc_form.StartsWith("_layouts/"))
            {
                template.SetAttribute("AssociationURL", UpdateUrl(oldPrefixUrl, targetFolderSiteRelativeUrl, assoc_form));
                WriteLogFull("New URL to .aspx association form was written");
                return;
            }

            if (!string.IsNullOrEmpty(assoc_form) && assoc_form.Equals("_layouts/CstWrkflIP.aspx", StringComparison.OrdinalIgnoreCase))
            {
                //Generate .aspx form if missing
                var nmeta_init_form = doc.SelectSingleNode("/WorkflowConfig/MetaData/Association_FormURN");
                if (nmeta_init_form != null)
                {
                    // As for the initiation form, Version becomes V1.0, and RequiresGeneration is
                    // examined only when Version was missing.
                    if (nmeta_init_form.Attributes["Version"] != null)
                    {
                        nmeta_init_form.SetAttribute("Version", "V1.0");
                    }
                    else
                    {
                        nmeta_init_form.SetAttribute("Version", "V1.0");
                        var gen = nmeta_init_form.GetAttribute("RequiresGeneration");
                        if (!string.IsNullOrEmpty(gen) && gen.Equals("true", StringComparison.InvariantCultureIgnoreCase))
                        {
                            WriteLogError("No association form. New .aspx form will be generated. [1]");
                            _generateAspx = true;
                            //remove RequiresGeneration to prevent from creation of URL=_layouts/IniWrkflIP.aspx in InfoPath 2010
                            nmeta_init_form.SetAttribute("RequiresGeneration", null);
                        }
                    }

                    if (nmeta_init_form.InnerText != null && nmeta_init_form.ChildNodes.Count == 1)//Update xsn, sample: my.xsn
                    {
                        XmlText xsn_path = doc.CreateTextNode(UpdateUrl(oldPrefixUrl, targetFolderSiteRelativeUrl, nmeta_init_form.InnerText));

                        nmeta_init_form.RemoveChild(nmeta_init_form.ChildNodes[0]);
                        nmeta_init_form.AppendChild(xsn_path);
                    }
                    WriteLogFull(".xsn parameters were updated");
                }
                else
                {
                    WriteLogError("No association form. New .aspx form will be generated. [2]");
                    _generateAspx = true;
                }

                //Test if action file exists. Recreate if missing.
                assoc_form = template.GetAttribute("AssociationURL");
                if (!string.IsNullOrEmpty(assoc_form) && !assoc_form.StartsWith("_layouts/", StringComparison.OrdinalIgnoreCase))
                {
                    WriteLogFull("Checking if .aspx association form exists...");

                    if (!string.IsNullOrEmpty(assoc_form))
                    {
                        try
                        {
                            if (!IsTargetFileExist(assoc_form))
                            {
                                WriteLogFull("Association form does not exist.");
                                _generateAspx = true;
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }
                }

                // _generateAspx may also have been set by the initiation form handling or by .xsn
                // publishing.
                if (_generateAspx)
                {
                    WriteLogError(true, "Could not generate .aspx association form.");
                }

            }
        }

        /// <summary>
        /// Uploads an InfoPath form template to targetFileUrl and browser-enables it. When
        /// manifest.xsf has a non-empty relativeUrlBase, that value is pointed at the form's new
        /// absolute URL and the cabinet is repacked from temp files; otherwise the original bytes
        /// are uploaded. If Forms Services is missing, _generateAspx is set instead of failing.
        /// </summary>
        void UpdateAndCopyXsn(Stream sourceStream, string targetFileUrl)
        {
            Stream srcStream = sourceStream;
            string relativeSiteFolder;

            {
                string path = _targetClientContext.Url;
                Uri uri = new Uri(_targetClientContext.Url);
                if (uri.AbsolutePath == "/")
                {
                    relativeSiteFolder = uri.AbsoluteUri;
                }
                else
                {
                    int pos = uri.AbsoluteUri.LastIndexOf(uri.AbsolutePath);
                    if (pos > 0)
                    {
                        relativeSiteFolder = uri.AbsoluteUri.Substring(0, pos);
                    }
                    else
                    {
                        relativeSiteFolder = uri.AbsoluteUri;
                    }
                }
            }

            relativeSiteFolder = relativeSiteFolder.TrimEnd('/');
            //X. Read the body part of .xsn in the folder on dst site
            string updatedXsnUrlForBase = relativeSiteFolder + "/" + targetFileUrl.TrimStart('/');

            WriteLogFull("Unpacking InfoPath form...");

            bool contentUpdated = false;

            List<UnpackedEntry> unpackedFiles = new List<UnpackedEntry>();

            try
            {
                using (CabEngine eng = new CabEngine())
                {
                    // Each cabinet entry is unpacked to its own temp file and remembered, so the
                    // finally block can delete them all, the repacked file included.
                    foreach (string fileName in eng.GetFiles(sourceStream))
                    {
                        //X. Save file from .xsn to the disk

                        if (fileName.Equals("manifest.xsf"))
                        {
                            // The entry name must equal 'manifest.xsf' exactly, case included.
                            WriteLogFull("Modifying manifest..");
                            //x. If file = .xsf, update embedded relativeUrlBase attribute referring to the site it was generated

                            XmlDocument xsfdoc = new XmlDocument();
                            xsfdoc.XmlResolver = null;
                            // Whitespace is preserved on load and save, so the rewritten manifest
                            // differs only in the changed attribute.
                            xsfdoc.PreserveWhitespace = true;
                            xsfdoc.Load(eng.Unpack(sourceStream, fileName));
                            XmlNamespaceManager ns = new XmlNamespaceManager(xsfdoc.NameTable);
                            ns.AddNamespace("xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
                            ns.AddNamespace("xsf2", "http://schemas.microsoft.com/office/infopath/2006/solutionDefinition/extensions");
                            ns.AddNamespace("xsf3", "http://schemas.microsoft.com/office/infopath/2009/solutionDefinition/extensions");

                            xsfdoc.CreateNavigator();
                            XmlNode baseUrlNode = xsfdoc.SelectSingleNode(@"/xsf:xDocumentClass/xsf:extensions/xsf:extension[@name='SolutionDefinitionExtensions']/xsf3:solutionDefinition/xsf3:baseUrl", ns);
                            if (baseUrlNode != null && !string.IsNullOrEmpty(baseUrlNode.GetAttribute("relativeUrlBase")))
                            {
                                baseUrlNode.SetAttribute("relativeUrlBase", updatedXsnUrlForBase);

                                contentUpdated = true;
                            }

                            string unpackedPath = Path.GetTempFileName();
                            unpackedFiles.Add(new UnpackedEntry()
                            {
                                FullPath = unpackedPath,
                                FileName = fileName
                            });
                            using (FileStream file = new FileStream(unpackedPath, FileMode.Create))
                            {
                                xsfdoc.PreserveWhitespace = true;
                                xsfdoc.Save(file);
                            }
                        }
                        else
                        {
                            string unpackedPath = Path.GetTempFileName();
                            unpackedFiles.Add(new UnpackedEntry()
                            {
                                FullPath = unpackedPath,
                                FileName = fileName
                            });

                            using (FileStream file = new FileStream(unpackedPath, FileMode.Create))
                            using (Stream fileStream = eng.Unpack(sourceStream, fileName))
                                fileStream.CopyTo(file);
                        }
                    }

                    if (contentUpdated)
                    {
                        WriteLogFull("Compressing InfoPath form...");
                        string packedPath = Path.GetTempFileName();

                        //x. save it to a new .xsn
                        CabInfo cab = new CabInfo(packedPath);
                        // Repacking keeps each entry's original name inside the cabinet while
                        // reading from its temp path.
                        cab.PackFiles(null, new List<string>(unpackedFiles.Select((f) => { return f.FullPath; })), new List<string>(unpackedFiles.Select((f) => { return f.FileName; })));

                        unpackedFiles.Add(new UnpackedEntry() { FullPath = packedPath });
                        // srcStream now reads the repacked file. Otherwise it is the original
                        // stream, rewound below, which must therefore be seekable.
                        srcStream = new FileStream(packedPath, FileMode.Open);
                    }

                    WriteLogFull("Uploading form...");

                    //X.Upload to the destination site        
                    MetaInfoDictionary metaInfo = new MetaInfoDictionary();
                    {
                        // Fixed document metadata sent with the upload; the values are passed as
                        // they stand.
                        metaInfo.Add("ContentTypeId;SW", "0x01010700EE045CDAB2C6EE41986830B48D74431D");
                        metaInfo.Add("vti_parserversion;SR", "14.0.0.6029");
                        metaInfo.Add("vti_privatelistexempt;BW", "true");
                        metaInfo.Add("vti_contentversionisdirty;BW", "false");
                        metaInfo.Add("vti_candeleteversion;BW", "true");
                        metaInfo.Add("vti_sourcecontrolcookie;SW", "fp_internal");
                        metaInfo.Add("vti_sourcecontrolversion;SW", "V1.0");
                        metaInfo.Add("ipfs_streamhash;SW", "");
                        metaInfo.Add("ContentType;SW", "Form");
                        metaInfo.Add("vti_folderitemcount;IW", "0");
                        metaInfo.Add("vti_docstoretype;IW", "0");
                        metaInfo.Add("vti_level;IW", "1");
                        metaInfo.Add("vti_metainfoversion;IW", "2");
                        metaInfo.Add("vti_foldersubfolderitemcount;IW", "0");
                        metaInfo.Add("vti_docstoreversion;IW", "2");

                        srcStream.Position = 0;
                        HarePoint.WorkflowMigrator.Common.AuthorDll.PutDocument(_targetClientContext, targetFileUrl, srcStream, metaInfo);

                        WriteLogFull("InfoPath form has been uploaded");

                        // Only the repacked file stream is closed here, so its temp file can be
                        // deleted; the original stream is closed by the caller's using block.
                        if (srcStream is FileStream)
                        {
                            srcStream.Close();
                        }
                    }
                }
            }
            finally
            {
                foreach (UnpackedEntry entry in unpackedFiles)
                {
                    System.IO.File.Delete(entry.FullPath);
                }
            }

            WriteLogFull("Publishing InfoPath form...");

            using (HarePoint.WorkflowManagement.FormsServices.FormsServicesWebService farm = new HarePoint.WorkflowManagement.FormsServices.FormsServicesWebService())
            {
                Helpers.InitializeWebServiceProxy(farm, "/_vti_bin/FormsServices.asmx", _targetClientContext);

                try
                {
                    // The form is enabled by its absolute URL.
                    var response = farm.BrowserEnableUserFormTemplate(updatedXsnUrlForBase);
                    WriteLogFull("PublishForm response: " + response);
                }
                catch (System.Web.Services.Protocols.SoapException)
                {
                    // A SOAP fault counts as a missing forms feature only when that feature is
                    // disabled on the target; otherwise it is rethrown.
                    if (!Helpers.IsFeatureEnabled(_targetClientContext, Helpers.XsdFeatureId))
                    {
                        WriteLogError("Warning, InfoPath forms feature is not enabled on the target site. New .aspx form will be generated. [1]");
                        _generateAspx = true;
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (WebException exc)
                {
                    // Only an HTTP 404 from the service switches to a generated form; every other
                    // web failure is rethrown.
                    if (exc.Status == WebExceptionStatus.ProtocolError)
                    {
                        if (exc.Response != null && exc.Response is HttpWebResponse)
                        {
                            var resp = exc.Response as HttpWebResponse;

                            if (resp.StatusCode == HttpStatusCode.NotFound)
                            {
                                WriteLogError("Warning, InfoPath forms feature is not enabled on the target site. New .aspx form will be generated. [2]");
                                _generateAspx = true;
                            }
                            else
                            {
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Moves a URL from the old folder prefix to the new one, comparing URL-decoded forms
        /// without a leading '/'. Trace: old 'Workflows/Old', new '/Workflows/New/', url
        /// '/Workflows/Old/a.xsn' gives 'Workflows/Old/a.xsn', which starts with 'Workflows/Old/'.
        /// It becomes 'Workflows/New/a.xsn', and the leading '/' is restored. A URL that does not
        /// match, or an empty prefix, returns url untouched.
        /// </summary>
        string UpdateUrl(string oldPrefix, string newPrefix, string url)
        {
            if (string.IsNullOrEmpty(newPrefix) || string.IsNullOrEmpty(oldPrefix))
            {
                return url;
            }

            newPrefix = HttpUtility.UrlDecode(newPrefix).TrimStart('/');
            oldPrefix = HttpUtility.UrlDecode(oldPrefix).TrimStart('/');
            if (!oldPrefix.EndsWith("/"))
            {
                oldPrefix += "/";
            }
            if (!newPrefix.EndsWith("/"))
            {
                newPrefix += "/";
            }

            // A rewritten URL comes back decoded, so '%20' in the input becomes a space.
            string toUpdate = HttpUtility.UrlDecode(url).TrimStart('/');
            if (toUpdate.StartsWith(oldPrefix))
            {
                toUpdate = newPrefix + toUpdate.Substring(oldPrefix.Length);
                if (url.StartsWith("/") && !toUpdate.StartsWith("/"))
                {
                    toUpdate = "/" + toUpdate;
                }
                return toUpdate;
            }

            return url;
        }

        /// <summary>
        /// Sends the .xoml, rules and configuration to WebPartPages.asmx for validation, and then,
        /// when isPublish is true, associates the uploaded wfconfig.xml. Any failure is logged and
        /// rethrown as WorkflowPublishException, whose message is the resource text plus the
        /// original message.
        /// </summary>
        void ValidateAndPublish(string xomlContent, string rulesContent, string wfconfigContent, string wfconfigSiteRelativeUrl, bool isPublish)
        {


            try
            {
                using (WebPartPages.WebPartPagesWebService farm = new WebPartPages.WebPartPagesWebService())
                {
                    Helpers.InitializeWebServiceProxy(farm, "/_vti_bin/WebPartPages.asmx", _targetClientContext);

                    WriteLogFull("Validating workflow...");

                    string response;
                    // Only one importer in the process makes the validation call at a time.
                    lock (validateSyncRoot)         // Fix for concurrent call problem
                    {
                        response = farm.ValidateWorkflowMarkupAndCreateSupportObjects(xomlContent, rulesContent, wfconfigContent, "2");
                        WriteLogFull("ValidateWorkflow response: {0}", response);

                        XmlDocument xml = new XmlDocument();
                        xml.LoadXml(response);
                        // A CompilerError with Text aborts with that compiler text. Any other
                        // response whose first node is named Error aborts with a generic message.
                        XmlNode errorNode = xml.SelectSingleNode("/Error/CompilerError");
                        //Compiler error
                        if (errorNode != null && errorNode.Attributes["Text"] != null)
                        {
                            throw new Exception(errorNode.Attributes["Text"].Value);
                        }

                        if (xml.FirstChild.Name == "Error")
                        {
                            throw new Exception("Could not publish workflow.");
                        }
                    }

                    if (isPublish)
                    {
                        WriteLogFull("Publishing workflow...");

                        lock (publishSyncRoot)      // locked so we can improve stability
                        {
                            // The configuration's site-relative URL is passed without its leading
                            // '/'.
                            response = farm.AssociateWorkflowMarkup(wfconfigSiteRelativeUrl.TrimStart('/'), "V1.0");
                            WriteLogFull("AssociateWorkflow response: {0}", response);

                            XmlDocument xml = new XmlDocument();
                            xml.LoadXml(response);
                            if (xml.FirstChild.Name == "Error")
                            {
                                throw new Exception("Could not publish workflow.");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLogError("Error: could not publish workflow, {0}, {1}", ex.GetType().FullName, ex.Message);
                WriteLogError(ex.StackTrace);

                WorkflowPublishException exc = new WorkflowPublishException(Resource.StrWorkflowPublishError + " " + ex.Message, ex);
                throw exc;
            }
        }

        /// <summary>
        /// Each of the plain logging overloads writes only when LogFile is set.
        /// </summary>
        void WriteLog(LogLevel logLevel, string format, params object[] args)
        {
            if (LogFile != null)
            {
                LogFile.Write(logLevel, format, args);
            }
        }

        void WriteLog(LogLevel logLevel, string message)
        {
            if (LogFile != null)
            {
                LogFile.Write(logLevel, message);
            }
        }

        void WriteLogError(string format, params object[] args)
        {
            if (LogFile != null)
            {
                LogFile.Write(LogLevel.ERROR, format, args);
            }
        }

        void WriteLogError(string msg)
        {
            if (LogFile != null)
            {
                LogFile.Write(LogLevel.ERROR, msg);
            }
        }

        void WriteLogFull(string format, params object[] args)
        {
            if (LogFile != null)
            {
                LogFile.Write(LogLevel.FULL, format, args);
            }
        }

        void WriteLogFull(string msg)
        {
            if (LogFile != null)
            {
                LogFile.Write(LogLevel.FULL, msg);
            }
        }

        /// <summary>
        /// The overloads taking a bool also append to the detailed message when it is true, whether
        /// or not LogFile is set.
        /// </summary>
        void WriteLogError(bool addToDetailedMessage, string format, params object[] args)
        {
            if (LogFile != null)
            {
                LogFile.Write(LogLevel.ERROR, format, args);
            }

            if (addToDetailedMessage)
            {
                WriteDetailedMessage(format, args);
            }
        }

        void WriteLogError(bool addToDetailedMessage, string msg)
        {
            if (LogFile != null)
            {
                LogFile.Write(LogLevel.ERROR, msg);
            }

            if (addToDetailedMessage)
            {
                WriteDetailedMessage(msg);
            }
        }

        void WriteLogFull(bool addToDetailedMessage, string format, params object[] args)
        {
            if (LogFile != null)
            {
                LogFile.Write(LogLevel.FULL, format, args);
            }

            if (addToDetailedMessage)
            {
                WriteDetailedMessage(format, args);
            }
        }

        void WriteLogFull(bool addToDetailedMessage, string msg)
        {
            if (LogFile != null)
            {
                LogFile.Write(LogLevel.FULL, msg);
            }

            if (addToDetailedMessage)
            {
                WriteDetailedMessage(msg);
            }
        }

        void WriteDetailedMessage(string msg)
        {
            _detailedMessage.Append(msg);
            _detailedMessage.AppendLine();
        }

        /// <summary>
        /// Uses AppendFormat, so braces in format must be escaped; the msg overload appends its
        /// text as it is.
        /// </summary>
        void WriteDetailedMessage(string format, params object[] args)
        {
            _detailedMessage.AppendFormat(format, args);
            _detailedMessage.AppendLine();
        }

        /// <summary>
        /// Temp struct to hold unpacked file path and reference
        /// </summary>
        class UnpackedEntry
        {
            /// <summary>
            /// The entry for the repacked cabinet leaves FileName null; only FullPath is used for
            /// deletion.
            /// </summary>
            public string FullPath;
            public string FileName;
        }

        /// <summary>
        /// Two entries are equal when the list id and internal name match, with the internal name
        /// compared case-sensitively; ParentListTitle and Title are ignored. GetHashCode uses the
        /// same two values.
        /// </summary>
        public class UnavailableField : IEquatable<UnavailableField>
        {
            public string InternalName;
            public Guid ParentListId;
            public string ParentListTitle;
            public string Title;

            public bool Equals(UnavailableField other)
            {
                return this.ParentListId == other.ParentListId && this.InternalName == other.InternalName;
            }

            public override bool Equals(object obj)
            {
                if (obj is UnavailableField)
                {
                    return this.Equals((UnavailableField)obj);
                }
                // Comparing with an object of any other type throws InvalidOperationException
                // instead of returning false.
                throw new InvalidOperationException();
            }

            public override int GetHashCode()
            {
                return this.ParentListId.GetHashCode() ^ (this.InternalName != null ? this.InternalName.GetHashCode() : 0);
            }
        }
    }
}
