using System;

namespace FenmeBex.Installer.Core
{
    /// <summary>
    /// Error of the installation.
    /// </summary>
    [Serializable]
    public class SPInstallException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SPInstallException"/> class.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="innerException">Inner exception.</param>
        public SPInstallException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
