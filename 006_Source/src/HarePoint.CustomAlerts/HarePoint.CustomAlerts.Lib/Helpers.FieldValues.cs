using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;

namespace HarePoint.CustomAlerts.Lib
{
    public static partial class Helpers
    {
        /// <summary>
        /// The label of a managed metadata value, or the labels of a collection joined by "; ".
        /// </summary>
        public static string ConvertToTaxonomyFieldValue(object value, bool isCollection)
        {
            IEnumerable<TaxonomyFieldValue> values = isCollection ? (IEnumerable<TaxonomyFieldValue>)value : new[] { (TaxonomyFieldValue)value };
            return string.Join("; ", values.Select(v => v.Label));
        }

        /// <summary>
        /// The value of a lookup ("id;#value"), or the values of a collection joined by "; ".
        /// </summary>
        public static string ConvertToLookupFieldValue(object value, bool isCollection)
        {
            IEnumerable<SPFieldLookupValue> values = isCollection ? (IEnumerable<SPFieldLookupValue>)value : new[] { new SPFieldLookupValue(value.ToString()) };
            return string.Join("; ", values.Select(v => v.LookupValue));
        }
    }
}
