namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// A rule that names document versions saved as separate files and reads versions back from such names.
    /// </summary>
    public interface IVersionRenamingRule
    {
        string GetSuffixString(int major, int minor);

        bool HasVersion(string filename);

        void ParseVersionFromFilename(string versionString, out int major, out int minor);

        void ParseVersionFromFilename(string filename, out string originalName, out int major, out int minor);

        string GetString(ItemFileVersion version);
    }
}
