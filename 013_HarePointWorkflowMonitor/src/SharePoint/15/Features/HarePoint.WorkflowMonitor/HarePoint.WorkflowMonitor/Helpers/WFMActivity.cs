/*
 * Builds a tree of WFMActivity nodes from a declarative workflow's XOML markup and renders it as
 * indented HTML lines. It can render either the whole definition or only the steps a running
 * instance has reached. The public Try methods find the XOML through the association's template
 * folder, choosing the config and markup file versions that match the association. They then call
 * GetActivityWithXoml, which fills the thread-static details map before the constructors recurse
 * over the XML and read each node's status from it. ChangeActivitiesDetails rewrites the
 * ShowPreview flag in a wfconfig.xml file, resaves the markup and re-registers the workflow
 * through internal SharePoint members reached by reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Collections.Generic;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using System.Reflection;
using Microsoft.SharePoint.Administration;
namespace HarePoint.WorkflowMonitor
{
    /// <summary>
    /// One node of the parsed activity tree, holding its kind, display text, run status and child
    /// nodes; instances are created only by the private constructors, reached through
    /// GetActivityWithXoml.
    /// </summary>
    public class WFMActivity
    {
        #region Vars

        /// <summary>
        /// Member names match XOML element local names so Enum.Parse can map an element directly;
        /// the constructor forces RootActivity for the document root, and any element name not
        /// listed here becomes ActionActivity.
        /// </summary>
        public enum TypeActivity
        {
            SequenceActivity,
            ParallelActivity,
            IfElseActivity,
            IfElseBranchActivity,
            RootActivity,
            ActionActivity,
        }
        /// <summary>
        /// Decides which child elements are collected (see IsActivityNode) and whether the node is
        /// expanded or treated as a leaf when rendering.
        /// </summary>
        TypeActivity Type { get; set; }

        /// <summary>
        /// Xoml name
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// information in WF
        /// </summary>
        string Information { get; set; }

        /// <summary>
        /// Xoml child node in
        /// </summary>
        List<WFMActivity> ChildActivityes { get; set; }

        /// <summary>
        /// Maps activity Name to run details; GetActivityWithXoml refills it just before building a
        /// tree and every constructor reads it, so on a thread that never called
        /// GetActivityWithXoml it is still null and construction throws.
        /// </summary>
        [ThreadStatic]
        static Dictionary<string, SPWorkflowActivityDetails> details;

        /// <summary>
        /// Zero when the details map has no entry for this Name; GetExecActionsRecursive compares
        /// it with Initialized to decide whether the node is shown.
        /// </summary>
        SPWorkflowActivityStatus status;

        #endregion

        #region Construct
        private WFMActivity(XElement el)
            : this(el, false)
        {
        }

        private WFMActivity(XElement el, bool isRoot)
        {
            // First() throws when the element has no Name attribute; matching on LocalName accepts
            // the attribute whatever its namespace prefix.
            Name = el.Attributes().Where(x => x.Name.LocalName == "Name").First().Value;
            // Depends on the details map being set for this thread before any node is constructed.
            status = details.ContainsKey(Name) ? details[Name].Status : 0;

            // An element whose local name is not an enum member, such as a custom action, becomes
            // ActionActivity.
            if (!isRoot)
                Type = Enum.IsDefined(typeof(TypeActivity), el.Name.LocalName)
                           ? (TypeActivity)Enum.Parse(typeof(TypeActivity), el.Name.LocalName)
                           : TypeActivity.ActionActivity;
            else
                Type = TypeActivity.RootActivity;

            // Sequence and root nodes show their Description, or nothing when it is absent, which
            // leaves out their own output line; every other node shows its element name, for
            // example "IfElseBranchActivity".
            if ((Type == TypeActivity.SequenceActivity || Type == TypeActivity.RootActivity))
                if (el.Attributes().Where(x => x.Name.LocalName == "Description").Any())
                    Information = el.Attributes().Where(x => x.Name.LocalName == "Description").First().Value;
                else
                    Information = string.Empty;
            else
                Information = el.Name.LocalName;
            
            // Created for every node, leaves included, so the render methods can iterate it
            // without a null check.
            ChildActivityes = new List<WFMActivity>();
            // Action nodes are leaves whose XML children are not walked; Type must already be set
            // here because IsActivityNode filters by it.
            if (Type != TypeActivity.ActionActivity)
            {
                this.Prepare(el);
            }
        }

        /// <summary>
        /// add child nodes
        /// </summary>
        /// <param name="activity"></param>
        private void Prepare(XElement activity)
        {
            // Each accepted child element becomes a non-root WFMActivity, so the constructors
            // recurse depth-first through the XML.
            foreach (XElement element in activity.Nodes().Cast<XElement>().Where(el => IsActivityNode(el.Name.LocalName)))
            {
                ChildActivityes.Add(new WFMActivity(element));
            }
        }

        /// <summary>
        /// checking the format node.
        /// </summary>
        /// <param name="nodeName"></param>
        /// <returns></returns>
        private bool IsActivityNode(string nodeName)
        {
            // The filter depends on the parent's own Type, not on the child.
            switch (Type)
            {
                case TypeActivity.IfElseBranchActivity:
                    // The branch condition is a property element, not an activity, so it is not
                    // turned into a child node.
                    return nodeName != "IfElseBranchActivity.Condition";
                case TypeActivity.RootActivity:
                    // Under the root only SequenceActivity elements become children; other
                    // root-level elements are ignored.
                    return nodeName == TypeActivity.SequenceActivity.ToString();
                default:
                    return true;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Get instance functionaledtree for xoml
        /// </summary>
        private static WFMActivity GetActivityWithXoml(byte[] file)
        {
            // With an empty details array every node gets status 0.
            return GetActivityWithXoml(file, new SPWorkflowActivityDetails[0]);
        }

        /// <summary>
        /// Get instance functionaledtree for xoml with status
        /// </summary>
        private static WFMActivity GetActivityWithXoml(byte[] file, SPWorkflowActivityDetails[] masDet)
        {
            // Rebuilt on every call, replacing the previous map for this thread; for duplicate
            // names the first entry wins.
            details = new Dictionary<string, SPWorkflowActivityDetails>();
            foreach (SPWorkflowActivityDetails det in masDet)
            {
                if (!details.ContainsKey(det.Name)) details.Add(det.Name, det);
            }
            // The bytes are decoded as UTF-8 before parsing, and the document root is built with
            // isRoot set.
            XDocument xdoc = XDocument.Load(new StringReader(Encoding.UTF8.GetString(file)));
            return new WFMActivity(xdoc.Root, true);
        }

        /// <summary>
        /// Get string list executable action
        /// </summary>
        /// <returns></returns>
        private StringBuilder GetExecActionsRecursive(int level)
        {
            StringBuilder sb = new StringBuilder();

            // A node whose status is Initialized is dropped together with its whole subtree.
            if (status != SPWorkflowActivityStatus.Initialized)
            {
                string cond = "";
                // Children of parallel and action nodes are not rendered, so a ParallelActivity
                // contributes only its own line.
                if (Type != TypeActivity.ParallelActivity && Type != TypeActivity.ActionActivity)
                    foreach (WFMActivity child in ChildActivityes)
                    {
                        if (child.Type == TypeActivity.IfElseBranchActivity)
                        {
                            // Example: an IfElseActivity with two branches where only the first
                            // ran gives cond "(True)(False)", rendered as
                            // "IfElseActivity(True)(False)".
                            cond += string.Format("({0})", (child.status != SPWorkflowActivityStatus.Initialized));
                        }
                        sb.Append(child.GetExecActionsRecursive(level + 1));
                    }
                // This node's line is placed before its children's text; with empty Information
                // only the children's lines are returned, still at their deeper indentation.
                if (!string.IsNullOrEmpty(Information))
                    sb = GetSpace(level).Append(string.Format("{0}{1}", System.Security.SecurityElement.Escape(Information), cond) +
                                                "<br/>" + sb);
            }
            return sb;
        }

        /// <summary>
        /// Same layout as GetExecActionsRecursive but ignores status, so every node of the
        /// definition is listed.
        /// </summary>
        private StringBuilder GetActionsRecursive(int level)
        {
            StringBuilder sb = new StringBuilder();
            if (Type != TypeActivity.ActionActivity)
                foreach (WFMActivity child in ChildActivityes)
                {
                    sb.Append(child.GetActionsRecursive(level + 1));
                }
            if (!string.IsNullOrEmpty(Information))
                sb = GetSpace(level).Append(System.Security.SecurityElement.Escape(Information) + "<br/>" + sb);
            return sb;
        }

        /// <summary>
        /// Indentation for the given level
        /// </summary>
        /// <param name="level"></param>
        /// <returns></returns>
        private static StringBuilder GetSpace(int level)
        {
            // Example: level 2 yields "&nbsp&nbsp&nbsp&nbsp" and level 0 an empty builder; callers
            // append the line to the returned builder.
            return Enumerable.Range(0, level).Aggregate(new StringBuilder(), (str, x) => str.Append("&nbsp&nbsp"));
        }

        #region Helpers
        /// <summary>
        /// Return a XOML WF file, if so, by the method
        /// </summary>
        /// <param name="sPWorkflow"></param>
        /// <returns></returns>
        private static bool TryGetXoml(SPWorkflowAssociation wfa, SPWeb web, out byte[] file)
        {
            file = null;
            // The config file is read at this version, not its current one.
            int templateVer = GetTemplateVersion(wfa);
            SPFolder folder;
            if (TryGetTemplateFolder(wfa, out folder))
            {
                foreach (SPFolder conFolder in folder.SubFolders)
                {
                    // Only files whose names contain "xoml.wfconfig.xml" are inspected, in every
                    // subfolder of the template folder.
                    foreach (SPFile conFile in conFolder.Files.Cast<SPFile>().Where(x => x.Name.Contains("xoml.wfconfig.xml")))
                    {
                        // The current version's BaseID is compared with the association so only
                        // configs of this workflow are used.
                        XDocument xdoc = XDocument.Load(new System.IO.StringReader(Encoding.UTF8.GetString(conFile.OpenBinary())));
                        string b = xdoc.Root.Element("Template").Attribute("BaseID").Value;
                        if (new Guid(b) != wfa.BaseId)
                        {
                            continue;
                        }
                        byte[] config;
                        // Reads the config as it was at the association's template version.
                        if (
                            TryGetFileVersion(conFile, templateVer, out config))
                        {
                            xdoc = XDocument.Load(new StringReader(Encoding.UTF8.GetString(config)));
                            // Example: "V3.0" gives "3", and 3 * 512 = 1536, matching SPFile UI
                            // version IDs, which encode major * 512 + minor.
                            string verXoml = xdoc.Root.Element("Template").Attribute("XomlVersion").Value.Substring(1).Split('.')[0];
                            int XomlVersion = int.Parse(verXoml) * 512;
                            string xomlFile = xdoc.Root.Element("Template").Attribute("XomlHref").Value;
                            // XomlHref is resolved inside the same folder as the config file.
                            SPFile mmm = conFolder.Files[xomlFile];
                            if (TryGetFileVersion(mmm, XomlVersion, out config))
                            {
                                file = config;
                                return true;
                            }
                        }
                        // The first config with a matching BaseID ends the search, whether or not
                        // its versions were found.
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the folder for the workflowtemplate
        /// </summary>
        /// <param name="wfa">wa</param>
        /// <param name="folder">return folder</param>
        /// <returns></returns>
        private static bool TryGetTemplateFolder(SPWorkflowAssociation wfa, out SPFolder folder)
        {
            folder = null;
            // Chooses the site collection's "wfpub" list or the association web's "Workflows" list
            // depending on WebHelper.IsSiteTemplate; TryGetList gives null when the list is
            // absent.
            SPList list = WebHelper.IsSiteTemplate(wfa.BaseTemplate) ?
                                      wfa.ParentSite.RootWeb.Lists.TryGetList("wfpub") :
                                      wfa.ParentWeb.Lists.TryGetList("Workflows");
            if (list != null)
            {
                folder = list.RootFolder;
            }
            return list == null ? false : true;
        }

        /// <summary>
        /// Get template version of workflow
        /// </summary>
        /// <param name="sPWorkflow"></param>
        /// <returns></returns>
        private static int GetTemplateVersion(SPWorkflowAssociation wfa)
        {
            // Example: an InternalName of "a.7.b" returns 7; a name with fewer than two parts or a
            // non-numeric part throws, which the public callers catch.
            string[] part = wfa.InternalName.Split('.');
            return int.Parse(part[part.Length - 2]);
        }

        /// <summary>
        /// Получает в отдельный файл указанной версии из файла
        /// </summary>
        /// <param name="file"></param>
        /// <param name="version"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        private static bool TryGetFileVersion(SPFile file, int version, out byte[] b)
        {
            b = null;
            // The current version is checked first because the Versions collection holds only
            // earlier versions.
            if (file.UIVersion == version)
            {
                b = file.OpenBinary();
                return true;
            }

            // A null result means no earlier version with that ID exists.
            SPFileVersion fileVer = file.Versions.GetVersionFromID(version);
            if (fileVer != null)
            {
                b = fileVer.OpenBinary();
                return true;
            }
            return false;
        }

        /// <summary>
        /// change param showPreview
        /// </summary>
        /// <param name="file">wfconfig.xml</param>
        /// <param name="status"></param>
        private static void ChangeFileActivitiesDetails(SPFile file, bool status)
        {
            SPWeb web = file.Web;
            {
                SPList lib = file.ParentFolder.DocumentLibrary;

                if (file != null)
                {
                    XDocument xdoc;
                    using (TextReader tr = new StringReader(Encoding.UTF8.GetString(file.OpenBinary())))
                    {
                        xdoc = XDocument.Load(tr);
                    }
                    try
                    {
                        bool.Parse(xdoc.Root.Element("Template").Attribute("ShowPreview").Value);
                    }
                    catch { }

                    // The original AllowUnsafeUpdates value is kept so the finally block can
                    // restore it even if a save throws.
                    bool authorAU = web.AllowUnsafeUpdates;
                    bool versioning = lib.EnableVersioning;

                    try
                    {
                        web.AllowUnsafeUpdates = true;
                        web.Update();
                        XmlDocument xml = new XmlDocument();
                        // Clearing XmlResolver stops the loader from fetching external DTDs or
                        // entities.
                        xml.XmlResolver = null;
                        using (TextReader tr = new StringReader(Encoding.UTF8.GetString(file.OpenBinary())))
                        {
                            xml.Load(tr);
                        }

                        // Only the first Template element is processed; every path through it
                        // breaks the loop.
                        foreach (XmlNode nodeTemplate in xml.DocumentElement.ChildNodes)
                        {
                            if (nodeTemplate.Name == "Template")
                            {
                                XmlAttribute attr;
                                if (nodeTemplate.Attributes["ShowPreview"] != null)
                                {
                                    attr = nodeTemplate.Attributes["ShowPreview"];
                                }
                                else
                                {
                                    // A missing attribute is created empty and then set to "False"
                                    // by the next step.
                                    attr = xml.CreateAttribute("ShowPreview");
                                    nodeTemplate.Attributes.Append(attr);
                                }

                                bool f = false;
                                // Example: a value of "yes" becomes "False", while "true" is kept
                                // as it is.
                                attr.Value = (!bool.TryParse(attr.Value, out f)) ? false.ToString() : attr.Value;
                                // When the flag already matches, nothing is saved.
                                if (bool.Parse(attr.Value) == status) break;
                                attr.Value = status.ToString();

                                string versionXoml = nodeTemplate.Attributes["XomlVersion"].Value;
                                // Example: ".../Name.xoml.wfconfig.xml" becomes ".../Name.xoml",
                                // the markup file next to the config.
                                string urlConfig = file.Url.Replace(".wfconfig.xml", string.Empty);
                                SPFile xomlFile = web.GetFile(urlConfig);
                                // The markup at the version the config refers to is saved again as
                                // the new current version, so its version label changes.
                                xomlFile.SaveBinary(LoadWorkflowBytes(xomlFile, versionXoml));
                                // Taken from the markup file after the save above, so the config
                                // points at the markup just written, for example "V5.0".
                                nodeTemplate.Attributes["XomlVersion"].Value = string.Format("V{0}", xomlFile.UIVersionLabel);
                                // The config is saved last, once it refers to the new markup
                                // version.
                                file.SaveBinary(Encoding.UTF8.GetBytes(xml.InnerXml));
                                break;
                            }
                        }
                    }
                    finally
                    {
                        web.AllowUnsafeUpdates = authorAU;
                        web.Update();
                    }
                }
            }
        }

        private static void AssociateWorkflowMarkup(SPFile file)
        {
            // Builds the "V" plus label form, for example "V3.0", the same format the config's
            // XomlVersion uses.
            AssociateWorkflowMarkup(file.Web, file.Url, string.Format("V{0}", file.UIVersionLabel));
        }

        private static void AssociateWorkflowMarkup(SPWeb web, string configUrl, string configVersion)
        {
            try
            {
                SPFile configFile = web.GetFile(configUrl);
                if (configFile == null)
                {
                    throw new Exception("FailedToOpenConfigFile");
                }

                // Null also results when the internal LoadWorkflowBytes method cannot be found.
                byte[] buffer = LoadWorkflowBytes(configFile, configVersion);
                if (buffer == null)
                {
                    throw new Exception("FailedToOpenConfigFile");
                }

                XmlDocument configInfo;
                using (Stream stream = new MemoryStream(buffer))
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        configInfo = new XmlDocument();
                        XmlReader xr = XmlReader.Create(reader);
                        configInfo.Load(xr);
                    }
                }


                // The association cannot proceed without the template's BaseID.
                if (configInfo.SelectSingleNode("/WorkflowConfig/Template/@BaseID") == null)
                {
                    throw new Exception("ConfigFileLacksBaseTemplateId");
                }

                string friendlyName = WorkflowNameFromConfig(web, configInfo);
                if (string.IsNullOrEmpty(friendlyName))
                {
                    // A null or empty name, including when the reflected method is missing, falls
                    // back to the config's folder name.
                    friendlyName = configFile.ParentFolder.Name;
                }

                string configNameEncoding = ConfigNameEncoding(web, configFile, configVersion);
                SPWorkflowTemplate template = CreateWorkflowTemplate(web,
                                                                     friendlyName,
                                                                     configInfo,
                                                                     configNameEncoding,
                                                                     DateTime.UtcNow);
                // Null when the internal method was not found or returned no template.
                if (template == null)
                {
                    throw new Exception("Error");
                }

                // The template is registered with the workflow manager before the declarative
                // association is attempted.
                AddNoCodeTemplate(web, configNameEncoding, template);
                if (!AssociateDeclarativeWorkflow(web, template, configInfo))
                {
                    throw new Exception("FailedToAssociateWorkflowMarkup");
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private static Type WFMWorkflowNoCodeSupport(SPWeb web)
        {
            // The internal type is taken from the assembly that defines SPWeb's runtime type,
            // since it cannot be referenced directly.
            Assembly assembl = Assembly.GetAssembly(web.GetType());
            return assembl.GetType("Microsoft.SharePoint.Workflow.SPWorkflowNoCodeSupport");
        }

        private static string WorkflowNameFromConfig(SPWeb web, XmlDocument document)
        {
            // Static non-public lookup by name; returns null when the method is missing.
            MethodInfo method = WFMWorkflowNoCodeSupport(web).GetMethod("WorkflowNameFromConfig", BindingFlags.Static | BindingFlags.NonPublic);
            if (method == null) { return null; }
            return (string)method.Invoke(null, new object[] { web, document });
        }

        private static string ConfigNameEncoding(SPWeb web, SPFile configFile, string configVer)
        {
            MethodInfo method = WFMWorkflowNoCodeSupport(web).GetMethod("ConfigNameEncoding", BindingFlags.Static | BindingFlags.NonPublic);
            if (method == null) return null;
            // The internal method is called with the file and version only; web is used just to
            // find the type.
            return (string)method.Invoke(null, new object[] { configFile, configVer });
        }

        private static SPWorkflowTemplate CreateWorkflowTemplate(SPWeb web, string friendlyName,
                                                                    XmlDocument configInfo, string configNameEncoding,
                                                                    DateTime lastUpdated)
        {
            BindingFlags bindingFlags = BindingFlags.Static | BindingFlags.NonPublic;
            // Asks for the static non-public method by name together with its return and parameter
            // types.
            MethodInfo method = WFMWorkflowNoCodeSupport(web).GetMethodBySig(bindingFlags, "CreateWorkflowTemplate",
                                                        typeof(SPWorkflowTemplate),
                                                        new[]
                                                            {
                                                                typeof (SPWeb), typeof (string), typeof (XmlDocument),
                                                                typeof (string), typeof (DateTime)
                                                            });
            if (method == null) return null;
            return (SPWorkflowTemplate)method.Invoke(null, new object[] { web, friendlyName,
                                                                         configInfo, configNameEncoding,
                                                                         lastUpdated });
        }

        private static bool AssociateDeclarativeWorkflow(SPWeb web, SPWorkflowTemplate template, XmlDocument configInfo)
        {
            MethodInfo method = WFMWorkflowNoCodeSupport(web).GetMethodBySig(BindingFlags.Static | BindingFlags.NonPublic,
                                                                           "AssociateDeclarativeWorkflow",
                                                                           typeof(bool),
                                                                           new[] { typeof(SPWeb),
                                                                                   typeof(SPWorkflowTemplate),
                                                                                   typeof(XmlDocument) });
            if (method == null) return false;
            return (bool)method.Invoke(null, new object[] { web, template, configInfo });
        }

        private static byte[] LoadWorkflowBytes(SPFile file, string fileVer)
        {
            MethodInfo method = WFMWorkflowNoCodeSupport(file.Web).GetMethodBySig(BindingFlags.Static | BindingFlags.NonPublic,
                                                                  "LoadWorkflowBytes",
                                                                  typeof(byte[]),
                                                                  new[] { typeof(SPFile), typeof(string) });
            if (method == null) return null;
            return (byte[])method.Invoke(null, new object[] { file, fileVer });
        }

        private static void AddNoCodeTemplate(SPWeb web, string config, SPWorkflowTemplate template)
        {
            // Looked up on the runtime type of the site's WorkflowManager; when the method is
            // missing, nothing is registered and no error is raised.
            MethodInfo method = web.Site.WorkflowManager.GetType().GetMethod("AddNoCodeTemplate", BindingFlags.Static | BindingFlags.NonPublic);
            if(method == null) return;
            method.Invoke(null, new object[] { config, template });
        }
        #endregion

        #region Public Mehods
        /// <summary>
        /// get the resulting string of a workflow
        /// </summary>
        /// <param name="wf"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static bool TryGetExecActionsString(SPWorkflow wf, out string result)
        {
            result = string.Empty;
            // Any exception is swallowed, so a failure at any step returns false with an empty
            // result.
            try
            {
                byte[] file;
                // Null activity details mean there is no instance data to mark executed steps, so
                // nothing is rendered.
                if (wf.GetActivityDetails() != null && TryGetXoml(wf.ParentAssociation, wf.ParentWeb, out file))
                {
                    result = GetActivityWithXoml(file, wf.GetActivityDetails()).GetExecActionsRecursive(0).ToString();
                }
            }
            catch { }

            // True only when some text was produced.
            return !string.IsNullOrEmpty(result);
        }

        /// <summary>
        /// get the resulting string of a workflow
        /// </summary>
        /// <param name="wfa"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static bool TryGetActionsString(SPWorkflowAssociation wfa, out string result)
        {
            result = string.Empty;
            try
            {
                byte[] file;
                if (TryGetXoml(wfa, wfa.ParentWeb, out file))
                {
                    // Built without status details, so the whole definition is rendered.
                    result = GetActivityWithXoml(file).GetActionsRecursive(0).ToString();
                }
            }
            catch { }

            return !string.IsNullOrEmpty(result);
        }

        /// <summary>
        /// change status in param ShowPreview config.xml files
        /// </summary>
        /// <param name="wft"></param>
        public static void ChangeActivitiesDetails(WFMWorkflowTemplate wft)
        {
            // Writes ShowPreview as the negation of ActivityDetails.
            ChangeFileActivitiesDetails(wft.FileConfig, !wft.ActivityDetails);
            // Runs even when the flag already matched and nothing was saved, re-registering the
            // workflow from the config's current version.
            AssociateWorkflowMarkup(wft.FileConfig);
        }
        #endregion
        #endregion

    }
}
