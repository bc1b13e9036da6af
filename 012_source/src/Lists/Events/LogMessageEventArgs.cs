using System;

namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// Provides data for Log Message events.
    /// </summary>
    public class LogMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of <see cref="LogMessageEventArgs"/> class.
        /// </summary>
        /// <param name="message">The log message.</param>
        public LogMessageEventArgs(string message)
        {
            this.Message = message;
        }

        /// <summary>
        /// Gets the log message
        /// </summary>
        public string Message { get; }
    }
}
