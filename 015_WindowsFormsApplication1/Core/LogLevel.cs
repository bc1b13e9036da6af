namespace FenmeBex.Installer.Core
{
    /// <summary>
    /// Level of a log record.
    /// </summary>
    public enum LogLevel
    {
        Separator,
        Debug,
        Information
    }
}
