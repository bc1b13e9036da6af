namespace HarePoint.MFA.ControlTemplates.JALTEREN
{
    using System.Web.UI.WebControls;

    public partial class Enable
    {
        protected Panel panelPanels;

        protected Panel totpPanel;

        protected HiddenField qrCodeUrl;

        protected Label secretCode;

        protected Panel otpPanel;

        protected TextBox phoneNumber;

        protected Panel emailPanel;

        protected TextBox emailInput;
    }
}
