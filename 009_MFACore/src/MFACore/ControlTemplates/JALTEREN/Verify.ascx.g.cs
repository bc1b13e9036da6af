namespace HarePoint.MFA.ControlTemplates.JALTEREN
{
    using System.Web.UI.WebControls;

    public partial class Verify
    {
        protected Panel panelPanels;

        protected Panel totpPanel;

        protected TextBox totpCode;

        protected Button totpButton;

        protected Panel otpPanel;

        protected Button sendSmsButton;

        protected TextBox smsCode;

        protected Button smsButton;

        protected Panel emailPanel;

        protected Button sendEmailButton;

        protected TextBox emailCode;

        protected Button emailButton;

        protected Label codeMessage;
    }
}
