/*
 * Wraps an exception, reusing its message and keeping it as the inner exception.
 */
using System;

namespace HarePoint.WorkflowManagement
{
    internal class PagedQueryException
        : Exception
    {
        public PagedQueryException(Exception e)
            : base(e.Message, e)
        {
        }
    }
}
