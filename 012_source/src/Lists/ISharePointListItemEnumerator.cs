namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// Enumerates the items of a list page by page (no operation is called through it yet).
    /// </summary>
    public interface ISharePointListItemEnumerator
    {
    }
}
