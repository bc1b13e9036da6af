/*
 * Shows and updates the product's license keys on a SharePoint layouts page. On the first request,
 * Page_Load fills the key box from the stored AppProperties and calls UpdateText, which turns the
 * current LicenseInfo into trial and status messages in the web's language. Pressing Save runs
 * UpdateLicense, which parses the typed keys into a new LicenseInfo and lists added, removed and
 * rejected keys. It stores the result only when the set of accepted keys changed, then calls
 * UpdateText again so the labels match what was saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using HarePoint.Licensing;

namespace HarePoint.DiscussionBoard.Layouts.MeldaTo
{
    public class Licensing : Microsoft.SharePoint.WebControls.LayoutsPageBase
    {
        protected global::System.Web.UI.WebControls.Table Table1;
        protected global::System.Web.UI.WebControls.TableRow TableRow11;
        protected global::System.Web.UI.WebControls.TableCell TableCell17;
        protected global::System.Web.UI.UserControl InputFormSection3;
        protected global::System.Web.UI.UserControl InputFormControl3;
        protected global::System.Web.UI.WebControls.Label lblTrial;
        protected global::System.Web.UI.UserControl InputFormControl6;
        protected global::System.Web.UI.WebControls.Label lblLicenseStatus;
        protected global::System.Web.UI.UserControl InputFormControl7;
        protected global::System.Web.UI.WebControls.TextBox txtLicenseKeys;
        protected global::System.Web.UI.UserControl InputFormControl8;
        protected global::System.Web.UI.WebControls.Label lblChangesOfLicense;
        protected global::System.Web.UI.WebControls.TableRow TableRow7;
        protected global::System.Web.UI.WebControls.TableCell TableCell7;
        protected global::System.Web.UI.WebControls.Button cmdSave;

        /// <summary>
        /// Loaded once for each page instance, so every request reads the license state as it is
        /// stored at that moment; UpdateLicense replaces its LicenseInfo before saving.
        /// </summary>
        AppProperties properties = AppProperties.Restore();

        /// <summary>
        /// Locale ID of the current web, used for every localized string on the page; it must be
        /// set before UpdateText or UpdateLicense run.
        /// </summary>
        uint Language { get; set; }

        protected void Page_Load(object sender, EventArgs e)
        {
            Language = SPContext.Current.Web.Language;

            // The handler is attached on every request, postbacks included, because event wiring
            // is not kept between requests and the Save click is raised on a postback.
            cmdSave.Click += (o, ev) => UpdateLicense();

            LicenseInfo licenseInfo = properties.LicenseInfo;
            // Only the first request fills the text box and labels; on postbacks the user's typed
            // keys are left as they are.
            if (!Page.IsPostBack)
            {
                txtLicenseKeys.Text = string.Join("; ", licenseInfo.Keys);

                UpdateText();
            }
        }

        private void UpdateText()
        {
            LicenseInfo licenseInfo = properties.LicenseInfo;
            lblTrial.Text = "";
            lblLicenseStatus.Text = "";
            // The condition is true when the license is violated, when there is no license, or
            // when it is a trial; for example, a valid Server license without violation goes to
            // the else branch.
            if (!(!licenseInfo.Violation && (licenseInfo.Type != LicenseType.None)) || licenseInfo.Type == LicenseType.Trial)
            {
                string productName = Globals.GetLocalizedString("HarePointDiscussionBoardTitle", Language);
                switch (licenseInfo.Type)
                {
                    case LicenseType.Trial:
                    case LicenseType.TrialForAllProducts:
                        // A trial with 0 days left shows the expired message; otherwise the
                        // remaining day count is formatted into the message.
                        lblTrial.Text = licenseInfo.TrialDaysLeft == 0 ? Globals.GetLocalizedStringFormat("TrialExpired", Language, productName) : Globals.GetLocalizedStringFormat("TrialNoExpired", Language, productName, licenseInfo.TrialDaysLeft);
                        lblLicenseStatus.Text = licenseInfo.DeployedServersCount == 1 ? Globals.GetLocalizedString("NeedLicenseForOneServer", Language) : Globals.GetLocalizedStringFormat("NeedLicenseForManyServer", Language, licenseInfo.DeployedServersCount);
                        break;


                    case LicenseType.Server:
                        // The two messages are joined: with Count 1 and DeployedServersCount 3,
                        // the text says there is a valid license for one server followed by the
                        // many-servers message formatted with 3.
                        string valsLicsince = licenseInfo.Count == 1 ? Globals.GetLocalizedString("HaveValidLicenseForOneServer", Language) : Globals.GetLocalizedStringFormat("HaveValidLicenseForManyServer", Language, licenseInfo.Count);
                        string valsDepl = licenseInfo.DeployedServersCount == 1 ? Globals.GetLocalizedString("NeedValidLicenseForOneServer", Language) : Globals.GetLocalizedStringFormat("NeedValidLicenseForManyServer", Language, licenseInfo.DeployedServersCount);
                        lblLicenseStatus.Text = valsLicsince + valsDepl;
                        break;
                }
            }
            else
            {
                // Without a problem only a Server license gets a status line; other types leave
                // both labels empty.
                switch (licenseInfo.Type)
                {
                    case LicenseType.Server:
                        lblLicenseStatus.Text = licenseInfo.Count == 1 ? Globals.GetLocalizedString("HaveValidLicenseForOneServer", Language) : Globals.GetLocalizedStringFormat("HaveValidLicenseForManyServer", Language, licenseInfo.Count);
                        break;
                }
            }
        }

        private void UpdateLicense()
        {
            LicenseInfo oldInfo = properties.LicenseInfo;
            // Keys may be separated by spaces, line breaks, tabs, semicolons, commas or periods,
            // and empty pieces are dropped, so "A; B,C" gives A, B and C.
            string[] newKeysList = txtLicenseKeys.Text.Split(new char[] { ' ', '\n', '\t', '\r', ';', ',', '.' }, StringSplitOptions.RemoveEmptyEntries);
            // The installation time is carried over from the stored license so that replacing keys
            // does not reset it.
            LicenseInfo newInfo = new LicenseInfo(newKeysList, oldInfo.InstallationTime);
            // Keys of different license types cannot be combined; the message is shown and the
            // exception stops the save.
            if (newInfo.Type == LicenseType.Multiple)
            {
                lblLicenseStatus.Text = Globals.GetLocalizedString("MixLicensesKeysDifferentTypes", Language);
                throw new Exception(Globals.GetLocalizedString("MixLicensesKeysDifferentTypes", Language));
            }
            List<string> keysAdded;
            List<string> keysRemoved;
            List<string> someUnusedResult;
            // Comparing the accepted keys of the new license with the stored ones gives the keys
            // added and the keys removed.
            LicenseUtils.CompareSets(newInfo.Keys, oldInfo.Keys, out someUnusedResult, out keysAdded, out keysRemoved);

            List<string> newlyAdded;
            List<string> notRegistered;
            // Comparing the accepted keys with the typed ones; the third result holds the typed
            // keys that the new LicenseInfo did not take, and these are reported as invalid.
            LicenseUtils.CompareSets(newInfo.Keys, newKeysList, out someUnusedResult, out newlyAdded, out notRegistered);
            List<string> changesList = new List<string>();
            foreach (string added in keysAdded) changesList.Add(Globals.GetLocalizedStringFormat("KeyAdded", Language, added));
            foreach (string removed in keysRemoved) changesList.Add(Globals.GetLocalizedStringFormat("KeyRemoved", Language, removed));
            foreach (string invKey in notRegistered) changesList.Add(Globals.GetLocalizedStringFormat("KeyInvalid", Language, invKey));

            // A period is added only when there is at least one change, so an empty list leaves
            // the label empty.
            lblChangesOfLicense.Text = string.Join(", ", changesList.ToArray()) + (changesList.Count > 0 ? "." : "");
            // Nothing is saved when the accepted keys are the same as before, even if invalid keys
            // were typed.
            if (keysAdded.Count + keysRemoved.Count > 0)
            {
                properties.LicenseInfo = newInfo;
                // Setting LastCheck to DateTime.MinValue marks the new license as never checked.
                properties.LicenseInfo.LastCheck = DateTime.MinValue;
                try
                {
                    // The save runs with elevated privileges so that a page user who lacks the
                    // needed rights can still store the properties.
                    SPSecurity.RunWithElevatedPrivileges(
                        () => properties.Update()
                    );
                }
                catch (System.Security.SecurityException exp)
                {
                    // A security failure is shown to the user as a browser alert, and the rest of
                    // the method continues.
                    Response.Write(string.Format("<SCRIPT LANGUAGE='JavaScript'>alert('{0}')</SCRIPT>", exp.Message));
                }
            }

            UpdateText();
        }
    }
}
