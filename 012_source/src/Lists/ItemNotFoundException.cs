using System;

namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// The exception that is thrown when an object (folder, list, field) is not found on a site.
    /// </summary>
    public class ItemNotFoundException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ItemNotFoundException"/> class.
        /// </summary>
        public ItemNotFoundException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemNotFoundException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="url">The URL of the site or list searched.</param>
        /// <param name="innerException">The inner exception.</param>
        public ItemNotFoundException(string message, Uri url, Exception innerException)
            : base(message, innerException)
        {
            Url = url;
        }

        /// <summary>
        /// Gets the URL of the site or list searched.
        /// </summary>
        public Uri Url { get; private set; }
    }
}
