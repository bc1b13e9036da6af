using System;

namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// Represents basic list item properties.
    /// </summary>
    public class SharePointListItemBasic
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SharePointListItemBasic"/> class.
        /// </summary>
        /// <param name="id">The item id.</param>
        /// <exception cref="ArgumentException"><paramref name="id"/> is less than zero.</exception>
        public SharePointListItemBasic(int id)
        {
            if (id < 0)
            {
                throw new ArgumentException($"{nameof(id)} must be non-negative value.");
            }

            this.Id = id;
        }

        /// <summary>
        /// Gets the item id.
        /// </summary>
        public int Id { get; set; }
    }
}
