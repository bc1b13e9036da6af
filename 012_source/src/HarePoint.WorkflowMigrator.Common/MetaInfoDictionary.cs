using System;
using System.Collections.Generic;

namespace HarePoint.WorkflowMigrator.Common
{
    /// <summary>
    /// The meta-info (vti_* properties with typed values) sent with a document uploaded over FrontPage RPC.
    /// </summary>
    public class MetaInfoDictionary : Dictionary<string, string>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MetaInfoDictionary"/> class (keys ignore case).
        /// </summary>
        public MetaInfoDictionary()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
