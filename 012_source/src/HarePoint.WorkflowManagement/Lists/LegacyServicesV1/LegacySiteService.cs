/*
 * Implements the site-service interface with getters for the list item, lists collection and list
 * services, and each of them throws NotImplementedException when called.
 */
using System;

namespace HarePoint.WorkflowManagement.Lists.LegacyServicesV1
{
    internal class LegacySiteService : ISharePointSiteService
    {
        public ISharePointListItemService GetListItemService()
        {
            throw new NotImplementedException();
        }

        public ISharePointListsCollectionService GetListsCollectionService()
        {
            throw new NotImplementedException();
        }

        public ISharePointListService GetListService()
        {
            throw new NotImplementedException();
        }
    }
}
