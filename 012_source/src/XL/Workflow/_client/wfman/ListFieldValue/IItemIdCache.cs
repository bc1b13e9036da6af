namespace HarePoint.WorkflowManagement.ListFieldValues
{
    /// <summary>
    /// Maps the item ids of a migrated source list to the ids its items got on the target list.
    /// </summary>
    public interface IItemIdCache
    {
        bool TryGetValue(int sourceItemId, out int targetItemId);
    }
}
