namespace HarePoint.WorkflowMonitor.Layouts.WorkflowMonitor
{
    public partial class WFMInformWF
    {
        protected global::System.Web.UI.UserControl statusLicensingControl;
        protected global::System.Web.UI.UserControl actionBar;
        protected global::System.Web.UI.WebControls.Label Label1;
        protected global::System.Web.UI.WebControls.Label Label2;
        protected global::System.Web.UI.WebControls.Label execUserField;
        protected global::System.Web.UI.WebControls.Label Label3;
        protected global::System.Web.UI.WebControls.Label ItemField;
        protected global::System.Web.UI.WebControls.Label Label4;
        protected global::System.Web.UI.WebControls.Label execTimeField;
        protected global::System.Web.UI.WebControls.Label Label5;
        protected global::System.Web.UI.WebControls.Label statusField;
        protected global::System.Web.UI.WebControls.Label Label6;
        protected global::System.Web.UI.WebControls.Label StateField;
        protected global::System.Web.UI.WebControls.Label Label7;
        protected global::System.Web.UI.WebControls.Label WAField;
        protected global::System.Web.UI.WebControls.Label Label8;
        protected global::System.Web.UI.WebControls.Label SCField;
        protected global::System.Web.UI.WebControls.Label Label9;
        protected global::System.Web.UI.WebControls.Label WField;
        protected global::System.Web.UI.WebControls.Label Label10;
        protected global::System.Web.UI.WebControls.Label LField;
        protected global::System.Web.UI.WebControls.Label Label11;
        protected global::System.Web.UI.WebControls.Label DescField;
        protected global::System.Web.UI.WebControls.Label Label12;
        protected global::System.Web.UI.WebControls.Label durationField;
        protected global::System.Web.UI.WebControls.Label Label13;
        protected global::System.Web.UI.WebControls.Label AssociationField;
        protected global::System.Web.UI.WebControls.Panel CancelPanel;
        protected global::System.Web.UI.WebControls.Image Image1;
        protected global::System.Web.UI.WebControls.LinkButton CancelButton;
        protected global::System.Web.UI.WebControls.Panel panelVisualization;
        protected global::System.Web.UI.WebControls.Label LastActionsLabel;
        protected global::System.Web.UI.WebControls.Label LastActionsField;
        protected global::System.Web.UI.WebControls.Label Label14;
        protected global::DevExpress.Web.ASPxGridView.ASPxGridView dxGridTask;
        protected global::System.Web.UI.WebControls.Label Label15;
        protected global::DevExpress.Web.ASPxGridView.ASPxGridView dxGridHistory;
        protected global::Microsoft.SharePoint.WebControls.EncodedLiteral EncodedLiteral2;
        protected global::Microsoft.SharePoint.WebControls.EncodedLiteral EncodedLiteral1;
    }
}
