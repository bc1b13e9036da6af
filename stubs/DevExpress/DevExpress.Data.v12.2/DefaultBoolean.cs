// Stand-in for DevExpress's three-state boolean (DevExpress.Utils.DefaultBoolean): not the real product.
namespace DevExpress.Utils
{
    public enum DefaultBoolean
    {
        True,
        False,
        Default
    }
}
