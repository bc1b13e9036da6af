// Stand-in for SharePoint's managed metadata field values. Not the real product.

namespace Microsoft.SharePoint.Taxonomy
{
    public class TaxonomyFieldValue
    {
        public string Label { get; set; }
    }
}
