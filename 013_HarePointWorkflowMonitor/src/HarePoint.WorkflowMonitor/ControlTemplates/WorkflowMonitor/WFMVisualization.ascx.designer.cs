namespace HarePoint.WorkflowMonitor.ControlTemplates.WorkflowMonitor
{
    public partial class WFMVisualization
    {
        protected global::System.Web.UI.WebControls.Panel panelTitle;
        protected global::System.Web.UI.WebControls.Label Label14;
        protected global::Microsoft.Office.Visio.Server.WebControls.VisioWebAccess VisioWebAccess1;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden WFInstanceID;
        protected global::System.Web.UI.WebControls.Label errorMessage;
    }
}
