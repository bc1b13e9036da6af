using System;

namespace HarePoint.WorkflowManagement.Workflows
{
    /// <summary>
    /// An activity (action) of a workflow markup or of a site's actions list: its class and assembly.
    /// </summary>
    public class WorkflowAction
    {
        public WorkflowAction(string className, string assemblyName)
        {
            ClassName = className;
            AssemblyName = assemblyName;
        }

        /// <summary>Full class name, e.g. Microsoft.SharePoint.WorkflowActions.EmailActivity.</summary>
        public string ClassName { get; private set; }

        /// <summary>Simple assembly name (without version, culture and key).</summary>
        public string AssemblyName { get; private set; }

        /// <summary>True for activities of Microsoft's workflow runtime and of SharePoint's own action assemblies.</summary>
        public bool IsBuiltin
        {
            get { return BuiltInActions.IsBuiltInAssembly(AssemblyName); }
        }

        /// <summary>True for actions of HarePoint Workflow Extensions.</summary>
        public bool IsHarePoint
        {
            get
            {
                return (AssemblyName ?? string.Empty).StartsWith("HarePoint", StringComparison.OrdinalIgnoreCase)
                    || (ClassName ?? string.Empty).StartsWith("HarePoint", StringComparison.OrdinalIgnoreCase);
            }
        }

        public override string ToString()
        {
            return ClassName + ", " + AssemblyName;
        }
    }
}
