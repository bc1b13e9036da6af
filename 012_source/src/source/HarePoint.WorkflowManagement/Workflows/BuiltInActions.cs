using System;
using System.Collections.Generic;
using System.Linq;

namespace HarePoint.WorkflowManagement.Workflows
{
    /// <summary>
    /// Knows Microsoft's own workflow activities: the workflow runtime (System.Workflow.*) and SharePoint's action
    /// assemblies (Microsoft.SharePoint.WorkflowActions, Microsoft.Office.Workflow.Actions), and which of them are
    /// actions a user adds in SharePoint Designer (counted) rather than the scaffolding SharePoint Designer generates.
    /// </summary>
    public static class BuiltInActions
    {
        private static readonly string[] BuiltInAssemblies =
        {
            "System.Workflow.Activities",
            "System.Workflow.ComponentModel",
            "System.Workflow.Runtime",
            "Microsoft.SharePoint.WorkflowActions",
            "Microsoft.Office.Workflow.Actions",
            "Microsoft.SharePoint"
        };

        private static readonly string[] ActionNamespaces =
        {
            "Microsoft.SharePoint.WorkflowActions.",
            "Microsoft.Office.Workflow.Actions."
        };

        /// <summary>
        /// Activities SharePoint Designer generates around the user's actions: the workflow root and its variables,
        /// activation, and the helpers that evaluate lookups and dynamic strings inside actions.
        /// </summary>
        private static readonly HashSet<string> Scaffolding = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "RootWorkflowActivityWithData",
            "WorkflowDataField",
            "ApplyActivation",
            "OnWorkflowActivated",
            "LookupActivity",
            "FindValueActivity",
            "DynamicStringActivity",
            "ImpersonationSequence"
        };

        /// <summary>
        /// Returns true when the (simple) assembly name is one of Microsoft's workflow assemblies.
        /// </summary>
        public static bool IsBuiltInAssembly(string assemblyName)
        {
            return BuiltInAssemblies.Contains(assemblyName ?? string.Empty, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true when the class is one of SharePoint's own workflow actions a user adds to a workflow.
        /// </summary>
        public static bool IsCountableBuiltIn(string className)
        {
            if (string.IsNullOrEmpty(className))
            {
                return false;
            }

            var ns = ActionNamespaces.FirstOrDefault(n => className.StartsWith(n, StringComparison.Ordinal));
            if (ns == null)
            {
                return false;
            }

            var name = className.Substring(ns.Length);
            var dot = name.LastIndexOf('.');
            if (dot >= 0)
            {
                name = name.Substring(dot + 1);
            }
            return !Scaffolding.Contains(name);
        }
    }
}
