using System;
using System.Diagnostics;

namespace HarePoint.WorkflowManagement.Lists
{
  /// <summary>
  /// Represents item, list or site basic properties.
  /// </summary>
  [DebuggerDisplay("Title = {Title}")]
  public class SharePointObjectBasic
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="SharePointObjectBasic" /> class.
    /// </summary>
    /// <param name="id">The id.</param>
    /// <param name="title">The title.</param>
    public SharePointObjectBasic(Guid id, string title)
    {
      if (string.IsNullOrWhiteSpace(title))
      {
        throw new ArgumentException("The title cannot be null or empty.");
      }

      this.Id = id;
      this.Title = title;
    }

    /// <summary>
    /// Gets the field id.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Gets the field title.
    /// </summary>
    public string Title { get; set; }
  }
}
