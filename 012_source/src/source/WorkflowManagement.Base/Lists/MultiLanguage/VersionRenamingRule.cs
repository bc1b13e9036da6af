namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// Base class that defines a simply content versioning rule.
    /// </summary>
    public abstract class VersionRenamingRule : IVersionRenamingRule
    {
        /// <summary>
        /// When overridden, returns the suffix string according to the renaming rule.
        /// </summary>
        public abstract string GetSuffixString(int major, int minor);

        /// <summary>
        /// When overridden, checks if given file name represents a given object version.
        /// </summary>
        public abstract bool HasVersion(string filename);

        /// <summary>
        /// When overridden, parses a given version string and returns version as a major/minor pair.
        /// </summary>
        public abstract void ParseVersionFromFilename(string versionString, out int major, out int minor);

        /// <summary>
        /// When overridden, parses a file name ad returns a pair of original name and versions.
        /// </summary>
        public abstract void ParseVersionFromFilename(string filename, out string originalName, out int major, out int minor);

        /// <summary>/// 
        /// Gets the name with attached version sufix using this renaming rule.
        /// </summary>
        public virtual string GetString(ItemFileVersion version)
        {
            return GetSuffixString(version.MajorVersion, version.MinorVersion);
        }
    }
}
