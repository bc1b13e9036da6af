using System;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// The exception that is thrown when SharePoint refuses to delete a list because a property of it prevents
    /// moving it to the recycle bin.
    /// </summary>
    public class DeleteProtectedListException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeleteProtectedListException"/> class.
        /// </summary>
        public DeleteProtectedListException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
