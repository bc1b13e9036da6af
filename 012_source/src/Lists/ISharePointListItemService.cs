namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// Access to the list items of one site (no operation is called through it yet).
    /// </summary>
    public interface ISharePointListItemService
    {
    }
}
