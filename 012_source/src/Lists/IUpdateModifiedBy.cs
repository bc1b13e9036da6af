using System;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// Sets the Modified and Modified By values of a target list item after it has been written.
    /// </summary>
    public interface IUpdateModifiedBy
    {
        void UpdateModifiedBy(int listItemId, DateTime modified, FieldUserValue modifiedBy);
    }
}
