/*
 * Fetches list items without a CAML filter and picks items in memory with a caller-supplied
 * predicate. The predicate runs on each downloaded page, and only items it accepts, that the base
 * check also accepts, appear in Items.
 */
using System;

using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement.CsomHelpers.Caml
{
    internal class CamlGetItemsWithAcceptor : CamlGetItems
    {
        private readonly Func<ListItem, bool> _acceptItem;

        public CamlGetItemsWithAcceptor(List list, ViewSettings viewSettings, Func<ListItem, bool> acceptItem)
            : base(list, new EmptyCamlWhere(), viewSettings)
        {
            this._acceptItem = acceptItem ?? throw new ArgumentNullException("acceptItem");
        }

        protected override bool OnItemFound(ListItem item)
        {
            // A rejected item is dropped without reaching the base check, and an accepted one
            // still needs the base check to pass.
            if (!_acceptItem(item))
            {
                return false;
            }

            return base.OnItemFound(item);
        }
    }
}
