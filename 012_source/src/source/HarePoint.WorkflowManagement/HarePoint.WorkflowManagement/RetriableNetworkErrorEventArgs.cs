using System;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// Provides data for the event that asks the user whether to retry a query after a network error
    /// persisted through all retries.
    /// </summary>
    public class RetriableNetworkErrorEventArgs : UserActionRequiredEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RetriableNetworkErrorEventArgs"/> class.
        /// </summary>
        /// <param name="exception">The network error.</param>
        public RetriableNetworkErrorEventArgs(Exception exception)
            : base(exception)
        {
            Result = RetriableNetworkErrorDialogResult.Cancel;
        }

        /// <summary>
        /// Gets or sets the user's answer.
        /// </summary>
        public RetriableNetworkErrorDialogResult Result { get; set; }
    }
}
