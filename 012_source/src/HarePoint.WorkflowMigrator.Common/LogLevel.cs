namespace HarePoint.WorkflowMigrator.Common
{
    /// <summary>
    /// The level of a message written to a <see cref="LogFile"/>, from the most detailed to errors.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Verbose,
        Info,
        Error
    }
}
