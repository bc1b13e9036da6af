using HarePoint.WorkflowManagement.Lists;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// Gives the services that read and write the lists of a site.
    /// </summary>
    public interface ISharePointSiteService
    {
        /// <summary>Gets the service for the fields and items of a list.</summary>
        ISharePointListService GetListService();

        /// <summary>Gets the service for the site's collection of lists.</summary>
        ISharePointListsCollectionService GetListsCollectionService();

        /// <summary>Gets the service for single list items.</summary>
        ISharePointListItemService GetListItemService();
    }
}
