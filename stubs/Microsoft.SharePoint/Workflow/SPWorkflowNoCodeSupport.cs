// Stand-in for SharePoint's internal support of SharePoint Designer (no-code) workflows, which code outside
// SharePoint reaches through reflection: a configuration file's version, its workflow's name and template, and its
// publication as a template of the web with its list's association (as Webpartpages.asmx AssociateWorkflowMarkup
// does). Not the real product.
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Workflow
{
    internal static class SPWorkflowNoCodeSupport
    {
        /// <summary>The content of the file's version ("V1.0"): the current one, or an earlier one.</summary>
        internal static byte[] LoadWorkflowBytes(SPFile file, string fileVer)
        {
            string label = (fileVer ?? string.Empty).TrimStart('V', 'v');
            if (!file.Exists)
            {
                return null;
            }

            if (string.IsNullOrEmpty(label) || label == file.UIVersionLabel)
            {
                return file.OpenBinary();
            }

            SPFileVersion version = Enumerable.Range(0, file.Versions.Count).Select(i => file.Versions[i]).FirstOrDefault(v => v.VersionLabel == label);
            return version == null ? null : version.OpenBinary();
        }

        /// <summary>The workflow's name: its Template's Name.</summary>
        internal static string WorkflowNameFromConfig(SPWeb web, XmlDocument document)
        {
            XmlAttribute name = (XmlAttribute)document.SelectSingleNode("/WorkflowConfig/Template/@Name");
            return name == null ? null : name.Value;
        }

        /// <summary>The configuration's name as the web's no-code templates know it: the web's URL and the file's.</summary>
        internal static string ConfigNameEncoding(SPFile configFile, string configVer)
        {
            return configFile.Web.Url + "|" + configFile.Url;
        }

        /// <summary>The template of the configuration: its Template's attributes (BaseID, Name, Description, ShowPreview...).</summary>
        internal static SPWorkflowTemplate CreateWorkflowTemplate(SPWeb web, string friendlyName, XmlDocument configInfo, string configNameEncoding, DateTime lastUpdated)
        {
            XElement template = XElement.Parse(configInfo.SelectSingleNode("/WorkflowConfig/Template").OuterXml);
            XElement workflow = new XElement("Workflow", template.Attributes().Where(a => a.Name != "BaseID"), new XAttribute("Id", new Guid((string)template.Attribute("BaseID"))));
            workflow.SetAttributeValue("Name", friendlyName);
            return new SPWorkflowTemplate(workflow);
        }

        /// <summary>
        /// For a list workflow, adds (or updates) its association, named after the template, on its list, with the
        /// configuration's task and history lists and start options.
        /// </summary>
        internal static bool AssociateDeclarativeWorkflow(SPWeb web, SPWorkflowTemplate template, XmlDocument configInfo)
        {
            XmlElement association = (XmlElement)configInfo.SelectSingleNode("/WorkflowConfig/Association");
            string listId = association == null ? null : association.GetAttribute("ListID");
            if (string.IsNullOrEmpty(listId) || new Guid(listId) == Guid.Empty)
            {
                return true;
            }

            SPList list = web.Lists[new Guid(listId)];
            SPList tasks = web.Lists[new Guid(association.GetAttribute("TaskListID"))];
            SPList history = web.Lists[new Guid(association.GetAttribute("HistoryListID"))];
            SPWorkflowAssociation added = list.WorkflowAssociations.GetAssociationByBaseID(template.Id)
                ?? list.WorkflowAssociations.Add(SPWorkflowAssociation.CreateListAssociation(template, template.Name, tasks, history));
            added.Name = template.Name;
            added.Description = template.Description;
            added.SetTaskList(tasks);
            added.SetHistoryList(history);
            added.AllowManual = Flag(association, "StartManually");
            added.AutoStartCreate = Flag(association, "StartOnCreate");
            added.AutoStartChange = Flag(association, "StartOnChange");
            list.WorkflowAssociations.Update(added);
            return true;
        }

        private static bool Flag(XmlElement association, string name)
        {
            bool value;
            return bool.TryParse(association.GetAttribute(name), out value) && value;
        }
    }
}
