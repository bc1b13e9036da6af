using System;

namespace HarePoint.SharePoint.Common
{
    /// <summary>
    /// The exception that is thrown when a client query failed for a reason that may pass (a network failure,
    /// a busy or throttling server), so that the query can be sent again.
    /// </summary>
    public class RetriableContextException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RetriableContextException"/> class.
        /// </summary>
        public RetriableContextException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
