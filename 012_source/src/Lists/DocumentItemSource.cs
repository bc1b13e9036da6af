using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarePoint.WorkflowMigrator.FilesUploadWizard;

namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// The items of a migrated list (read from the site or from a package), optionally only those under given folders.
    /// </summary>
    public class DocumentItemSource : IDocumentItemSource
    {
        private readonly ListItem _list;
        private readonly ISharePointListService _listService;
        private readonly string[] _folders;

        public DocumentItemSource(ListItem list, ISharePointListService listService, IEnumerable<string> folders)
        {
            _list = list ?? throw new ArgumentNullException(nameof(list));
            _listService = listService ?? throw new ArgumentNullException(nameof(listService));
            _folders = (folders ?? new string[0]).Where(f => !string.IsNullOrWhiteSpace(f)).ToArray();
        }

        /// <summary>Gets the number of items to upload.</summary>
        public int? ItemCount
        {
            get
            {
                if (_folders.Length == 0)
                    return _listService.GetItems(_list.Id).Count();

                return _folders.Sum(f => _listService.GetItemsFromFolder(_list.Id, f).Count());
            }
        }

        public IEnumerator<Item> GetEnumerator()
        {
            if (_folders.Length == 0)
                return _list.Items.GetEnumerator();

            if (_list.Context != null)
                return _list.GetItemsFromFolderList(_folders).GetEnumerator();

            var prefixes = _folders.Select(f => f.TrimEnd('/') + "/").ToArray();
            return _list.Items
                .Where(i => prefixes.Any(p => i.FileRef.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                .GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
