using System.Collections.Generic;
using System.Linq;

namespace HarePoint.WorkflowManagement.ContentTypes
{
    /// <summary>
    /// Represents ContentTypeItem collection
    /// </summary>
    public class ContentTypeItemCollection : List<ContentTypeItem>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ContentTypeItemCollection"/> class.
        /// </summary>
        public ContentTypeItemCollection()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ContentTypeItemCollection"/> class.
        /// </summary>
        /// <param name="items">The items.</param>
        public ContentTypeItemCollection(IEnumerable<ContentTypeItem> items)
            : base(items)
        {
        }

        /// <summary>
        /// Gets the by name.
        /// </summary>
        /// <param name="title">The title.</param>
        /// <returns></returns>
        public ContentTypeItem GetByName(string title)
        {
            return this.Where(ct => ct.Title == title).FirstOrDefault();
        }

        /// <summary>
        /// Gets the by id.
        /// </summary>
        /// <param name="contentTypeId">The content type id.</param>
        /// <returns></returns>
        public ContentTypeItem GetById(string contentTypeId)
        {
            return this.Where(ct => ct.ContentTypeId == contentTypeId).FirstOrDefault();
        }
    }
}
