using System;
using System.Collections.Generic;
using System.Linq;
using HarePoint.WorkflowManagement.CsomHelpers.Caml;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// Reads a site's lists, fields and items over CSOM.
    /// </summary>
    public class SharePointSiteService : ISharePointSiteService
    {
        private readonly ClientContextEx _context;

        public SharePointSiteService(ClientContextEx context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public ISharePointListService GetListService()
        {
            return new ListService(_context);
        }

        public ISharePointListsCollectionService GetListsCollectionService()
        {
            return new ListsCollectionService(_context);
        }

        public ISharePointListItemService GetListItemService()
        {
            return new ListItemService();
        }

        private sealed class ListService : ISharePointListService
        {
            private readonly ClientContextEx _context;

            public ListService(ClientContextEx context)
            {
                _context = context;
            }

            public Uri ListUrl
            {
                get { return new Uri(_context.Url); }
            }

            public IEnumerable<SharePointColumnBasic> GetFieldsBasic(Guid listId)
            {
                FieldCollection fields = null;
                _context.Execute(() =>
                {
                    fields = _context.Web.Lists.GetById(listId).Fields;
                    _context.Load(fields, fs => fs.Include(f => f.Id, f => f.Title, f => f.InternalName));
                });
                return fields.ToArray()
                    .Where(f => !string.IsNullOrWhiteSpace(f.Title))
                    .Select(f => new SharePointColumnBasic(f.Id, f.Title, f.InternalName))
                    .ToArray();
            }

            public IEnumerable<SharePointListItemBasic> GetItems(Guid listId)
            {
                return GetItems(listId, new string[0]);
            }

            public IEnumerable<SharePointListItemBasic> GetItemsFromFolder(Guid listId, string folderServerRelativeUrl)
            {
                if (string.IsNullOrWhiteSpace(folderServerRelativeUrl))
                {
                    throw new ArgumentException("The parameter cannot be empty.", nameof(folderServerRelativeUrl));
                }

                return GetItems(listId, new[] { folderServerRelativeUrl });
            }

            private IEnumerable<SharePointListItemBasic> GetItems(Guid listId, string[] folders)
            {
                var query = new CamlGetItemsFactory(_context.Web.Lists.GetById(listId))
                    .CreateAllItemsQuery(folders, CamlQueryScope.RecursiveAll, "ID");
                var result = new List<SharePointListItemBasic>();
                while (query.HasMoreItems)
                {
                    query.DownloadNextPage();
                    result.AddRange(query.Items.Select(i => new SharePointListItemBasic(i.Id)));
                }

                return result;
            }
        }

        private sealed class ListsCollectionService : ISharePointListsCollectionService
        {
            private readonly ClientContextEx _context;

            public ListsCollectionService(ClientContextEx context)
            {
                _context = context;
            }

            public IEnumerable<SharePointListBasic> GetListsBasic()
            {
                ListCollection lists = null;
                _context.Execute(() =>
                {
                    lists = _context.Web.Lists;
                    _context.Load(lists, ls => ls.Include(l => l.Id, l => l.Title));
                });
                return lists.ToArray().Select(l => new SharePointListBasic(l.Id, l.Title)).ToArray();
            }
        }

        private sealed class ListItemService : ISharePointListItemService
        {
        }
    }
}
