// Stand-in for DevExpress namespaces that parts 008 and 013 name in using directives only: not the real product. Each
// holds one empty internal type, so that the directive resolves; nothing of theirs is called.
namespace DevExpress.Data.Linq.Helpers
{
    internal static class NamespaceAnchor
    {
    }
}

namespace DevExpress.Data.Utils
{
    internal static class NamespaceAnchor
    {
    }
}

namespace DevExpress.Web.ASPxGridView.Export
{
    internal static class NamespaceAnchor
    {
    }
}

namespace DevExpress.Web.ASPxPopupControl
{
    internal static class NamespaceAnchor
    {
    }
}

namespace DevExpress.Web.ASPxDataView
{
    internal static class NamespaceAnchor
    {
    }
}

namespace DevExpress.Web.ASPxGridView.Rendering
{
    internal static class NamespaceAnchor
    {
    }
}
