using System.Collections.Generic;

namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// Reads the lists of one site.
    /// </summary>
    public interface ISharePointListsCollectionService
    {
        IEnumerable<SharePointListBasic> GetListsBasic();
    }
}
