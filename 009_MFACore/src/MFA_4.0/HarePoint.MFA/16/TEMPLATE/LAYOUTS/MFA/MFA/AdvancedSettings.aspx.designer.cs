namespace HarePoint.MFA.Layouts.MFA
{
    public partial class AdvancedSettings
    {
        protected global::System.Web.UI.WebControls.TableCell TableCell3;
        protected global::System.Web.UI.WebControls.CheckBox enableCrypto;
        protected global::System.Web.UI.WebControls.Label enableEncryptionStatus;
        protected global::System.Web.UI.WebControls.TableCell TableCell12;
        protected global::System.Web.UI.WebControls.TextBox phoneNumberProperties;
        protected global::System.Web.UI.UserControl InputFormControl7;
        protected global::System.Web.UI.WebControls.Label phoneNumberPropertiesError;
        protected global::System.Web.UI.WebControls.TableCell TableCell11;
        protected global::System.Web.UI.WebControls.TextBox emailProperies;
        protected global::System.Web.UI.UserControl InputFormControl6;
        protected global::System.Web.UI.WebControls.Label emailProperiesError;
        protected global::System.Web.UI.WebControls.TableCell TableCell1;
        protected global::System.Web.UI.WebControls.CheckBox enableRememberLogin;
        protected global::System.Web.UI.WebControls.TextBox remeberLoginNumberDays;
        protected global::System.Web.UI.WebControls.HiddenField remeberLoginNumberDaysHidden;
        protected global::System.Web.UI.UserControl InputFormControl1;
        protected global::System.Web.UI.WebControls.Label remeberLoginNumberDaysError;
        protected global::System.Web.UI.WebControls.CheckBox hideRememberLogin;
        protected global::System.Web.UI.WebControls.TableRow TableRow7;
        protected global::System.Web.UI.WebControls.TableCell TableCell7;
        protected global::System.Web.UI.WebControls.Button cmdSave;
    }
}
