namespace HarePoint.WorkflowManagement.Columns
{
    /// <summary>
    /// An item that may depend on other items of its kind (e.g. a calculated column on the columns of its formula).
    /// </summary>
    /// <typeparam name="T">The item type.</typeparam>
    public interface IDependable<T>
    {
        /// <summary>
        /// Returns whether this item depends on <paramref name="rhs"/>.
        /// </summary>
        bool IsDependOn(T rhs);
    }
}
