namespace HarePoint.MFA.Layouts.JALTEREN
{
    public partial class AppSettings
    {
        protected global::System.Web.UI.WebControls.Table Table1;
        protected global::System.Web.UI.WebControls.TableRow TableRow11;
        protected global::System.Web.UI.WebControls.TableCell TableCell17;
        protected global::System.Web.UI.UserControl InputFormSection4;
        protected global::System.Web.UI.UserControl InputFormControl1;
        protected global::System.Web.UI.WebControls.Label lblVersion;
        protected global::System.Web.UI.UserControl InputFormControl9;
        protected global::System.Web.UI.WebControls.Label lblTrialStatus;
        protected global::System.Web.UI.UserControl InputFormControl10;
        protected global::System.Web.UI.WebControls.Label lblLicenseStatus;
        protected global::System.Web.UI.UserControl InputFormControl11;
        protected global::System.Web.UI.WebControls.TextBox txtLicenseKeys;
        protected global::System.Web.UI.UserControl InputFormControl12;
        protected global::System.Web.UI.WebControls.Label lblChangesOfLicense;
        protected global::System.Web.UI.WebControls.TableRow TableRow7;
        protected global::System.Web.UI.WebControls.TableCell TableCell7;
        protected global::System.Web.UI.WebControls.Button cmdSave;
    }
}
