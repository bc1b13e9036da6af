/*
 * Shows a licensing banner on the page from the saved workflow monitor properties. The first load
 * stores the license summary in view state; a later postback that finds a different summary stores
 * the new one and redirects to the same URL. The banner is a yellow trial notice with the days
 * left, or a red violation notice.
 */
using System;

using System.Web;
using System.Web.UI;

using Microsoft.SharePoint.WebControls;

namespace HarePoint.WorkflowMonitor.ControlTemplates.WorkflowMonitor
{
    #region WFMLicensingStatus
    /// <summary>
    /// Represent class of user control
    /// WFM Licensing status
    /// </summary>
    public partial class WFMLicensingStatus : UserControl
    {
        protected UpdatePanel UpdateStatus;
        protected SPPageStatusSetter StatusLicensing;


        #region Events
        /// <summary>
        /// Trigger on hendle loading of page
        ///  the first, check status licensing cashed in viewstate
        /// </summary>
        /// <param name="sender">
        /// WFMLicensingStatus
        /// </param>
        /// <param name="e">
        /// Empty parametr
        /// </param>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Properties are read again on every request, including postbacks, so a license change
            // made elsewhere is seen on the next round trip.
            PropertyCollectionConst properties = new PropertyCollectionConst().GetSaveProperty();

            if (!IsPostBack)
            {
                ViewState["LicensingStatus"] = properties.Licensing.LicenseSummary;
            }

            // On a first load this comparison cannot differ, because view state was just set from
            // the same value.
            if (properties.Licensing.LicenseSummary != (LicensingWFM.LicenseSummary)ViewState["LicensingStatus"])
            {
                ViewState["LicensingStatus"] = properties.Licensing.LicenseSummary;
                // Reloading the same URL as a fresh GET makes the page render again under the new
                // license state instead of continuing the current postback.
                Page.Response.Redirect(Page.Request.RawUrl);
            }

            // Any other summary value adds no status, so the banner stays empty.
            switch (properties.Licensing.LicenseSummary)
            {
                case LicensingWFM.LicenseSummary.Trial:
                    StatusLicensing.AddStatus("Info", String.Format(HttpContext.GetGlobalResourceObject("HPWFMPage","LicensingStatusTrial").ToString(), properties.Licensing.TrialDaysLeft), SPPageStatusColor.Yellow);
                    break;
                case LicensingWFM.LicenseSummary.Violation:
                    StatusLicensing.AddStatus("Info", HttpContext.GetGlobalResourceObject("HPWFMPage", "LicensingStatusViolation").ToString(), SPPageStatusColor.Red);
                    break;
            }
        }
        #endregion
    }
    #endregion
}
