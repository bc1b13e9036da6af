namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// What the legacy workflow importer does when the workflow already exists on the target site.
    /// </summary>
    public enum AlreadyExistsAction
    {
        Cancel,
        Overwrite,
        Rename
    }
}
