/*
 * Answers list queries from a ListItem that is already in memory rather than from a server,
 * projecting its Columns and Items collections into basic models. Each query first checks that the
 * requested list id equals the wrapped item's Id, so one instance answers for exactly one list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarePoint.WorkflowManagement.Columns;

namespace HarePoint.WorkflowManagement.Lists.LegacyServicesV1
{
    internal sealed class ListItemToListService : ISharePointListService
    {
        private readonly ListItem list;

        public ListItemToListService(ListItem list)
        {
            this.list = list ?? throw new ArgumentNullException("list");
        }

        public Uri ListUrl
        {
            get
            {
                if (list.Context != null)
                {
                    return new Uri(list.Context.Url);
                }
                return new Uri("file://" + list.ZipFile.Name);
            }
        }

        public IEnumerable<SharePointColumnBasic> GetFieldsBasic(Guid listId)
        {
            ThrowNotCurrentList(listId);
            // The projection is deferred, so the results reflect the collections when they are
            // enumerated, not when this method is called.
            return list.Columns.Select(c => new SharePointColumnBasic(c.Id, c.Title, c.InternalName));
        }

        public IEnumerable<SharePointListItemBasic> GetItems(Guid listId)
        {
            ThrowNotCurrentList(listId);
            return list.Items.Select(i => new SharePointListItemBasic(i.Id));
        }

        public IEnumerable<SharePointListItemBasic> GetItemsFromFolder(Guid listId, string folderServerRelativeUrl)
        {
            if (string.IsNullOrWhiteSpace(folderServerRelativeUrl))
            {
                throw new System.ArgumentException("The parameter cannot be empty.", "folderServerRelativeUrl");
            }
            // A blank folder is rejected before the list id is checked.
            ThrowNotCurrentList(listId);
            // With the trailing slash dropped, "/sites/a/Lists/T/F/" matches items whose
            // FileDirRef is "/sites/a/Lists/T/F", compared case-insensitively.
            folderServerRelativeUrl = folderServerRelativeUrl.TrimEnd('/');
            return list.Items.Where(i => i.FileDirRef.Equals(folderServerRelativeUrl, StringComparison.OrdinalIgnoreCase))
                .Select(i => new SharePointListItemBasic(i.Id));
        }

        private void ThrowNotCurrentList(Guid listId)
        {
            if (listId != list.Id)
            {
                throw new InvalidOperationException("Current list service is configured for another list.");
            }
        }
    }
}
