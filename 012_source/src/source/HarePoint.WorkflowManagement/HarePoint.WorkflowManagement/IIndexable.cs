namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// An object that gives its own key (see <see cref="Set{TKey, TVal}"/>).
    /// </summary>
    /// <typeparam name="T">The key type.</typeparam>
    public interface IIndexable<T>
    {
        /// <summary>
        /// Gets the key of the object.
        /// </summary>
        T GetIdx();
    }
}
