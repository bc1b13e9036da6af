// Stand-in for DevExpress's summary kinds (DevExpress.Data.SummaryItemType): not the real product.
namespace DevExpress.Data
{
    public enum SummaryItemType
    {
        Sum,
        Min,
        Max,
        Count,
        Custom,
        Average,
        None
    }
}
