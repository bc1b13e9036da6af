/*
 * Builds the second-factor enrolment page from the factors in the user's settings and handles its
 * buttons. On each load, OnLoad attaches button handlers that close over the session state read at
 * that moment. On pre-render the panels are shown in the order of the user's factors, and each
 * factor's key is written back to the state from its TOTP object. A later post then verifies
 * against the same key this render showed or used. A passed code stores that factor's contact and
 * key in the user's settings through Pass's store action.
 */
namespace HarePoint.MFA.ControlTemplates.JALTEREN
{
    using System;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WebControls;
    using Microsoft.SharePoint.Utilities;
    using Model;
    using Settings;
    using Utils;

    public partial class Enable : CommonControl
    {
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            var state = State.Get();
            // All panels start hidden, and only factors listed in the user's settings turn theirs
            // back on.
            this.totpPanel.Visible = this.otpPanel.Visible = this.emailPanel.Visible = false;

            if (state != null)
            {
                var userSettings = SettingsManager.Get(SPContext.Current.Site, state.AccountName);

                // Adding each panel to panelPanels as its factor comes up puts the panels in the
                // order of the factors list. A factor name other than "totp", "sms" or "email"
                // shows nothing.
                foreach (var factor in userSettings.Factors)
                {
                    if (factor == "totp")
                    {
                        this.panelPanels.Controls.Add(this.totpPanel);
                        this.totpPanel.Visible = true;
                        var totp = TOTP.ForAuthApp(state.TotpSecretKey);
                        var url = totp.GenerateUrl(state.Login);
                        // The key the TOTP object holds is written back to the state, so the QR
                        // code URL, the Base32 secret text and the verify in OnLoad all use one
                        // key.
                        state.TotpSecretKey = totp.getPrivateKey();
                        this.qrCodeUrl.Value = url;
                        this.secretCode.Text = Base32.Encode(state.TotpSecretKey);
                    }
                    if (factor == "sms")
                    {
                        this.panelPanels.Controls.Add(this.otpPanel);
                        this.otpPanel.Visible = true;
                        var tu = TOTP.WithCustomInterval(
                            (int)userSettings.SMSSettings.UpdateInterval.TotalSeconds,
                            state.OtpSecretKey);

                        // The SMS key is kept in the state in the same way, where SendCode and
                        // IsSentCode later read it.
                        state.OtpSecretKey = tu.getPrivateKey();
                        this.phoneNumber.Text = userSettings.UserPhone;
                    }
                    if (factor == "email")
                    {
                        this.panelPanels.Controls.Add(this.emailPanel);
                        this.emailPanel.Visible = true;
                        var tu = TOTP.WithCustomInterval(
                            (int)userSettings.EmailSettings.UpdateInterval.TotalSeconds,
                            state.EmailSecretKey);

                        state.EmailSecretKey = tu.getPrivateKey();
                        this.emailInput.Text = userSettings.UserEmail;
                    }
                }
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            var state = State.Get();
            // Handlers are attached again on every load because event wiring isn't kept between
            // posts.
            this.totpButton.Click += (sender, args) => Pass(TOTP.ForAuthApp(state.TotpSecretKey).VerifyCode(this.totpCode.Text), this.codeMessage, () =>
                SettingsManager.ChangeTotpSecretKey(state.AccountName, Base32.Encode(state.TotpSecretKey)));
            this.sendSmsButton.Click += (sender, args) =>
            {
                // The number is checked as the user administration page checks it, and sent to and kept in E.164.
                string number = this.phoneNumber.Text.Trim();
                if (number.Length == 0)
                {
                    this.codeMessage.Text = Resources.GetLocalizedString("MobileNumberEmpty", Language);
                    return;
                }

                try
                {
                    // The validator throws on a number it rejects. Its message is shown as it is,
                    // and no code is sent.
                    number = ContactValidator.ValidateAndConvertToE164(number, Language);
                }
                catch (Exception ex)
                {
                    this.codeMessage.Text = ex.Message;
                    return;
                }

                this.codeMessage.Text = SendCode(true, number);
            };
            this.smsButton.Click += (sender, args) => Pass(IsSentCode(true, this.smsCode.Text), this.codeMessage, () =>
            {
                // state.PhoneNumber is the number SendCode last sent a code to, not what the box
                // holds now. Editing the box after sending doesn't change what is stored.
                SettingsManager.ChangeUserPhone(state.AccountName, state.PhoneNumber);
                SettingsManager.ChangeOtpSecretKey(state.AccountName, Base32.Encode(state.OtpSecretKey), state.PhoneNumber);
            });
            this.sendEmailButton.Click += (sender, args) =>
            {
                string address = this.emailInput.Text.Trim();
                // An address that fails the check gets the send-error pattern, with the address in
                // place of the error text.
                this.codeMessage.Text = ContactValidator.IsValidEmail(address)
                    ? SendCode(false, address)
                    : string.Format(Resources.GetLocalizedString("EmailCodeSendErrorPattern", Language), address);
            };
            this.emailButton.Click += (sender, args) => Pass(IsSentCode(false, this.emailCode.Text), this.codeMessage, () =>
            {
                // As with SMS, the stored address is state.Email, the one the code was actually
                // sent to.
                SettingsManager.ChangeUserEmail(state.AccountName, state.Email);
                SettingsManager.ChangeEmailSecretKey(state.AccountName, Base32.Encode(state.EmailSecretKey), state.Email);
            });
        }
    }
}
