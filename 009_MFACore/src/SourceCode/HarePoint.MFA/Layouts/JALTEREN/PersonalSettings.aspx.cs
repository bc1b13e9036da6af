/*
 * Shows the signed-in SharePoint user their multi-factor settings on a layouts page and lets them
 * turn the feature on or off. OnPreRender loads the user's UserSettings for the current site
 * through SettingsManager. It then sets the status text and the enable and disable buttons, and
 * shows the TOTP, SMS and email sections listed in the settings' Factors. For each of those three
 * factors it shows either a change button or a disable button. The two click handlers share
 * ChangeUserStatus, which writes the new status back through SettingsManager. The file also
 * declares small property-only classes holding TOTP setup data, cached values and a send-code
 * result.
 */
namespace HarePoint.MFA.Layouts.JALTEREN
{
    using System;
    using System.Web.UI.WebControls;
    using System.Globalization;
    using Microsoft.SharePoint.WebControls;
    using Microsoft.SharePoint;

    using HarePoint.MFA.Settings;
    using HarePoint.MFA.Utils;

    using Newtonsoft.Json;

    public class PersonalSettings : LayoutsPageBase
    {
        protected Table Table1;
        protected TableCell TableCell2;

        protected Label MFAStatus;
        protected Panel MFAStatusManagePanel;
        protected Button enableMFA;
        protected Button disableMFA;

        protected TableRow totpSection;
        protected TableCell TableCell17;
        protected System.Web.UI.UserControl InputFormSection4;
        protected System.Web.UI.UserControl InputFormControl2;

        protected Button changeTotpButton;
        protected Button disableTotpButton;

        protected TableRow smsSection;
        protected TableCell TableCell1;
        protected System.Web.UI.UserControl InputFormSection1;
        protected System.Web.UI.UserControl InputFormControl3;

        protected Label Label1;
        protected Label phoneLabel;
        protected System.Web.UI.UserControl InputFormControl4;

        protected Button changeOtpButton;
        protected Button disableOtpButton;

        protected TableRow emailSection;
        protected TableCell TableCell3;
        protected System.Web.UI.UserControl InputFormSection2;
        protected System.Web.UI.UserControl InputFormControl1;

        protected Label Label2;
        protected Label emailLabel;
        protected System.Web.UI.UserControl InputFormControl5;

        protected Button changeEmailButton;
        protected Button disableEmailButton;

        /// <summary>
        /// Backing field for Language; null until the property is first read, then it holds the
        /// value for the rest of the request.
        /// </summary>
        uint? _language = null;
        uint Language
        {
            // Reads the LCID of the current UI culture once per page instance and reuses it. For
            // example, en-US gives 1033, and that number is what the Resources lookups receive.
            get
            {
                if (_language == null)
                {

                    _language = (uint) CultureInfo.CurrentUICulture.LCID;




                }
                return (uint)_language;
            }

        }

        /// <summary>
        /// PreRender runs after postback click handlers, so the labels and buttons reflect any
        /// status change just made by enableMFA_Click or disableMFA_Click.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            var user = SPContext.Current.Web.CurrentUser;
            // Settings are read fresh on each render for the current user's login name, scoped to
            // the current site collection.
            UserSettings settings = SettingsManager.Get(SPContext.Current.Site, user.LoginName);
            if (settings.Enabled)
            {
                MFAStatus.Text = Resources.GetLocalizedString("StatusEnabled", Language);
                enableMFA.Enabled = false;
                disableMFA.Enabled = true;
            }
            else
            {
                MFAStatus.Text = Resources.GetLocalizedString("StatusDisabled", Language);
                enableMFA.Enabled = true;
                disableMFA.Enabled = false;
            }


            // The whole enable/disable panel is shown only when SS_Allowed is true for this user.
            if (settings.SS_Allowed)
            {
                MFAStatusManagePanel.Visible = true;
            }
            else
            {
                MFAStatusManagePanel.Visible = false;
            }

            // An exception while reading Factors is swallowed, so the TOTP section keeps the
            // visibility set in the page markup.
            try
            {
                if (settings.Factors.Contains("totp"))
                {
                    totpSection.Visible = true;
                   
                }
            }
            catch { }


            // A null TOTP secret means no authenticator is registered, so only the change button
            // is offered; once a secret exists, only disable is offered.
            if (settings.SecretSettings.TOTP == null)
            {
                changeTotpButton.Visible = true;
                disableTotpButton.Visible = false;
            }
            else
            {
                changeTotpButton.Visible = false;
                disableTotpButton.Visible = true;
            }

            try
            {
                if (settings.Factors.Contains("sms"))
                {
                    smsSection.Visible = true;

                }

            }
            catch

            {
            }


            // When SMS is on, Label1 and the stored phone number are shown next to the disable
            // button.
            if (settings.IsSMSEnabled() == false)
            {
                Label1.Visible = false;
                changeOtpButton.Visible = true;
                disableOtpButton.Visible = false;
            }
            else
            {

                Label1.Visible = true;
                phoneLabel.Text = settings.UserPhone;
                changeOtpButton.Visible = false;
                disableOtpButton.Visible = true;
            }

            try
            {
                if (settings.Factors.Contains("email"))
                {
                    emailSection.Visible = true;

                }
            }
            catch

            {
            }


            // Same pattern as SMS, but the address shown comes from SecretSettings.Email rather
            // than a top-level property.
            if (settings.IsEmailEnabled() == false)
            {
                Label2.Visible = false;
                changeEmailButton.Visible = true;
                disableEmailButton.Visible = false;
            }
            else
            {
                Label2.Visible = true;
                emailLabel.Text = settings.SecretSettings.Email.Email;
                changeEmailButton.Visible = false;
                disableEmailButton.Visible = true;
            }

    }


        protected void enableMFA_Click(object sender, EventArgs e)
        {
            ChangeUserStatus(true);
        }

        /// <summary>
        /// Reloads the settings rather than trusting the button state, and changes the status only
        /// when SS_Allowed is true. If it is false, the click does nothing.
        /// </summary>
        private static void ChangeUserStatus(bool status)
        {
            var user = SPContext.Current.Web.CurrentUser;
            if (SettingsManager.Get(SPContext.Current.Site, user.LoginName).SS_Allowed)
            {
                SettingsManager.ChangeUserStatus(user.LoginName, status);
            }
        }

        protected void disableMFA_Click(object sender, EventArgs e)
        {
            ChangeUserStatus(false);
        }

        protected void Page_Load(object sender, EventArgs e)
        {

    }
}

    public class TotpData
    {
        public string qrCodeUrl { get; set; }
        public string secretCode { get; set; }
    }

    /// <summary>
    /// Pairs a password with the time it was stored, so a reader can judge its age from Created.
    /// </summary>
    public class CachedPassword
    {
        public string Password { get; set; }
        public DateTime Created { get; set; }
    }

    public class CachedSentCodeTime
    {
        public DateTime EmailCode { get; set; }
        public DateTime PhoneCode { get; set; }
    }

    /// <summary>
    /// NewSendTime and Now are strings, not DateTime values, so their format depends on whoever
    /// fills them.
    /// </summary>
    public class SendCodeResult
    {
        public bool Success { get; set; }
        public string NewSendTime { get; set; }
        public string Now { get; set; }
        public string Message { get; set; }
    }

}
