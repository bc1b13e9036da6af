using System;

namespace HarePoint.SharePoint.Common
{
    /// <summary>
    /// The exception that is thrown when an object was changed on the server since it was loaded ("Version conflict").
    /// </summary>
    public class VersionConflictException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VersionConflictException"/> class.
        /// </summary>
        public VersionConflictException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
