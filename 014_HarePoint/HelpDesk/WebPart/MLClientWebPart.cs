using System.Web.UI.WebControls.WebParts;

namespace HarePoint.SharePoint.HelpDesk.WebPart
{
    /// <summary>
    /// HelpDesk's web part for users: their requests on the HelpDesk web.
    /// </summary>
    public class MLClientWebPart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string HelpDeskWebUrl { get; set; }
    }
}
