/*
 * Satisfies IUpdateModifiedBy while changing nothing; its only effect is rejecting a null user
 * value.
 */
using Microsoft.SharePoint.Client;
using System;

namespace HarePoint.WorkflowManagement.Lists.Services
{
    internal class DummyUpdateModifiedBy : IUpdateModifiedBy
    {
        public void UpdateModifiedBy(int listItemId, DateTime modified, FieldUserValue modifiedBy)
        {
            // The item id and date go unchecked, so any values pass.
            if (modifiedBy == null)
            {
                throw new ArgumentNullException(nameof(modifiedBy));
            }
        }
    }
}
