/*
 * Event data with an optional error and a settable Handled flag.
 */
using System;

namespace HarePoint.WorkflowManagement
{
    public class UserActionRequiredEventArgs : EventArgs
    {
        public UserActionRequiredEventArgs() { }

        public UserActionRequiredEventArgs(Exception exception)
        {
            // Only this constructor requires an exception; the parameterless one leaves Error
            // null.
            if (exception == null)
            {
                throw new ArgumentNullException("e");
            }
            Error = exception;
        }

        public bool Handled { get; set; }
        public Exception Error { get; protected set; }
    }
}
