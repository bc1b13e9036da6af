namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// The kind of SharePoint 2013 workflow definitions to enumerate.
    /// </summary>
    public enum WorkflowType
    {
        Workflow
    }
}
