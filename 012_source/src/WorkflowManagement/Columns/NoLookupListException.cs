/*
 * Raised when a lookup column's list title has no match among the target site's lists.
 */
using System;

namespace HarePoint.WorkflowManagement.Columns
{
    class NoLookupListException : ApplicationException
    {
        public NoLookupListException(ColumnItem column)
            : base(string.Format(Resource.StrErrorNoLookupList, column.LookupList, column.Title))
        {

        }
    }
}
