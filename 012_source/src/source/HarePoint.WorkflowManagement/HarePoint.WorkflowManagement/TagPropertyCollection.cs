/*
 * Gives a string-keyed property bag whose key lookups ignore case.
 */
using System;
using System.Collections.Generic;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// Keys differing only in case, such as "Color" and "color", share one entry, so Add with both
    /// throws.
    /// </summary>
    internal class TagPropertyCollection : Dictionary<string, object>
    {
        /// <summary>
        /// Constructor.
        /// We must use OrdinalIgnoreCase.
        /// </summary>
        public TagPropertyCollection()
            : base(StringComparer.OrdinalIgnoreCase)
        { }
    }
}
