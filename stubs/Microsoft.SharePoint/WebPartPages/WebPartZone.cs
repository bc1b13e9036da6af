// Stand-in for SharePoint's web part zone: a plain container the page's web part manager places web parts in.
// Not the real product.
using System.Web.UI;

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPartZone : Control
    {
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>Stand-in for SharePoint's web part base: an ASP.NET web part that knows its zone.</summary>
    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        public string ZoneID { get; set; }
    }
}
