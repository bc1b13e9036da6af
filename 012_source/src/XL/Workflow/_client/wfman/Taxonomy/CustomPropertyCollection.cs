using System;
using System.Collections.Generic;

namespace HarePoint.WorkflowManagement.Taxonomy
{
    /// <summary>
    /// Custom properties (name, value) of a term set or a term.
    /// </summary>
    public class CustomPropertyCollection : Dictionary<string, string>
    {
        public CustomPropertyCollection()
            : base(StringComparer.Ordinal)
        {
        }

        public CustomPropertyCollection(IDictionary<string, string> properties)
            : base(properties, StringComparer.Ordinal)
        {
        }
    }
}
