namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// What a SharePoint Designer workflow is bound to (its wfconfig Category and where it is published).
    /// </summary>
    public enum WorkflowTemplateType
    {
        Unknown,
        Site,
        List,
        Reusable,
        GloballyReusable,
        ContentType
    }
}
