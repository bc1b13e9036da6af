/*
 * Settings page for the custom alerts feature on the current web. Stored settings are restored on
 * every request. The first load shows license state, the chkUseTemplatesAccrosSC option and
 * statistics of the alert template list, and turns off attachments on that list. A client callback
 * lets script fetch the list's item count and last change time without a full postback. The OK
 * button stores the option and a new set of license keys through one shared settings object, then
 * redraws the license labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using HarePoint.CustomAlerts.Lib;
using HarePoint.Licensing;
using Settings2 = HarePoint.CustomAlerts.Lib.Settings;

namespace HarePoint.CustomAlerts.LAYOUTS.HarePointCustomAlerts
{
	public class Settings : LayoutsPageBase, ICallbackEventHandler
    {
        protected global::Microsoft.SharePoint.WebControls.CssRegistration CssRegistration1;
        protected global::Microsoft.SharePoint.WebControls.CssRegistration CssRegistration2;
        protected global::Microsoft.SharePoint.WebControls.ScriptLink ScriptLink1;
        protected global::Microsoft.SharePoint.WebControls.ScriptLink ScriptLink2;
        protected global::System.Web.UI.WebControls.Table Table1;
        protected global::System.Web.UI.UserControl InputFormSection8;
        protected global::System.Web.UI.WebControls.Label desc;
        protected global::System.Web.UI.WebControls.Button cmdEditTemplates;
        protected global::System.Web.UI.UserControl InputFormControl5;
        protected global::System.Web.UI.WebControls.CheckBox chkUseTemplatesAccrosSC;
        protected global::System.Web.UI.UserControl InputFormControl1;
        protected global::System.Web.UI.WebControls.Label lblPropError;
        protected global::System.Web.UI.WebControls.TableRow TableRow3;
        protected global::System.Web.UI.WebControls.TableCell TableCell1;
        protected global::System.Web.UI.UserControl InputFormSection1;
        protected global::System.Web.UI.UserControl InputFormControl2;
        protected global::System.Web.UI.WebControls.Label lblTotal;
        protected global::System.Web.UI.UserControl InputFormControl3;
        protected global::System.Web.UI.WebControls.Label lblLastModified;
        protected global::System.Web.UI.WebControls.TableRow TableRow6;
        protected global::System.Web.UI.WebControls.TableCell TableCell6;
        protected global::System.Web.UI.UserControl InputFormSection4;
        protected global::System.Web.UI.UserControl InputFormControl4;
        protected global::System.Web.UI.WebControls.Label lblVersion;
        protected global::System.Web.UI.UserControl InputFormControl9;
        protected global::System.Web.UI.WebControls.Label lblTrial;
        protected global::System.Web.UI.UserControl InputFormControl10;
        protected global::System.Web.UI.WebControls.Label lblLicenseStatus;
        protected global::System.Web.UI.UserControl InputFormControl11;
        protected global::System.Web.UI.WebControls.TextBox txtLicenseKeys;
        protected global::System.Web.UI.UserControl InputFormControl12;
        protected global::System.Web.UI.WebControls.Label lblChangesOfLicense;
        protected global::System.Web.UI.UserControl ButtonSection1;
        protected global::System.Web.UI.WebControls.Button cmdOK;

        /// <summary>
        /// Holds the callback answer between RaiseCallbackEvent and GetCallbackResult, which
        /// ASP.NET calls in that order within one callback request.
        /// </summary>
        private string resultPR = "";
        /// <summary>
        /// Shared by all handlers of one request; it is loaded in Page_Load and saved only by
        /// SaveLicenseKeys.
        /// </summary>
        Settings2 settings = new Settings2();

        public string GetCallbackResult()
        {
            return resultPR;
        }

        public void RaiseCallbackEvent(string eventArgument)
        {
            SPWeb web = SPContext.Current.Web;

            var templateList = web.Lists.TryGetList("HarePoint Custom Alert Templates");
            var lastModified = templateList.LastItemModifiedDate.ToString();
            // The answer has the form count;date. An empty list gives 0;n/a, so the client can
            // split at the semicolon.
            if (templateList.ItemCount == 0)
                lastModified = "n/a";

            resultPR = string.Format("{0};{1}", templateList.ItemCount, lastModified);
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            SPWeb web = SPContext.Current.Web;

            // Restored before any branch, so that button handlers, which run after Page_Load,
            // change the stored values rather than defaults.
            settings.RestoreSettings(web);

            if (!Page.IsPostBack)
            {
                // License display runs before the list check, so a missing list disables the edit
                // button even when the license state enabled it.
                DisplayLicenseInfo();
                var templateList = web.Lists.TryGetList("HarePoint Custom Alert Templates");
                chkUseTemplatesAccrosSC.Checked = (settings.isActiveForSC);
                if (templateList == null)
                {
                    cmdEditTemplates.Enabled = false;
                    lblPropError.Text = Globals.GetLocalizedString("SettingsAlertTemplateListNotExist", web);
                }
                else
                {

                    // Attachments are switched off whenever they are found on. Unsafe updates are
                    // allowed only around this update, and the earlier setting is put back
                    // afterwards.
                    if (templateList.EnableAttachments)
                    {
                        bool useUnsafe = web.AllowUnsafeUpdates;
                        web.AllowUnsafeUpdates = true;
                        templateList.EnableAttachments = false;
                        templateList.Update();
                        web.AllowUnsafeUpdates = useUnsafe;
                    }


                    // The button runs only client script with the list's default view URL;
                    // returning its result lets that script decide whether the postback happens.
                    cmdEditTemplates.OnClientClick = string.Format("return viewTemplateList('{0}')", templateList.DefaultViewUrl);
                    UpdateStats(templateList);
                }
            }

            // Registered on every request, postbacks included. CallServer(arg, context) sends arg
            // to RaiseCallbackEvent and passes the answer to a client function named
            // ReceiveServerData.
            var cm = this.Page.ClientScript;
            var cbReference = cm.GetCallbackEventReference(this, "arg", "ReceiveServerData", "");
            var cbScript = "function CallServer(arg, context) {" + cbReference + "; }";
            cm.RegisterClientScriptBlock(this.GetType(), "CallServer", cbScript, true);

        }

        private void UpdateStats(SPList templateList)
        {
            // Uses the same n/a rule as the callback; the localized strings are format patterns
            // that receive the date text and the item count.
            var lastModified = templateList.LastItemModifiedDate.ToString();
            if (templateList.ItemCount == 0)
                lastModified = "n/a";
            lblLastModified.Text = string.Format(Globals.GetLocalizedString("SettingsLastModified", SPContext.Current.Web), lastModified);
            lblTotal.Text = string.Format(Globals.GetLocalizedString("SettingsTotalAlertTemplates", SPContext.Current.Web), templateList.ItemCount);
        }


        private void DisplayLicenseInfo()
        {
            // The version is a fixed string. A DeployedServersCount of 3 passes "s were" to the
            // pattern; 1 or 0 pass " was".
            lblVersion.Text = string.Format(Globals.GetLocalizedString("SettingsVersion", Microsoft.SharePoint.SPContext.Current.Web), "1.3.3918.1055");
            lblLicenseStatus.Text = string.Format(Globals.GetLocalizedString("SettingsLicenseStatus", Microsoft.SharePoint.SPContext.Current.Web), settings.LicenseInfo.DeployedServersCount, settings.LicenseInfo.DeployedServersCount>1?"s were":" was");

            // Only these three states touch the trial label and the edit button; any other state
            // leaves them as they were. In trial, 1 day left gives an empty suffix, while 0 or 5
            // give "s".
            switch (settings.LicenseInfo.State)
            {
                case State.Trial:
                    lblTrial.Text = string.Format(Globals.GetLocalizedString("SettingsTrialMode", Microsoft.SharePoint.SPContext.Current.Web), settings.LicenseInfo.TrialDaysLeft, settings.LicenseInfo.TrialDaysLeft == 1 ? "" : "s");
                    cmdEditTemplates.Enabled = true;
                    break;
                case State.Expired:
                    lblTrial.Text = Globals.GetLocalizedString("SettingsTrialModeExpired", Microsoft.SharePoint.SPContext.Current.Web);
                    cmdEditTemplates.Enabled = false;
                    break;
                case State.Licensed:
                    txtLicenseKeys.Text = string.Join("; ", settings.LicenseInfo.Keys);
                    lblTrial.Text = "";
                    cmdEditTemplates.Enabled = true;
                    break;
            }
        }


        protected void cmdOK_Click(object sender, EventArgs e)
        {
            // Set on the settings object only; it reaches storage through SaveSettings inside
            // SaveLicenseKeys.
            settings.isActiveForSC = chkUseTemplatesAccrosSC.Checked;
            SaveLicenseKeys();
        }

        private void SaveLicenseKeys()
        {
            // Keys may be separated by whitespace, semicolons, commas or dots, and empty pieces
            // are dropped: "A1; B2,,C3" yields A1, B2 and C3.
            var keys = txtLicenseKeys.Text.Split(new char[] { ' ', '\n', '\t', '\r', ';', ',', '.' }, StringSplitOptions.RemoveEmptyEntries);
            // Keeps the stored installation time, so entering keys again does not by itself
            // restart the trial clock.
            var info = new LicenseInfo(keys, settings.LicenseInfo.InstallationTime);
            if (info.Type == LicenseType.Forms)
                lblLicenseStatus.Text = Globals.GetLocalizedString("SettingsKeysDifferentType", Microsoft.SharePoint.SPContext.Current.Web);

            List<string> removed, added, invalid;
            LicenseUtils.CompareSets(info.Keys, settings.LicenseInfo.Keys, out removed, out added, out invalid);
            List<string> dummy;
            // This second call overwrites invalid, so only its result, from comparing info.Keys
            // with the raw input, is reported; its other two outputs are discarded.
            LicenseUtils.CompareSets(info.Keys, keys, out dummy, out dummy, out invalid);

            List<string> changes = new List<string>();
            foreach (string key in added)
            {
                changes.Add(string.Format(Globals.GetLocalizedString("SettingsKeyWasAdded", Microsoft.SharePoint.SPContext.Current.Web), key));
                // Adding any key while the new info is still Trial or Expired moves the
                // installation time to now.
                if (info.State == State.Trial || info.State == State.Expired)
                    info.InstallationTime = DateTime.Now;
            }
                
            foreach (string key in removed)
                changes.Add(string.Format(Globals.GetLocalizedString("SettingsKeyWasRemoved", Microsoft.SharePoint.SPContext.Current.Web), key));
            foreach (string key in invalid)
                changes.Add(string.Format(Globals.GetLocalizedString("SettingsKeyWasBad", Microsoft.SharePoint.SPContext.Current.Web), key));
            // Messages are joined with commas and get a closing period only when there is at least
            // one.
            lblChangesOfLicense.Text = string.Join(", ", changes.ToArray()) + (changes.Count > 0 ? "." : "");

            if (changes.Count > 0)
            {
                // A change made only of invalid keys keeps the stored license. Adding or removing
                // a key adopts the new info and sets LastCheck to DateTime.MinValue.
                if (added.Count + removed.Count > 0)
                {
                    settings.LicenseInfo = info;
                    settings.LicenseInfo.LastCheck = DateTime.MinValue;
                }
            }
            // Saved in every case, which also persists the option set in cmdOK_Click. The labels
            // are then redrawn from the current settings.
            settings.SaveSettings(Microsoft.SharePoint.SPContext.Current.Web);
            DisplayLicenseInfo();
        }
    }
}
