namespace FenmeBex.Installer.Core
{
    /// <summary>
    /// SharePoint generation.
    /// </summary>
    public enum SPGeneration
    {
        Undefined,
        SP2007,
        SP2010,
        SP2013,
        SP2016,
        SP2019
    }
}
