namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// The user's answer to a network error that persisted after all retries.
    /// </summary>
    public enum RetriableNetworkErrorDialogResult
    {
        Cancel,
        Retry
    }
}
