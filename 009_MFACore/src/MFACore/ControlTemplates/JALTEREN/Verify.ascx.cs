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
