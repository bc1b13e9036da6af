using HarePoint.WorkflowMigrator.Common.ClaimsAuth;

namespace HarePoint.WorkflowMigrator.Common
{
    /// <summary>
    /// Names SharePoint gives to the lists it creates for a workflow.
    /// </summary>
    public static class SharePointUtils
    {
        /// <summary>
        /// Gets the suffix of the name of a workflow's own task list ("&lt;workflow&gt; Tasks").
        /// </summary>
        public static string GetTaskListName(ClientContextEx context)
        {
            return "Tasks";
        }

        /// <summary>
        /// Gets the suffix of the name of a workflow's own history list ("&lt;workflow&gt; History").
        /// </summary>
        public static string GetHistoryListName(ClientContextEx context)
        {
            return "History";
        }
    }
}
