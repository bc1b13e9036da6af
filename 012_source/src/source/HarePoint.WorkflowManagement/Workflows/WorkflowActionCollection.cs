using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using HarePoint.WorkflowManagement.WebServiceWrappers;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;

namespace HarePoint.WorkflowManagement.Workflows
{
    /// <summary>
    /// The actions of a workflow markup (*.xoml), or the actions a site offers to workflows (its actions files,
    /// as WebPartPages.asmx FetchLegalWorkflowActions returns them).
    /// </summary>
    public class WorkflowActionCollection : IEnumerable<WorkflowAction>
    {
        private const string ClrNamespacePrefix = "clr-namespace:";
        private const string WorkflowXamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml/workflow";
        private const string SharePointActivitiesNamespace = "http://schemas.microsoft.com/workflow/2012/07/xaml/activities";

        private readonly List<WorkflowAction> _actions = new List<WorkflowAction>();

        /// <summary>
        /// Reads the actions of the workflow markup text.
        /// </summary>
        public WorkflowActionCollection(string xoml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xoml);
            ReadMarkup(doc);
        }

        /// <summary>
        /// Reads the actions of the workflow markup.
        /// </summary>
        public WorkflowActionCollection(XmlDocument doc)
        {
            ReadMarkup(doc);
        }

        /// <summary>
        /// Reads the actions the site of the context offers.
        /// </summary>
        public WorkflowActionCollection(ClientContextEx context)
        {
            string actions;
            using (var service = new WebPartPages(context))
            {
                actions = service.FetchLegalWorkflowActions();
            }

            var doc = new XmlDocument();
            doc.LoadXml(actions);
            foreach (XmlElement action in doc.SelectNodes("//*[local-name()='Action'][@ClassName]"))
            {
                _actions.Add(new WorkflowAction(action.GetAttribute("ClassName"), GetSimpleName(action.GetAttribute("Assembly"))));
            }
        }

        public int Count
        {
            get { return _actions.Count; }
        }

        public IEnumerator<WorkflowAction> GetEnumerator()
        {
            return _actions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Every activity element of the markup (not property elements such as "ns0:Foo.Bar"): elements of a
        /// "clr-namespace:Namespace;Assembly=Name, Version=..." namespace, of the workflow XAML namespace and of SharePoint
        /// 2013's activities namespace.
        /// </summary>
        private void ReadMarkup(XmlDocument doc)
        {
            foreach (XmlElement element in doc.SelectNodes("//*"))
            {
                if (element.LocalName.IndexOf('.') >= 0)
                {
                    continue;
                }

                var ns = element.NamespaceURI;
                if (ns.StartsWith(ClrNamespacePrefix, StringComparison.Ordinal))
                {
                    var parts = ns.Substring(ClrNamespacePrefix.Length).Split(new[] { ';' }, 2);
                    var assembly = parts.Length > 1 && parts[1].StartsWith("Assembly=", StringComparison.OrdinalIgnoreCase)
                        ? parts[1].Substring("Assembly=".Length)
                        : string.Empty;
                    _actions.Add(new WorkflowAction(parts[0] + "." + element.LocalName, GetSimpleName(assembly)));
                }
                else if (ns == WorkflowXamlNamespace)
                {
                    _actions.Add(new WorkflowAction("System.Workflow.Activities." + element.LocalName, "System.Workflow.Activities"));
                }
                else if (ns == SharePointActivitiesNamespace)
                {
                    _actions.Add(new WorkflowAction("Microsoft.SharePoint.WorkflowServices.Activities." + element.LocalName, "Microsoft.SharePoint.WorkflowServices.Activities"));
                }
            }
        }

        private static string GetSimpleName(string assemblyName)
        {
            if (string.IsNullOrEmpty(assemblyName))
            {
                return string.Empty;
            }
            var comma = assemblyName.IndexOf(',');
            return (comma >= 0 ? assemblyName.Substring(0, comma) : assemblyName).Trim();
        }
    }
}
