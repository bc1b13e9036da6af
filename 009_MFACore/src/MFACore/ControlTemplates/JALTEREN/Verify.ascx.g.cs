namespace HarePoint.MFA.ControlTemplates.JALTEREN
{
    using System.Web.UI.WebControls;

    public partial class Verify
    {
        protected Panel panelPanels;

        protected Panel totpPanel;

        protected Panel otpPanel;

        protected Panel emailPanel;
    }
}
