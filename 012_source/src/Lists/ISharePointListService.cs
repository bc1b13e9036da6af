using System;
using System.Collections.Generic;

namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// Reads the fields and items of the lists of one site.
    /// </summary>
    public interface ISharePointListService
    {
        Uri ListUrl { get; }

        IEnumerable<SharePointColumnBasic> GetFieldsBasic(Guid listId);

        IEnumerable<SharePointListItemBasic> GetItems(Guid listId);

        IEnumerable<SharePointListItemBasic> GetItemsFromFolder(Guid listId, string folderServerRelativeUrl);
    }
}
