// Stand-in for SharePoint's managed metadata field values. Not the real product.
using System.Collections.Generic;

namespace Microsoft.SharePoint.Taxonomy
{
    public class TaxonomyFieldValue
    {
        public string Label { get; set; }
    }

    public class TaxonomyFieldValueCollection : List<TaxonomyFieldValue>
    {
    }
}
