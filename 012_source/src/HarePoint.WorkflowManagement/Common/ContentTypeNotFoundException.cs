using System;

namespace HarePoint.WorkflowManagement.ContentTypes
{
    /// <summary>
    /// Represents ContentTypeNotFoundException
    /// </summary>
    public class ContentTypeNotFoundException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ContentTypeNotFoundException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public ContentTypeNotFoundException(string message)
            : base(message)
        {
        }
    }
}
