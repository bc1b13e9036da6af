/*
 * Central Administration page that shows the product version, trial state, detected server count
 * and stored license keys, and lets an administrator save a new key list. Typed keys are parsed
 * into a LicenseInfo and checked against key type and server count. Valid keys are written with
 * the install time and used trial keys to three farm properties, and the page then redirects to
 * itself.
 */
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.HtmlControls;
using HarePoint.Licensing;

namespace HarePoint.KnowledgeBase.Layouts.HarePointKnowledgeBase
{
    public partial class Licensing : LayoutsPageBase
    {
        /// <summary>
        /// The redirect target after a successful save, with a deploy flag added when the license
        /// data changed.
        /// </summary>
        private const string PageUrl = "/_admin/HarePoint/KnowledgeBase/licensing.aspx";

        protected void Page_Load(object sender, EventArgs e)
        {
            
            // Filled only on the first request, so a postback does not overwrite the edited keys
            // before cmdSave_Click reads them.
            if (!this.IsPostBack)
            {
                this.lblVersion.Text = "Version " + Globals.Version.ToString();
                ControlsInit(Globals.GetLicenseInfo());
            }
        }

        private void ControlsInit(LicenseInfo licenseInfo)
        {
            // Cleared first because the server text below is appended to lblLicenseStatus with +=.
            this.lblTrialStatus.Text = "";
            this.lblLicenseStatus.Text = "";
            this.lblChangesOfLicenses.Text = "";

            // Заполняем информацию о количестве демонстрационных дней и наличии лицензии.
            if (!licenseInfo.Licensed)
            {
                this.lblTrialStatus.Text = "Trial version has expired.<br />";
            }
            else if (licenseInfo.LicenseType == LicenseType.Trial || licenseInfo.LicenseType == LicenseType.None)
            {
                // Plural suffix: 1 gives "day", while 0 or 5 give "days".
                this.lblTrialStatus.Text = string.Format("Trial version: {0} day{1} left.<br />",
                    licenseInfo.TrialDaysLeft, licenseInfo.TrialDaysLeft == 1 ? "" : "s");
            }

            int countOfServers = LicenseInfo.DeployedServersCount;
            // The suffix appears only above one: 1 gives "server", 3 gives "servers".
            this.lblLicenseStatus.Text +=
				string.Format("{0} server{1} detected where the programme has to be licensed.",
                              countOfServers, countOfServers > 1 ? "s" : "");

            // Заполняем форму информацией из лицензин.
            this.txtLicenseKeys.Text = String.Join("; ", licenseInfo.Keys);
        }

        protected void cmdSave_Click(object sender, EventArgs e)
        {
            LicenseInfo currentLicenseInfo = Globals.GetLicenseInfo();
            // Keys are split on the library's separators with empty pieces dropped, while
            // installation time and used trial keys are carried over from the stored license so
            // saving cannot reset them.
            LicenseInfo newLicenseInfo = new LicenseInfo(
                this.txtLicenseKeys.Text.Split(LicenseInfo.KeysSeparators, StringSplitOptions.RemoveEmptyEntries),
                currentLicenseInfo.InstallationTime,
                currentLicenseInfo.UsedTrialKeys);

            // Shows the parsed keys in "; "-joined form, so the box holds the normalized list even
            // when a check below fails.
            this.txtLicenseKeys.Text = String.Join("; ", newLicenseInfo.Keys);

            // Проверяем корректность лицензионной информации.
            if (newLicenseInfo.LicenseType == LicenseType.Multiple)
            {
                this.lblChangesOfLicenses.Text = "You cannot mix keys of different type.";
            }
            else if (
                (newLicenseInfo.LicenseType == LicenseType.Full || newLicenseInfo.LicenseType == LicenseType.Limited) 
                && newLicenseInfo.Count < LicenseInfo.DeployedServersCount)
            {
                // For example, two Full keys on a farm where three servers are detected are
                // rejected with this message.
                this.lblChangesOfLicenses.Text = String.Format("Too few license keys. You need at least {0} keys.", LicenseInfo.DeployedServersCount);
            }
            else // Можно обновлять.
            {
                // Compared before the new values are stored, and a difference adds deploy=true to
                // the redirect.
                bool deployNeeded = !currentLicenseInfo.Equals(newLicenseInfo);
                SPFarm.Local.SetProperty<string>("HarePointKnowledgeBaseKeys", String.Join("; ", newLicenseInfo.Keys));
                SPFarm.Local.SetProperty<DateTime>("HarePointKnowledgeBaseInstallTime", newLicenseInfo.InstallationTime);
                SPFarm.Local.SetProperty<string[]>("HarePointKnowledgeBaseUsedTrialKeys", newLicenseInfo.UsedTrialKeys);

                // Redirecting ends this request and reloads the page, so Page_Load shows the
                // just-saved values.
                this.Response.Redirect(PageUrl + (deployNeeded ? "?deploy=true" : ""));
            }
        }
    }
}
