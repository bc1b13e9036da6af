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

    public partial class Verify : CommonControl
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            Func<SecretSettings> secrets = () => SettingsManager.Get(SPContext.Current.Site, State.Get().AccountName).SecretSettings;
            this.totpButton.Click += (s, args) =>
            {
                byte[] key;
                try
                {
                    key = Base32.Decode(SettingsManager.DecryptSecretSettings(secrets().TOTP, Language));
                }
                catch (Exception ex)
                {
                    this.codeMessage.Text = ex.Message;
                    return;
                }

                Pass(TOTP.ForAuthApp(key).VerifyCode(this.totpCode.Text), this.codeMessage, () => { });
            };
            this.sendSmsButton.Click += (s, args) => this.codeMessage.Text = SendCode(true, secrets().OTP.PhoneNumber);
            this.smsButton.Click += (s, args) => Pass(IsSentCode(true, this.smsCode.Text), this.codeMessage, () => { });
            this.sendEmailButton.Click += (s, args) => this.codeMessage.Text = SendCode(false, secrets().Email.Email);
            this.emailButton.Click += (s, args) => Pass(IsSentCode(false, this.emailCode.Text), this.codeMessage, () => { });
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            var state = State.Get();
            this.totpPanel.Visible = this.otpPanel.Visible = this.emailPanel.Visible = false;

            if (state != null)
            {
                var userSettings = SettingsManager.Get(SPContext.Current.Site, state.AccountName);

                if ( userSettings.IsTOTPEnabled() )
                {
                    this.panelPanels.Controls.Add(this.totpPanel);
                    this.totpPanel.Visible = true;
                }
                if ( userSettings.IsSMSEnabled() )
                {
                    this.panelPanels.Controls.Add(this.otpPanel);
                    this.otpPanel.Visible = true;
                }
                if ( userSettings.IsEmailEnabled() )
                {
                    this.panelPanels.Controls.Add(this.emailPanel);
                    this.emailPanel.Visible = true;
                }
            }
        }
    }
}
