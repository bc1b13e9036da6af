using System;

namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// The exception that is thrown when a list is not found in a site.
    /// </summary>
    /// <seealso cref="T:HarePoint.WorkflowManagement.Lists.ItemNotFoundException" />
    public class ListNotFoundException : Lists.ItemNotFoundException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ListNotFoundException"/> class.
        /// </summary>
        public ListNotFoundException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ListNotFoundException" /> class.
        /// </summary>
        /// <param name="listName">Name of the list.</param>
        /// <param name="siteUrl">The site URL.</param>
        public ListNotFoundException(string listName, Uri siteUrl)
            : this(listName, siteUrl, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ListNotFoundException" /> class.
        /// </summary>
        /// <param name="listName">Name of the list.</param>
        /// <param name="siteUrl">The site URL.</param>
        /// <param name="innerException">The inner exception.</param>
        public ListNotFoundException(string listName, Uri siteUrl, Exception innerException)
            : base($"The list '{listName}' doesn't exist on the site {siteUrl}", siteUrl, innerException)
        {
        }
    }
}
