namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// What to do when an item being uploaded already exists on the target site.
    /// </summary>
    public enum MigrationItemAlreadyExists
    {
        /// <summary>Stop with <see cref="MigrationItemAlreadyExistsException"/>.</summary>
        Cancel,

        /// <summary>Add to the existing item.</summary>
        Merge,

        /// <summary>Delete the existing item and upload.</summary>
        Overwrite,

        /// <summary>Overwrite only when the uploaded item is newer.</summary>
        OverwriteIfNewer,

        /// <summary>Upload under a new name.</summary>
        Rename
    }
}
