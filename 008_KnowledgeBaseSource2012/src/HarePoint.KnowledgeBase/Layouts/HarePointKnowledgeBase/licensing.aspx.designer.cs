namespace HarePoint.KnowledgeBase.Layouts.HarePointKnowledgeBase
{
    public partial class Licensing
    {
        protected global::System.Web.UI.WebControls.Table Table1;

        protected global::System.Web.UI.WebControls.TableRow TableRow1;

        protected global::System.Web.UI.WebControls.TableCell TableCell1;

        protected global::System.Web.UI.UserControl InputFormSection1;

        protected global::System.Web.UI.UserControl InputFormControl1;

        protected global::System.Web.UI.WebControls.Label lblVersion;

        protected global::System.Web.UI.UserControl InputFormControl2;

        protected global::System.Web.UI.WebControls.Label lblTrialStatus;

        protected global::System.Web.UI.UserControl InputFormControl3;

        protected global::System.Web.UI.WebControls.Label lblLicenseStatus;

        protected global::System.Web.UI.WebControls.TextBox txtLicenseKeys;

        protected global::System.Web.UI.UserControl InputFormControl4;

        protected global::System.Web.UI.WebControls.Label lblChangesOfLicenses;

        protected global::System.Web.UI.WebControls.TableRow TableRow7;

        protected global::System.Web.UI.WebControls.TableCell TableCell7;

        protected global::System.Web.UI.UserControl ButtonSection1;

        protected global::System.Web.UI.WebControls.Button cmdSave;
    }
}
