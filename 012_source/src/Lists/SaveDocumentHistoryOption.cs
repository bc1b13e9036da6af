namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// Which earlier document versions are saved along with the current one (ordered: each includes the previous).
    /// </summary>
    public enum SaveDocumentHistoryOption
    {
        None,
        SaveMajorVersions,
        SaveMajorAndMinorVersions
    }
}
