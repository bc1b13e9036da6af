namespace HarePoint.MFA.Layouts.JALTEREN
{
    public partial class ChangeEmailAdress
    {
        protected global::System.Web.UI.WebControls.TextBox emailInput;
    }
}
