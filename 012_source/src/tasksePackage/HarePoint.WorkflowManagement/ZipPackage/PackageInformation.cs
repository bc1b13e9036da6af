using System.Runtime.Serialization;

namespace HarePoint.WorkflowManagement.ZipPackage
{
    /// <summary>
    ///     Represents information about zip package.
    /// </summary>
    [DataContract(Namespace = "")]
    public class PackageInformation
    {
        /// <summary>
        ///     Current package version.
        /// </summary>
        public static readonly int CurrentVersion = 1;

        public PackageInformation()
        {
            Version = CurrentVersion;
        }

        [DataMember]
        public int Version { get; private set; }
    }
}
