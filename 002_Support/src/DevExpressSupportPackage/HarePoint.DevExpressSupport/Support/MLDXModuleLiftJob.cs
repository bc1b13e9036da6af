/*
 * Runs as a SharePoint timer job that reorders every web.config of the parent web service's web
 * applications. Execute walks each web application's IIS settings paths. Where a web.config
 * exists, ModifyWebConfig moves the add entry named HarePointDevexpressFixModule in
 * system.webServer/modules so that it comes before the first add entry.
 */
using System;
using System.IO;

using Microsoft.SharePoint.Administration;

using Microsoft.SharePoint.Security;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.Xml;

namespace HarePoint.DevExpressSupport
{
    [Guid("5F6AF7BE-5680-4337-BBD0-44676B7963CC")]
    [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
    [SharePointPermission(SecurityAction.InheritanceDemand, ObjectModel = true)]
    public class MLDXModuleLiftJob : SPJobDefinition
    {
        public static string jobName = "HarePointDevExpressFixJob";
        /// <summary>
        /// The parameterless constructor is needed for SharePoint to rebuild the persisted job
        /// definition.
        /// </summary>
        public MLDXModuleLiftJob() : base() { }
        public MLDXModuleLiftJob(SPService service) : base(jobName, service, null, SPJobLockType.Job) { }

        private static void ModifyWebConfig(string path)
        {
            XmlDocument document = new XmlDocument();
            // A null resolver stops Load from fetching external DTDs or entities.
            document.XmlResolver = null;
            document.Load(path);
            XmlNode modulesNode = document;
            string[] nodesPath = { "configuration", "system.webServer", "modules" };
            // If any level of configuration/system.webServer/modules is missing, the method
            // returns before Save and the file is left untouched.
            foreach (string s in nodesPath)
            {
                XmlNode node = modulesNode.SelectSingleNode(s);
                if (node == null)
                    return;
                modulesNode = node;
            }
            XmlNode firstNode = null, custNode = null;
            if (modulesNode.HasChildNodes)
            {
                for (int i = 0; i < modulesNode.ChildNodes.Count; i++)
                {
                    XmlNode node = modulesNode.ChildNodes[i];
                    // The first add element only becomes the anchor. The else-if means it is never
                    // tested as the custom entry, so an entry that is already first stays put. If
                    // there are several matches, the last one wins.
                    if (node.Name.Equals("add", StringComparison.InvariantCultureIgnoreCase))
                        if (firstNode == null)
                            firstNode = node;
                        else if (node.Attributes["name"] != null && node.Attributes["name"].Value.Equals("HarePointDevexpressFixModule", StringComparison.InvariantCultureIgnoreCase))
                            custNode = node;
                }
                if (firstNode != null && custNode != null)
                {
                    modulesNode.RemoveChild(custNode);
                    // Removing the node and then inserting it moves it. For example, add entries
                    // A, B, custom become custom, A, B.
                    modulesNode.InsertBefore(custNode, firstNode);
                }
            }
            // The file is saved whenever the modules node exists, even if nothing moved.
            document.Save(path);
        }

        public override void Execute(Guid targetInstanceId)
        {
            base.Execute(targetInstanceId);

            try
            {
                // If Parent is not an SPWebService, webService is null and the loop throws; the
                // outer catch traces that failure.
                SPWebService webService = this.Parent as SPWebService;
                foreach (SPWebApplication webApp in webService.WebApplications)
                    try
                    {
                        foreach (SPIisSettings settings in webApp.IisSettings.Values)
                        {
                            string webConfigPath = Path.Combine(settings.Path.ToString(), "web.config");
                            if (File.Exists(webConfigPath))
                                ModifyWebConfig(webConfigPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        SPDiagnosticsService.Local.WriteTrace(0x72763030, new SPDiagnosticsCategory("HarePoint", TraceSeverity.High, EventSeverity.Error), Microsoft.SharePoint.Administration.TraceSeverity.High, ex.Message, null);
                    }
            }
            catch (Exception ex)
            {
                SPDiagnosticsService.Local.WriteTrace(0x72763030, new SPDiagnosticsCategory("HarePoint", TraceSeverity.High, EventSeverity.Error), Microsoft.SharePoint.Administration.TraceSeverity.High, ex.Message, null);
            }
        }
    }
}
