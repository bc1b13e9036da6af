namespace HarePoint.WorkflowMonitor.Layouts.WorkflowMonitor
{
    public partial class WFMLogManager
    {
        protected global::System.Web.UI.UserControl statusLicensingControl;
        protected global::System.Web.UI.UpdatePanel UpWellcome;
        protected global::System.Web.UI.WebControls.Button ButtonStart;
        protected global::System.Web.UI.WebControls.Panel Panel1;
        protected global::System.Web.UI.WebControls.Panel Panel3;
        protected global::System.Web.UI.WebControls.Label Label1;
        protected global::System.Web.UI.WebControls.Label Label2;
        protected global::System.Web.UI.WebControls.RadioButtonList RadioButtonList1;
        protected global::System.Web.UI.WebControls.RadioButtonList RadioButtonList2;
        protected global::System.Web.UI.WebControls.Panel oldLogPanel;
        protected global::System.Web.UI.WebControls.CheckBox oldLogCheck;
        protected global::System.Web.UI.WebControls.Button OkB;
        protected global::AjaxControlToolkit.ModalPopupExtender ModalPopupExtender;
        protected global::System.Web.UI.Timer Timer1;
        protected global::System.Web.UI.UserControl actionBar;
        protected global::System.Web.UI.UpdatePanel UpdatePanel5;
        protected global::System.Web.UI.UserControl b;
        protected global::System.Web.UI.UpdatePanel UpdatePanel4;
        protected global::System.Web.UI.UserControl Button1;
        protected global::System.Web.UI.WebControls.CheckBox rewrite;
        protected global::System.Web.UI.UserControl CancelButton;
        protected global::System.Web.UI.UpdatePanel UpdatePanel1;
        protected global::System.Web.UI.UserControl StartJobButton;
        protected global::System.Web.UI.WebControls.CheckBox CheckBox1;
        protected global::System.Web.UI.UserControl StopJobButton;
        protected global::System.Web.UI.UpdatePanel UpdatePanel2;
        protected global::System.Web.UI.WebControls.Table InformTable;
        protected global::System.Web.UI.WebControls.TableRow TableRow1;
        protected global::System.Web.UI.WebControls.TableCell TableCell1;
        protected global::System.Web.UI.WebControls.TableCell TableCell2;
        protected global::System.Web.UI.WebControls.TableCell TableCell3;
        protected global::System.Web.UI.WebControls.TableCell TableCell4;
        protected global::System.Web.UI.WebControls.TableCell TableCell8;
        protected global::System.Web.UI.WebControls.TableCell TableCell5;
        protected global::System.Web.UI.WebControls.TableCell TableCell6;
        protected global::System.Web.UI.WebControls.TableCell TableCell7;
        protected global::System.Web.UI.UpdatePanel UpdatePanel20;
        protected global::System.Web.UI.WebControls.Label TimeLabel;
        protected global::System.Web.UI.WebControls.HiddenField myInput;
        protected global::System.Web.UI.WebControls.HiddenField flagValue;
        protected global::System.Web.UI.UpdatePanel UpdatePanel10;
        protected global::System.Web.UI.WebControls.Label labelLog;
        protected global::System.Web.UI.WebControls.TextBox ClStatusLog;
        protected global::Microsoft.SharePoint.WebControls.EncodedLiteral EncodedLiteral1;
        protected global::Microsoft.SharePoint.WebControls.EncodedLiteral EncodedLiteral2;
    }
}
