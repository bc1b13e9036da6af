namespace HarePoint.WorkflowManagement.Base
{
    /// <summary>
    /// The kind of a role definition (same values as SharePoint's RoleType).
    /// </summary>
    public enum RoleType
    {
        None,
        Guest,
        Reader,
        Contributor,
        WebDesigner,
        Administrator,
        Editor
    }
}
