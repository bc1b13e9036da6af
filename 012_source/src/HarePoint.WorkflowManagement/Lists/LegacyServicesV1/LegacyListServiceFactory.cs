/*
 * Chooses a legacy list service for an item: one built from a clone of its site context, otherwise
 * an adapter over the item when it has a zip file, otherwise an InvalidOperationException.
 */
using IO = System.IO;

namespace HarePoint.WorkflowManagement.Lists.LegacyServicesV1
{
    public static class LegacyListServiceFactory
    {
        public static ISharePointListService Create(ListItem item)
        {
            if (item.Context != null)
            {
                return new SharePointSiteService(item.Context.Clone()).GetListService();
            }
            else if (item.ZipFile != null)
            {
                return new ListItemToListService(item);
            }
            throw new System.InvalidOperationException();
        }
    }
}
