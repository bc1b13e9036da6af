// Stand-in for DevExpress XtraPrinting's layout enumerations (DevExpress.XtraPrinting): not the real product.
namespace DevExpress.XtraPrinting
{
    public enum TextAlignment
    {
        TopLeft,
        MiddleCenter
    }

    public enum ColumnLayout
    {
        DownThenAcross
    }
}
