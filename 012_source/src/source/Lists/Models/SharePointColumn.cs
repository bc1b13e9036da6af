using System;

namespace HarePoint.WorkflowManagement.Lists
{
  /// <summary>
  /// Basic field properties.
  /// </summary>
  public class SharePointColumnBasic : SharePointObjectBasic
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SharePointColumnBasic" /> class.
        /// </summary>
        /// <param name="id">The id of the field.</param>
        /// <param name="title">The title of the field.</param>
        /// <param name="internalName">The internal name of the field.</param>
        /// <exception cref="ArgumentNullException"><paramref name="internalName" /> is null.</exception>
        public SharePointColumnBasic(Guid id, string title, string internalName)
          : base(id, title)
        {
          this.InternalName = internalName ?? throw new ArgumentNullException(nameof(internalName));
        }

        public string InternalName { get; set; }
    }
}
