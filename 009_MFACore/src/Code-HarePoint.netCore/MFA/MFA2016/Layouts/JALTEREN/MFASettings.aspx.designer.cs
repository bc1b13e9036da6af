namespace HarePoint.MFA.Layouts.JALTEREN
{
    public partial class MFASettings
    {
        protected global::System.Web.UI.WebControls.Table Table1;
        protected global::System.Web.UI.WebControls.TableCell TableCell1;
        protected global::System.Web.UI.WebControls.CheckBox chkEnabled;
        protected global::System.Web.UI.WebControls.TableCell TableCell2;
        protected global::System.Web.UI.WebControls.CheckBox chkSSAllowed;
        protected global::System.Web.UI.WebControls.TableCell TableCell5;
        protected global::System.Web.UI.WebControls.HiddenField factorSettingsState;
        protected global::System.Web.UI.WebControls.Table factorSettings;
        protected global::System.Web.UI.WebControls.Label lblFactorsError;
        protected global::System.Web.UI.WebControls.TableCell TableCell3;
        protected global::System.Web.UI.WebControls.DropDownList providersDDL;
        protected global::System.Web.UI.WebControls.TextBox twillioApiKeyTB;
        protected global::System.Web.UI.WebControls.TextBox twillioSecretKeyTB;
        protected global::System.Web.UI.WebControls.TextBox twillioFromNumberTB;
        protected global::System.Web.UI.WebControls.TextBox sinchApiKeyTB;
        protected global::System.Web.UI.WebControls.TextBox sinchSecretKeyTB;
        protected global::System.Web.UI.WebControls.TextBox sinchFromNumberTB;
        protected global::System.Web.UI.WebControls.TextBox nexmoApiKeyTB;
        protected global::System.Web.UI.WebControls.TextBox nexmoSecretKeyTB;
        protected global::System.Web.UI.WebControls.TextBox nexmoFromNumberTB;
        protected global::System.Web.UI.WebControls.TextBox aqlApiKeyTB;
        protected global::System.Web.UI.WebControls.TextBox aqlOriginatorTB;
        protected global::System.Web.UI.WebControls.TextBox smsglobalApiKeyTB;
        protected global::System.Web.UI.WebControls.TextBox smsglobalApiKeySecretTB;
        protected global::System.Web.UI.WebControls.TextBox smsglobalOriginatorTB;
        protected global::System.Web.UI.WebControls.TextBox smsmktApiKeyTB;
        protected global::System.Web.UI.WebControls.TextBox smsmktSecretKeyTB;
        protected global::System.Web.UI.WebControls.TextBox smsmktSenderNameTB;
        protected global::System.Web.UI.WebControls.Label providerError;
        protected global::System.Web.UI.WebControls.HiddenField panelState;
        protected global::System.Web.UI.WebControls.TextBox smsNumber;
        protected global::System.Web.UI.WebControls.Button sendButton;
        protected global::System.Web.UI.WebControls.Label sendSMSStatus;
        protected global::System.Web.UI.WebControls.TableCell TableCell4;
        protected global::System.Web.UI.WebControls.TextBox messagePattern;
        protected global::System.Web.UI.UserControl InputFormControl9;
        protected global::System.Web.UI.WebControls.Label messagePatternError;
        protected global::System.Web.UI.WebControls.TableCell TableCell6;
        protected global::System.Web.UI.WebControls.TextBox smsSendTimeout;
        protected global::System.Web.UI.UserControl InputFormControl4;
        protected global::System.Web.UI.WebControls.Label smsSendTimeoutError;
        protected global::System.Web.UI.WebControls.TextBox smsCodeInterval;
        protected global::System.Web.UI.WebControls.Label smsCodeIntervalError;
        protected global::System.Web.UI.WebControls.TableCell TableCell8;
        protected global::System.Web.UI.WebControls.TextBox emailSubject;
        protected global::System.Web.UI.UserControl InputFormControl1;
        protected global::System.Web.UI.WebControls.Label emailSubjectError;
        protected global::System.Web.UI.WebControls.TextBox emailBodyTextPattern;
        protected global::System.Web.UI.WebControls.TextBox emailBodyHtmlPattern;
        protected global::System.Web.UI.WebControls.RadioButtonList emailBodyPatternType;
        protected global::System.Web.UI.WebControls.Label emailBodyPatternError;
        protected global::System.Web.UI.WebControls.TableCell TableCell10;
        protected global::System.Web.UI.WebControls.TextBox emailSendTimeout;
        protected global::System.Web.UI.UserControl InputFormControl5;
        protected global::System.Web.UI.WebControls.Label emailSendTimeoutError;
        protected global::System.Web.UI.WebControls.TextBox emailCodeInterval;
        protected global::System.Web.UI.WebControls.Label emailCodeIntervalError;
        protected global::System.Web.UI.WebControls.TableRow TableRow7;
        protected global::System.Web.UI.WebControls.TableCell TableCell7;
        protected global::System.Web.UI.WebControls.Button cmdSave;
    }
}
