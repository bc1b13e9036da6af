using System;
using System.Globalization;

namespace HarePoint.WorkflowMigrator.Common
{
    /// <summary>
    /// The names of the FrontPage RPC meta-info properties of a document and the forms of their values
    /// ("TW|" for a time, "SW|" for a string).
    /// </summary>
    public static class MetaInfoProperty
    {
        /// <summary>The creator of the document.</summary>
        public static readonly string Author = "vti_author";

        /// <summary>The last editor of the document.</summary>
        public static readonly string ModifiedBy = "vti_modifiedby";

        /// <summary>The creation time of the document.</summary>
        public static readonly string TimeCreated = "vti_timecreated";

        /// <summary>The last modification time of the document.</summary>
        public static readonly string TimeLastModified = "vti_timelastmodified";

        /// <summary>
        /// Formats a time as a meta-info time value (UTC), e.g. "TW|05 Mar 2014 10:20:30 -0000".
        /// </summary>
        public static string FromDateTime(DateTime value)
        {
            return "TW|" + value.ToUniversalTime().ToString("dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " -0000";
        }

        /// <summary>
        /// Formats a string as a meta-info string value ("SW|value"); a value that already carries its type is kept.
        /// </summary>
        public static string FromString(string value)
        {
            if (value != null && value.Length > 3 && value[2] == '|' && char.IsUpper(value[0]) && char.IsUpper(value[1]))
            {
                return value;
            }

            return "SW|" + value;
        }
    }
}
