namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// An object that carries named meta properties for the migration code.
    /// </summary>
    public interface ITagPropertyHolder
    {
        T GetTagProperty<T>(string propertyName);

        bool HasTagProperty(string propertyName);

        void SetTagProperty<T>(string propertyName, T value);
    }
}
