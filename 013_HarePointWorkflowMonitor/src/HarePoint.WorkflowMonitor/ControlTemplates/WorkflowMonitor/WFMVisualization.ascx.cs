/*
 * Shows a workflow instance's diagram in a Visio Web Access viewer and hands the instance's
 * activity states to client script. OnLoad runs with elevated privileges. It opens the site and
 * web from the second and third query-string values and loads the workflow named by
 * WorkflowInstanceID. When the template asks for a preview, it copies that diagram into the
 * diagram archive list through GetDiagramPath and keeps the copy's URL in DiagramPath. It also
 * stores the activity details in ActivityDetailsArray. OnPreRender then gives DiagramPath to the
 * viewer and turns ActivityDetailsArray into a script block, so both must be set during OnLoad.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Microsoft.Office.Visio.Server.WebControls;
using Microsoft.SharePoint.WebControls;
namespace HarePoint.WorkflowMonitor.ControlTemplates.WorkflowMonitor
{
    public partial class WFMVisualization : UserControl
    {
        protected override void OnLoad(EventArgs e)
        {
            SPSecurity.RunWithElevatedPrivileges
                (
                 delegate()
                 {
                     // Indexes 1 and 2 read the query string by position, not by name; a value
                     // that is not a GUID makes the Guid constructor throw.
                     using (SPSite site = new SPSite(new Guid(Request.QueryString[1])))
                     {
                         using (SPWeb web = site.OpenWeb(new Guid(Request.QueryString[2])))
                         {
                             // The base load runs inside the elevated block, after the site and
                             // web are open.
                             base.OnLoad(e);

                             SPWorkflow wf;
                             SPWorkflowAssociation wfa;

                             string wfInstanceId = Request.QueryString["WorkflowInstanceID"];
                             bool isValid = false;

                             // Any failure while parsing the ID, building the workflow or reading
                             // its association is reported as the localized bad-instance-ID error.
                             try
                             {
                                 Guid instId = new Guid(wfInstanceId);
                                 wf = new SPWorkflow(web, instId);
                                 wfa = wf.ParentAssociation;
                             }
                             catch
                             {
                                 throw new SPException(SPResource.GetString("BadWorkflowInstanceIdParameterInURL"));
                             }

                             // Starts empty, so OnPreRender passes an empty path to the viewer
                             // whenever no preview copy is made.
                             DiagramPath = string.Empty;
                             // A preview is tried only when the template has a non-empty
                             // PreviewHref and a ShowPreview value that parses as true; isValid
                             // then holds only if the copy produced a URL.
                             string previewHref = (string)wfa.BaseTemplate["PreviewHref"];
                             if (!string.IsNullOrEmpty(previewHref) && (wfa.BaseTemplate["ShowPreview"] != null))
                             {
                                 // A ShowPreview value that doesn't parse makes TryParse set
                                 // isValid to false.
                                 if (bool.TryParse(wfa.BaseTemplate["ShowPreview"].ToString(), out isValid))
                                 {
                                     if (isValid)
                                     {
                                         // Strips one leading slash, so "/a/b.vdw" becomes
                                         // "a/b.vdw" and GetFile resolves it against this web
                                         // rather than the server root.
                                         previewHref = previewHref.StartsWith(@"/", StringComparison.Ordinal) ? previewHref.Substring(1) : previewHref;
                                         DiagramPath = GetDiagramPath(web, previewHref);
                                         isValid = !string.IsNullOrEmpty(DiagramPath);
                                     }
                                 }
                             }


                             // Even with a diagram copy, the viewer is used only if the current
                             // context's site collection has a feature whose display name is
                             // "PremiumSite"; && skips the feature scan when isValid is already
                             // false.
                             isValid = isValid && SPContext.Current.SiteFeatures.Any(x => x.Definition != null && x.Definition.DisplayName == @"PremiumSite");

                             // The message depends on whether the association is declarative.
                             if (!isValid)
                             {
                                 if (wf.ParentAssociation.IsDeclarative)
                                 {
                                     errorMessage.Text = @"<p>To enable workflow visualization for new workflow instances you need to enable SharePoint Server Enterprise Site Collection features on both site collection where workflow is published and central administration site collection. Also you need to check 'Show workflow visualization on status page' option in the workflow settings in SharePoint Designer.</p>";
                                 }
                                 else
                                 {
                                     errorMessage.Text = @"<p>Workflow visualization is not available for non-SharePoint Designer workflows.</p>";
                                 }
                             }

                             // The viewer is enabled and shown only when valid, and the error text
                             // is shown otherwise; the title panel and the toolbar options are
                             // fixed.
                             VisioWebAccess1.Enabled = isValid;
                             VisioWebAccess1.Visible = isValid;
                             panelTitle.Visible = true;
                             errorMessage.Visible = !isValid;
                             VisioWebAccess1.ShowZoomControl = true;
                             VisioWebAccess1.ShowOpenInVisio = false;
                             VisioWebAccess1.ShowPageNavigation = false;
                             VisioWebAccess1.ShowRefresh = false;
                             // Activity details are captured whether or not the viewer is shown,
                             // and OnPreRender emits them either way.
                             ActivityDetailsArray = wf.GetActivityDetails();

                             // The block built in AddActivityDetailsGenerationScript calls
                             // ActivityDetails and fills wfActivityDetails without defining them.
                             ScriptLink.Register(Page, @"VisioWebAccess/WorkflowStatus.js", false, false);
                         }
                     };

                 });
        }

        /// <summary>
        /// Copies the file at path into the root folder of the diagram archive under a new
        /// GUID-based .vdw name and returns the copy's absolute URL. It returns an empty string
        /// when the source is missing or any step throws. Each call also deletes archive files
        /// older than three days.
        /// </summary>
        private string GetDiagramPath(SPWeb web, string path)
        {
            SPFile f = web.GetFile(path);
            string ret = string.Empty;
            if (f.Exists)
            {
                SPList l = WebHelper.GetDiagramArchive();

                // The original flag is saved so the finally block can restore it whether or not
                // the copy succeeds.
                bool allowUnsafeUpdates = l.ParentWeb.AllowUnsafeUpdates;

                try
                {
                    try
                    {
                        // Unsafe updates are switched on so the deletes and the add can run during
                        // this request.
                        l.ParentWeb.AllowUnsafeUpdates = true;
                        l.ParentWeb.Update();

                        SPFolder fld = l.RootFolder;

                        foreach (SPFile f1 in fld.Files)
                        {
                            // Age is TimeCreated measured against UtcNow; a file created four days
                            // ago exceeds the three-day span and is deleted.
                            if (DateTime.UtcNow.Subtract(f1.TimeCreated) > new TimeSpan(3, 0, 0, 0))
                            {
                                f1.Delete();
                            }
                        }

                        byte[] bytes = f.OpenBinary();
                        // A fresh GUID name keeps copies apart; a file that already has the name
                        // is deleted first.
                        string newFile = Guid.NewGuid().ToString();
                        newFile = newFile + @".vdw";

                        SPFile newF = l.ParentWeb.GetFile(fld.Url + @"/" + newFile);

                        if (newF.Exists)
                            newF.Delete();

                        fld.Files.Add(newFile, bytes);

                        // The file is fetched again to confirm the add before any URL is returned.
                        newF = l.ParentWeb.GetFile(fld.Url + @"/" + newFile);
                        if (newF.Exists)
                        {
                            // The trailing "/" on the web URL makes the folder path resolve
                            // beneath the web instead of replacing its last path segment.
                            ret = new Uri(new Uri(l.ParentWeb.Url + @"/"), fld.Url + @"/" + newFile).ToString();
                        }
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    // Restores the saved flag and persists it, including after a failed copy.
                    l.ParentWeb.AllowUnsafeUpdates = allowUnsafeUpdates;
                    l.ParentWeb.Update();

                }
            }
            return ret;
        }


        /// <summary>
        /// The element name the client script is given as vwaControlName, built from the viewer's
        /// qualifier.
        /// </summary>
        private string DomObjectID
        {
            get { return @"WebPart" + VisioWebAccess1.Qualifier; }
        }

        /// <summary>
        /// Set in OnLoad and read in OnPreRender.
        /// </summary>
        public string DiagramPath { get; set; }

        public string WorkflowInstanceId { get; set; }

        /// <summary>
        /// Filled in OnLoad from GetActivityDetails and turned into script in OnPreRender.
        /// </summary>
        public SPWorkflowActivityDetails[] ActivityDetailsArray { get; set; }

        /// <summary>
        /// Builds one script block per page. Each non-null detail with extended details goes to
        /// officeTaskDetails, and any other non-null detail goes to wfActivityDetails, each array
        /// with its own counter. shapeCount counts details of both kinds that have a ShapeId.
        /// Example: details A (shape, no extended), B (extended, shape) and null give
        /// wfActivityDetails[0] = A, officeTaskDetails[0] = B and shapeCount = 2.
        /// </summary>
        private void AddActivityDetailsGenerationScript()
        {
            string scriptKey = @"WorkflowVWAActivityDetailsScript";
            if (!Page.ClientScript.IsClientScriptBlockRegistered(scriptKey))
            {
                StringBuilder script = new StringBuilder();
                script.Append("<script type=\"text/javascript\">\n");
                script.Append("//<![CDATA[\n");
                script.Append("vwaControlName= \"" + DomObjectID + "\"; \n");
                if (ActivityDetailsArray != null)
                {
                    script.Append(" var statusDetails; \n");
                    int officeTaskCount = 0;
                    int statusCount = 0;
                    int shapeCount = 0;
                    for (int i = 0; i < ActivityDetailsArray.Length; i++)
                    {
                        SPWorkflowActivityDetails ad = ActivityDetailsArray[i];
                        if (ad != null)
                        {
                            if (!string.IsNullOrEmpty(ad.ShapeId))
                            {
                                shapeCount++;
                            }
                            if (ad.ExtendedActivityDetails != null && !String.IsNullOrEmpty(ad.ExtendedActivityDetails))
                            {
                                AddOfficeTaskDetailsGenerationScript(script, ad, officeTaskCount);
                                officeTaskCount++;
                            }
                            else
                            {
                                // Name and ShapeId are encoded as JavaScript string literals;
                                // Status is written unencoded.
                                script.Append("statusDetails = new ActivityDetails('" + SPHttpUtility.EcmaScriptStringLiteralEncode(ad.Name) + "','" + ad.Status + "','" + SPHttpUtility.EcmaScriptStringLiteralEncode(ad.ShapeId) + "'); \n");
                                script.Append("wfActivityDetails[" + statusCount + "] = statusDetails; \n");
                                statusCount++;
                            }
                        }
                    }
                    script.Append("var shapeCount = " + shapeCount);
                }
                script.Append("//]]>\n");
                script.Append("</script>");

                // Registration is keyed on this control's type plus the key, so after the check
                // above a second instance on the page adds nothing.
                Page.ClientScript.RegisterClientScriptBlock(GetType(), scriptKey, script.ToString());
            }
        }

        /// <summary>
        /// Reads ExtendedActivityDetails forward-only. Each Serial or Parallel element becomes one
        /// OfficeTaskApprovalLine with type 0 or 1 and its TasksRemaining value, holding the Task
        /// elements that follow it directly. Example: Serial with TasksRemaining="1" and two Task
        /// children gives taskSequence[0], taskSequence[1] and approvalLines[0] =
        /// OfficeTaskApprovalLine('0','1',taskSequence). It ends with one officeTaskDetails entry
        /// at the caller's index.
        /// </summary>
        private static void AddOfficeTaskDetailsGenerationScript(StringBuilder script, SPWorkflowActivityDetails ad, int officeTaskCount)
        {
            System.Xml.XmlTextReader xtr = new System.Xml.XmlTextReader(new System.IO.StringReader(ad.ExtendedActivityDetails));
            // With no resolver, external entities and DTDs referenced by the XML are not fetched.
            xtr.XmlResolver = null;
            script.Append("var approvalLines = new Array(); \n");

            int approvalLineCount = 0;
            while (xtr.Read())
            {
                if (xtr.NodeType == System.Xml.XmlNodeType.Element)
                {
                    if (xtr.Name.Equals("Serial") || xtr.Name.Equals("Parallel"))
                    {
                        int approvalLineType;
                        if (xtr.Name.Equals("Serial"))
                        {
                            approvalLineType = 0;
                        }
                        else
                        {
                            approvalLineType = 1;
                        }
                        string tasksRemaining = xtr.GetAttribute("TasksRemaining");
                        int taskCount = 0;
                        script.Append("var taskSequence = new Array(); \n");
                        // Moves to the node after the Serial or Parallel start; the loop below
                        // stops at the first node that is not a Task element.
                        xtr.Read();
                        while (xtr.NodeType == System.Xml.XmlNodeType.Element && xtr.Name.Equals("Task"))
                        {
                            // Name and AssignedTo are URL key-value decoded; a missing AssignedTo
                            // becomes an empty string.
                            string taskName = SPHttpUtility.UrlKeyValueDecode(xtr.GetAttribute("Name"));
                            string assignedTo = SPHttpUtility.UrlKeyValueDecode(xtr.GetAttribute("AssignedTo"));
                            if (assignedTo == null)
                            {
                                assignedTo = string.Empty;
                            }
                            script.Append("taskSequence[");
                            script.Append(taskCount);
                            script.Append("] = new TaskDetails('");
                            script.Append(SPHttpUtility.EcmaScriptStringLiteralEncode(taskName));
                            // The second TaskDetails argument is always a single space.
                            script.Append("',' ");
                            script.Append("','");
                            // AssignedTo is regex-escaped and then HTML-encoded, unlike the other
                            // fields, which are encoded as JavaScript literals.
                            script.Append(SPHttpUtility.HtmlEncode(Regex.Escape(assignedTo)));
                            script.Append("','");
                            string statusLiteral = xtr.GetAttribute("Status");
                            script.Append(SPHttpUtility.EcmaScriptStringLiteralEncode(statusLiteral));
                            script.Append("'); \n");
                            taskCount++;
                            xtr.Read();
                        }
                        script.Append("approvalLines[");
                        script.Append(approvalLineCount);
                        script.Append("] = new OfficeTaskApprovalLine('");
                        script.Append(approvalLineType);
                        script.Append("','");
                        // Written as read; a missing attribute appends nothing and yields ''.
                        script.Append(tasksRemaining);
                        script.Append("',taskSequence); \n");
                        approvalLineCount++;
                    }
                }
            }
            xtr.Close();
            script.Append("officeTaskDetails[");
            script.Append(officeTaskCount);
            script.Append("] = new OfficeTaskActivityDetails('");
            script.Append(SPHttpUtility.EcmaScriptStringLiteralEncode(ad.Name));
            script.Append("','");
            script.Append(ad.Status);
            script.Append("','");
            script.Append(SPHttpUtility.EcmaScriptStringLiteralEncode(ad.ShapeId));
            script.Append("',approvalLines); \n");
        }

        /// <summary>
        /// Runs after OnLoad has set DiagramPath and ActivityDetailsArray.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            VisioWebAccess1.DiagramPath = DiagramPath;
            AddActivityDetailsGenerationScript();
        }
    }
}
