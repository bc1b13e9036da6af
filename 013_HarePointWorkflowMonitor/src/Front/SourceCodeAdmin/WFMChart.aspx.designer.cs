namespace HarePoint.WorkflowMonitor.Admin.HarePoint
{
    public partial class WFMChart
    {
        protected global::System.Web.UI.UserControl statusLicensingControl;
        protected global::System.Web.UI.UpdatePanel UpdateStatus;
        protected global::Microsoft.SharePoint.WebControls.SPPageStatusSetter MessageControl;
        protected global::System.Web.UI.UserControl actionBar;
        protected global::System.Web.UI.UpdatePanel UpdatePanel5;
        protected global::System.Web.UI.UserControl bRefresh;
        protected global::System.Web.UI.WebControls.Table Table5;
        protected global::System.Web.UI.WebControls.TableRow TableRow2;
        protected global::System.Web.UI.WebControls.TableCell TableCell14;
        protected global::System.Web.UI.WebControls.Label displaydata;
        protected global::System.Web.UI.WebControls.TableCell TableCell4;
        protected global::System.Web.UI.WebControls.DropDownList ddlWebApp;
        protected global::AjaxControlToolkit.CascadingDropDown CascadingDropDown1;
        protected global::System.Web.UI.WebControls.TableCell TableCell5;
        protected global::System.Web.UI.WebControls.DropDownList ddlSiteCol;
        protected global::AjaxControlToolkit.CascadingDropDown CascadingDropDown2;
        protected global::System.Web.UI.WebControls.TableCell TableCell6;
        protected global::System.Web.UI.WebControls.DropDownList ddlWeb;
        protected global::AjaxControlToolkit.CascadingDropDown CascadingDropDown3;
        protected global::System.Web.UI.WebControls.TableCell TableCell10;
        protected global::System.Web.UI.WebControls.DropDownList ddlWFL;
        protected global::AjaxControlToolkit.CascadingDropDown CascadingDropDown6;
        protected global::System.Web.UI.WebControls.TableCell TableCell11;
        protected global::System.Web.UI.WebControls.DropDownList ddlList;
        protected global::AjaxControlToolkit.CascadingDropDown CascadingDropDown4;
        protected global::System.Web.UI.WebControls.TableCell TableCell12;
        protected global::System.Web.UI.WebControls.DropDownList ddlAssoc;
        protected global::AjaxControlToolkit.CascadingDropDown CascadingDropDown5;
        protected global::System.Web.UI.WebControls.TableCell TableCell111;
        protected global::System.Web.UI.WebControls.Image Image1;
        protected global::System.Web.UI.WebControls.TableCell TableCell1;
        protected global::System.Web.UI.UpdatePanel UpdatePanel13;
        protected global::System.Web.UI.UserControl WFSettingsButton;
        protected global::System.Web.UI.WebControls.Table Table2;
        protected global::System.Web.UI.WebControls.Label Label3;
        protected global::System.Web.UI.WebControls.DropDownList ddlPeriodView;
        protected global::System.Web.UI.WebControls.Label LabelFrom;
        protected global::System.Web.UI.WebControls.CheckBox checkAfter;
        protected global::Microsoft.SharePoint.WebControls.DateTimeControl after;
        protected global::System.Web.UI.WebControls.Label LabelTo;
        protected global::System.Web.UI.WebControls.CheckBox checkBefore;
        protected global::Microsoft.SharePoint.WebControls.DateTimeControl before;
        protected global::System.Web.UI.WebControls.Table Table4;
        protected global::System.Web.UI.WebControls.Label Label2;
        protected global::System.Web.UI.WebControls.CheckBox totalCheck;
        protected global::System.Web.UI.WebControls.CheckBox complCheck;
        protected global::System.Web.UI.WebControls.CheckBox errorCheck;
        protected global::System.Web.UI.WebControls.CheckBox cancCheck;
        protected global::System.Web.UI.WebControls.CheckBox logCheck;
        protected global::System.Web.UI.WebControls.Image Image4;
        protected global::System.Web.UI.UpdatePanel UpdatePanel1;
        protected global::DevExpress.XtraCharts.Web.WebChartControl Chart1;
        protected global::System.Web.UI.WebControls.HiddenField localErrorString;
        protected global::System.Web.UI.WebControls.Button activateRefresh;
        protected global::System.Web.UI.WebControls.Button activateReboot;
        protected global::System.Web.UI.WebControls.HiddenField chartWidth;
        protected global::System.Web.UI.WebControls.HiddenField chartHeight;
        protected global::System.Web.UI.WebControls.HiddenField flagLoading;
        protected global::Microsoft.SharePoint.WebControls.EncodedLiteral EncodedLiteral2;
        protected global::Microsoft.SharePoint.WebControls.EncodedLiteral EncodedLiteral1;
    }
}
