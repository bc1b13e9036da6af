// Stand-in for DevExpress XtraCharts namespaces that part 013 names in using directives only: not the real product.
namespace DevExpress.XtraCharts.Native
{
    internal static class NamespaceAnchor
    {
    }
}
