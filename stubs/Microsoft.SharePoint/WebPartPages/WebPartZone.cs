// Stand-in for SharePoint's web part zone: a plain container. Not the real product.
using System.Web.UI;

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPartZone : Control
    {
        public string Title { get; set; }
    }
}
