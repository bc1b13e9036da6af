namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// The user's answer when a file could not be copied; the default value cancels.
    /// </summary>
    public enum FileCopyFailedDialogResult
    {
        Cancel,
        Retry,
        SkipAll
    }
}
