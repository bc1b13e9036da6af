namespace HarePoint.MFA.Layouts.JALTEREN
{
    public partial class Status
    {
        protected global::System.Web.UI.WebControls.HiddenField statusJson;
    }
}
