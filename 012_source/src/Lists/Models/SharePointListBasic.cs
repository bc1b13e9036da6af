using System;

namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// Basic properties of a list: id and title.
    /// </summary>
    public class SharePointListBasic : SharePointObjectBasic
    {
        public SharePointListBasic(Guid id, string title)
            : base(id, title)
        {
        }
    }
}
