namespace HarePoint.MFA.ControlTemplates.JALTEREN
{
    using System.Web.UI.WebControls;

    public partial class Enable
    {
        protected Panel panelPanels;

        protected Panel totpPanel;

        protected HiddenField qrCodeUrl;

        protected Label secretCode;

        protected TextBox totpCode;

        protected Button totpButton;

        protected Panel otpPanel;

        protected TextBox phoneNumber;

        protected Button sendSmsButton;

        protected TextBox smsCode;

        protected Button smsButton;

        protected Panel emailPanel;

        protected TextBox emailInput;

        protected Button sendEmailButton;

        protected TextBox emailCode;

        protected Button emailButton;

        protected Label codeMessage;
    }
}
