namespace HarePoint.WorkflowManagement
{
    /// <summary>
    ///     Settings for the specific WorkflowMigrator.
    /// </summary>
    public class MigratorSettings
    {
    }
}
