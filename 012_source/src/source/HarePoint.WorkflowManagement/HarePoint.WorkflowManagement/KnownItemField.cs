namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// Internal names of the standard list item fields.
    /// </summary>
    public static class KnownItemField
    {
        public const string Attachments = "Attachments";
        public const string CreatedBy = "Author";
        public const string Modified = "Modified";
        public const string ModifiedBy = "Editor";
    }
}
