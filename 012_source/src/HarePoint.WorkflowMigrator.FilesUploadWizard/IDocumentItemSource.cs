using System.Collections.Generic;
using HarePoint.WorkflowManagement.Lists;

namespace HarePoint.WorkflowMigrator.FilesUploadWizard
{
    /// <summary>
    /// A source of list items (documents, folders, list items) to be uploaded into a target list.
    /// </summary>
    public interface IDocumentItemSource : IEnumerable<Item>
    {
        /// <summary>Gets the number of items, if known.</summary>
        int? ItemCount { get; }
    }
}
