namespace HarePoint.WorkflowManagement.Workflows
{
    /// <summary>
    /// The workflow engine (platform) a workflow runs on.
    /// </summary>
    public enum WorkflowEngineKind
    {
        /// <summary>SharePoint 2010 workflow engine (declarative XOML workflows).</summary>
        Engine2010,

        /// <summary>SharePoint 2013 workflow engine (Workflow Manager, XAML definitions).</summary>
        Engine2013
    }
}
