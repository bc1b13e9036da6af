namespace HarePoint.MFA.Layouts.JALTEREN
{
    public partial class ChangePhoneNumber
    {
        protected global::System.Web.UI.WebControls.TextBox phoneNumber;
    }
}
