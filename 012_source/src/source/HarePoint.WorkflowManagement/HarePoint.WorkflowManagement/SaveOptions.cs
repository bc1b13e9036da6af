namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// What to save when migration items are saved into a package.
    /// </summary>
    public class SaveOptions
    {
        /// <summary>
        /// Gets or sets whether the earlier versions of documents are saved too.
        /// </summary>
        public bool IsSaveFileHistoryVersions { get; set; }
    }
}
