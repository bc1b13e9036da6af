/*
 * Describes one list field and reads its value from an item as plain display text. Lookup and user
 * values are reduced to their display part, and calculated fields go through the field's text
 * formatter. A list subclass finds a description by its internal name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using HarePoint.KnowledgeBase.Data;
using HarePoint.KnowledgeBase.Diagnostics;

namespace HarePoint.KnowledgeBase.Data
{
    public class SPFieldDesc
    {
        public string StaticName { get; set; }

        public string Name { get; set; }

        public string Title { get; set; }

        public SPFieldType Type { get; set; }

        public string LookupList { get; set; }

        public Type FieldValueType { get; set; }

        public object GetFieldValue(SPListItem item)
        {
            object result = null;

            // Name is used as the item indexer key.
            result = item[Name];

            if (Type == SPFieldType.Lookup && result != null)
            {
                // A raw lookup value such as "5;#Paris" becomes "Paris".
                SPFieldLookupValue lookup = new SPFieldLookupValue(result.ToString());
                result = lookup.LookupValue;
            }

            if (Type == SPFieldType.User && result != null)
            {
                // Parsing depends on SPContext.Current, so this branch needs a SharePoint request
                // context.
                SPFieldUserValue lookup = new SPFieldUserValue(SPContext.Current.Web, result.ToString());
                result = lookup.LookupValue;
            }

            if (Type == SPFieldType.Calculated && result != null)
            {
                SPField field = item.Fields.GetFieldByInternalName(Name);
                try
                {
                    result = field.GetFieldValueAsText(result);
                }
                catch
                {
                    // If formatting throws, the raw "type;#value" string is split instead, so
                    // "string;#Total" becomes "Total". Values without ';' are returned unchanged.
                    string[] tokens = result.ToString().Split(';');
                    if (tokens.Length > 1)
                        result = tokens[1].Substring(1);
                }
            }

            return result;
        }
    }

    public class SPFieldDescCollection : List<SPFieldDesc>
    {
        /// <summary>
        /// Square brackets around the name are removed and the comparison ignores case. If several
        /// entries match, the last one wins, and null is returned when none match.
        /// </summary>
        public SPFieldDesc GetFieldByInternalName(string arg)
        {
            SPFieldDesc result = null;

            arg = arg.Trim('[', ']');

            foreach (SPFieldDesc itm in this)
            {
                if (arg.Equals(itm.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    result = itm;
                }
            }

            return result;
        }
    }
}
