using System;

namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// The exception that is thrown when a field is not found in a list.
    /// </summary>
    /// <seealso cref="T:HarePoint.WorkflowManagement.Lists.ItemNotFoundException" />
    public class FieldNotFoundException : Lists.ItemNotFoundException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FieldNotFoundException"/> class.
        /// </summary>
        public FieldNotFoundException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FieldNotFoundException" /> class.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="listUrl">The list URL.</param>
        public FieldNotFoundException(string fieldName, Uri listUrl)
            : this(fieldName, listUrl, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FieldNotFoundException" /> class.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="listUrl">The list URL.</param>
        /// <param name="innerException">The inner exception.</param>
        public FieldNotFoundException(string fieldName, Uri listUrl, Exception innerException)
            : base($"The field '{fieldName}' doesn't exist on the list {listUrl}", listUrl, innerException)
        {
        }
    }
}
