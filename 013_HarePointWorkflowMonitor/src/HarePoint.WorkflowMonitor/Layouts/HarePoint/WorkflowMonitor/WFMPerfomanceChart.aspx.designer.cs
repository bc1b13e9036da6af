namespace HarePoint.WorkflowMonitor.Layouts.WorkflowMonitor
{
    public partial class WFMPerfomanceChart
    {
        protected global::System.Web.UI.UserControl statusLicensingControl;
        protected global::System.Web.UI.UserControl actionBar;
        protected global::System.Web.UI.UpdatePanel UpdatePanel5;
        protected global::System.Web.UI.UserControl bRefresh;
        protected global::System.Web.UI.WebControls.Table Table4;
        protected global::System.Web.UI.UpdatePanel updateTimeSpanPanel;
        protected global::System.Web.UI.WebControls.DropDownList updateTimeSpan;
        protected global::System.Web.UI.UpdatePanel durationTimeSpanPanel;
        protected global::System.Web.UI.WebControls.DropDownList durationTimeSpan;
        protected global::System.Web.UI.WebControls.Image Image4;
        protected global::System.Web.UI.Timer timerUpdate;
        protected global::System.Web.UI.UpdatePanel UpdatePanel1;
        protected global::DevExpress.XtraCharts.Web.WebChartControl Chart1;
        protected global::System.Web.UI.WebControls.Button activateRefresh;
        protected global::System.Web.UI.WebControls.Button activateReboot;
        protected global::System.Web.UI.WebControls.HiddenField chartWidth;
        protected global::System.Web.UI.WebControls.HiddenField chartHeight;
        protected global::System.Web.UI.WebControls.CheckBoxList counterCheck;
        protected global::System.Web.UI.WebControls.CheckBoxList machineCheck;
        protected global::Microsoft.SharePoint.WebControls.EncodedLiteral EncodedLiteral2;
        protected global::Microsoft.SharePoint.WebControls.EncodedLiteral EncodedLiteral1;
    }
}
