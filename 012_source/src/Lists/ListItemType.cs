namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// The kind of a migrated list.
    /// </summary>
    public enum ListItemType
    {
        List,
        DocumentLibrary
    }
}
