namespace HarePoint.MFA.Layouts.JALTEREN
{
    public partial class ChangeUserSettingsForAdmin
    {
        protected global::System.Web.UI.WebControls.Panel notAllowedPagePanel;
        protected global::System.Web.UI.WebControls.Panel changeEmailPanel;
        protected global::System.Web.UI.WebControls.Label userNameLabel1;
        protected global::System.Web.UI.WebControls.TextBox emailInput;
        protected global::System.Web.UI.WebControls.Label emailVerifyStatus;
        protected global::System.Web.UI.WebControls.Panel changePhonePanel;
        protected global::System.Web.UI.WebControls.Label userNameLabel2;
        protected global::System.Web.UI.WebControls.TextBox phoneNumber;
        protected global::System.Web.UI.WebControls.Label phoneNumberVerifyStatus;
        protected global::System.Web.UI.WebControls.Button okButton;
        protected global::System.Web.UI.WebControls.Button cancelButton;
    }
}
