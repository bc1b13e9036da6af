/*
 * Collects SharePoint workflow instances from the farm's web applications, site collections, webs
 * and lists, narrowed by four cascading drop-downs and a time window, and shows them in a
 * DevExpress grid where running ones can be selected and cancelled. Action walks the farm under
 * elevated privileges and filters each workflow collection. PopulateDB then turns the result into
 * a DataSet whose Main table holds keys and whose lookup tables give the combo-box columns their
 * display text. The DataSet is kept between postbacks as XML in ViewState["bd"], so later requests
 * rebind from that snapshot, and the cancel handlers edit and re-save the same snapshot. Filter,
 * period and grouping choices persist in two cookies, and grouping itself is applied late, in
 * UpdatePanel1_PreRender, from the three level drop-downs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using DevExpress.Data;
using DevExpress.Data.Filtering;
using DevExpress.Web.ASPxGridView;
using DevExpress.Web.ASPxPager;
using DevExpress.Web.ASPxMenu;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.Security;
using DataColumn = System.Data.DataColumn;


namespace HarePoint.WorkflowMonitor.Admin.HarePoint {
  public class WFMActivity : LayoutsPageBase {
    protected SPPageStatusSetter limitExceed;
    protected UserControl statusLicensingControl;
    protected Button ButtonStart;
    protected Panel Panel1;
    protected Panel Panel3;
    protected Label Label1;
    protected Label Label2;
    protected UpdatePanel UpTable;
    protected Table tableGroup;
    protected Label Label3;
    protected DropDownList ddlLevel1;
    protected Label Label4;
    protected DropDownList ddlLevel2;
    protected Label Label5;
    protected DropDownList ddlLevel3;
    protected Button OkB;
    protected Button CancelB;
    protected AjaxControlToolkit.ModalPopupExtender ModalPopupExtender;
    protected Button ShowFind;
    protected Panel FindWindow;
    protected Panel FindTitle;
    protected Table table2;
    protected TextBox name;
    protected CheckBox createdFromCheck;
    protected DateTimeControl createdFromDate;
    protected CheckBox createdToCheck;
    protected DateTimeControl createdToDate;
    protected CheckBox execFromCheck;
    protected DateTimeControl execFromDate;
    protected Label Label9;
    protected CheckBox execToCheck;
    protected DateTimeControl execToDate;
    protected CheckBox activityFromCheck;
    protected DateTimeControl activityFromDate;
    protected CheckBox activityToCheck;
    protected DateTimeControl activityToDate;
    protected TextBox author;
    protected TextBox initiator;
    protected DropDownList state;
    protected Button FindOk;
    protected Button FindCancel;
    protected AjaxControlToolkit.ModalPopupExtender FindPopupExtender;
    protected Label Label6;
    protected TextBox CustomValue;
    protected RangeValidator RangeValidator7;
    protected RequiredFieldValidator RequiredFieldValidator8;
    protected Button Button1;
    protected Button Button2;
    protected UserControl actionBar;
    protected UpdatePanel UpdatePanel5;
    protected UserControl buttonRefresh;
    protected UpdatePanel UpdatePanel6;
    protected UserControl groupButton;
    protected UpdatePanel UpdatePanel4;
    protected UserControl CancelWFButton;
    protected UpdatePanel UpdatePanel9;
    protected UserControl findButton;
    protected Table Table1;
    protected TableRow TableRow1;
    protected TableCell TableCell10;
    protected TableCell TableCell11;
    protected DropDownList viewDataPeriod;
    protected HiddenField viewDataPeriodCustom;
    protected TableCell TableCell4;
    protected Label fetch;
    protected TableCell TableCell1;
    protected DropDownList ddlWebApp;
    protected AjaxControlToolkit.CascadingDropDown CascadingDropDown1;
    protected TableCell TableCell2;
    protected DropDownList ddlSiteCol;
    protected AjaxControlToolkit.CascadingDropDown CascadingDropDown2;
    protected TableCell TableCell3;
    protected DropDownList ddlWeb;
    protected AjaxControlToolkit.CascadingDropDown CascadingDropDown3;
    protected TableCell TableCell9;
    protected DropDownList ddlList;
    protected AjaxControlToolkit.CascadingDropDown CascadingDropDown4;
    protected TableCell TableCell8;
    protected UpdatePanel UpdatePanel7;
    protected UserControl ToolBarButton1;
    protected TableCell TableCell5;
    protected Image Image1;
    protected TableCell TableCell7;
    protected UpdatePanel UpdatePanel3;
    protected UserControl WFFilterButton;
    protected TableCell TableCell6;
    protected UpdatePanel UpdatePanel2;
    protected UserControl CustomizationButton;
    protected LinkButton stopButton;
    protected UpdatePanel UpdatePanel1;
    /// <summary>
    /// Bound to the Main table of the current DataSet; its combo-box columns get the lookup tables
    /// as their sources so the Guid and string keys in Main can show as names.
    /// </summary>
    protected DevExpress.Web.ASPxGridView.ASPxGridView grid;
    /// <summary>
    /// Holds the header select-all checkbox state from the previous request as "True" or "False";
    /// Page_Load compares it with the current checkbox to tell whether the user toggled it.
    /// </summary>
    protected HiddenField selectFlag;
    /// <summary>
    /// Visible row index for the popup menu; menu_OnItemClick parses it and then clears it.
    /// </summary>
    protected HiddenField selectedGridIndex;
    /// <summary>
    /// Must hold a Guid string, because PopulateDB builds a Guid from it on each
    /// PropertyReaderWriter call.
    /// </summary>
    protected HiddenField sborId;
    /// <summary>
    /// Set to "True" by InitSbor and back to "False" in Action's finally block.
    /// </summary>
    protected HiddenField sborFlag;
    /// <summary>
    /// Set to "False" by InitSbor and to "True" in Action's finally block, the reverse of sborFlag.
    /// </summary>
    protected HiddenField sborActiveFlag;
    protected DevExpress.Web.ASPxMenu.ASPxPopupMenu menu;
    protected Button UpdateButton;
    protected Button HiddenRefreshButton;
    protected Button HiddenHardRefreshButton;
    protected EncodedLiteral EncodedLiteral2;
    protected EncodedLiteral EncodedLiteral1;

    protected void Page_Load(object sender, EventArgs e) {
      // AsyncPostBackTimeout is in seconds, so 86400 lets one async postback that runs the
      // workflow scan last up to 24 hours.
      ScriptManager.GetCurrent(Page).AsyncPostBackTimeout = 86400;
      // Handlers attached in code are not kept between requests, so this handler and the grid
      // handlers below are attached on every load, postback or not.
      UpdatePanel1.PreRender += new EventHandler(UpdatePanel1_PreRender);

      ToolBarButton button;
      // One toolbar button per Globals.pages entry goes on the action bar's right side;
      // dynamically loaded controls must be recreated each request, so this runs outside the
      // IsPostBack check.
      foreach (Globals.CustomPage p in Globals.pages) {
        button = (ToolBarButton)Page.LoadControl("~/_controltemplates/ToolBarButton.ascx");
        button.Text = p.Name;
        button.ImageUrl = p.ImageURL;
        button.ToolTip = p.Name;
        string url = p.URL;
        // Only the settings page gets a Source parameter, which carries this page's URL-encoded
        // address.
        if (url == "/_admin/HarePoint/wfmsetting.aspx") { url += string.Format("?Source={0}", Server.UrlEncode(Page.Request.Url.ToString())); }
        button.NavigateUrl = url;
        ((ToolBar)actionBar).RightButtons.Controls.Add(button);
      }

      grid.CustomColumnDisplayText += grid_CustomColumnDisplayTextMy;
      grid.HeaderFilterFillItems += grid_HeaderFilterFillItems;
      grid.CustomButtonCallback += grid_CustomButtonCallback;
      grid.HtmlCommandCellPrepared += grid_HtmlCommandCellPrepared;
      grid.CommandButtonInitialize += new ASPxGridViewCommandButtonEventHandler(grid_CommandButtonInitialize);

      CheckBox heChB = null;
      // The select-all checkbox sits in the header template of the first command column; the loop
      // stops at that column, and heChB stays null if the grid has no command column.
      foreach (GridViewColumn col in grid.Columns) {
        if (col is GridViewCommandColumn) {
          heChB = grid.FindHeaderTemplateControl(col, "selectCheck") as CheckBox;
          break;
        }
      }
      grid.EnableCallBacks = true;
      // When the administration web application's "Welcome" property is true, the user is sent to
      // the log manager; the cast requires that property to exist and hold a bool.
      if (((bool)SPAdministrationWebApplication.Local.Properties["Welcome"])) {
        Page.Response.Redirect("/_admin/HarePoint/WFMLogManager.aspx");
      }

      try {
        // First-request setup. Cookies restore the scope filters before anything reads them, and
        // selectFlag starts equal to the header checkbox so the next postback sees no select-all
        // toggle.
        if (!IsPostBack) {
          ReadCookies();
          selectFlag.Value = heChB.Checked.ToString();
          grid.SettingsBehavior.AllowSort = true;
          grid.Settings.ShowColumnHeaders = true;
          grid.Settings.ShowGroupButtons = true;
          grid.Settings.ShowGroupedColumns = false;

          // Each group row shows a count of the Name column for that group.
          grid.GroupSummary.Add(new ASPxSummaryItem { FieldName = "Name", SummaryType = SummaryItemType.Count });
          grid.Settings.ShowFooter = false;

          grid.SettingsCustomizationWindow.Enabled = true;
          grid.Settings.EnableFilterControlPopupMenuScrolling = true;

          var pc = new PropertyCollectionConst().GetSaveProperty();
          grid.SettingsPager.PageSize = Globals.CountPageActivity;
          grid.SettingsPager.RenderMode = DevExpress.Web.ASPxClasses.ControlRenderMode.Lightweight;
          grid.SettingsPager.Summary.Visible = false;
          grid.SettingsBehavior.AllowDragDrop = true;
          // These grid-managed cookies keep filtering, grouping and sorting, separate from the
          // page's own userFiltersActivity and userGroupActivity cookies.
          grid.SettingsCookies.Enabled = true;
          grid.SettingsCookies.StoreFiltering = true;
          grid.SettingsCookies.StoreGroupingAndSorting = true;
          grid.FilterEnabled = true;
          grid.Settings.ShowHeaderFilterButton = true;
          // With a license, the grid starts hidden and the scan flags are raised through InitSbor;
          // Action checks the license as well and loads nothing without one.
          if (pc.Licensing.Licensed) {
            InitSbor();
          }
        }

        // Each request after a scan rebuilds the data from the XML snapshot saved by Action or a
        // cancel handler, and rebinds every combo-box column to its lookup table.
        if (ViewState["bd"] != null) {
          DataSet ds = RestoreData(ViewState["bd"]);

          grid.DataSource = ds.Tables["Main"];
          ((GridViewDataComboBoxColumn)grid.Columns["Id"]).PropertiesComboBox.DataSource = ds.Tables["Ids"];
          ((GridViewDataComboBoxColumn)grid.Columns["WebApp"]).PropertiesComboBox.DataSource = ds.Tables["WebApps"];
          ((GridViewDataComboBoxColumn)grid.Columns["SiteCol"]).PropertiesComboBox.DataSource = ds.Tables["SiteCols"];
          ((GridViewDataComboBoxColumn)grid.Columns["Web"]).PropertiesComboBox.DataSource = ds.Tables["Webs"];
          ((GridViewDataComboBoxColumn)grid.Columns["List"]).PropertiesComboBox.DataSource = ds.Tables["Lists"];
          ((GridViewDataComboBoxColumn)grid.Columns["Name"]).PropertiesComboBox.DataSource = ds.Tables["Names"];
          ((GridViewDataComboBoxColumn)grid.Columns["ExecUser"]).PropertiesComboBox.DataSource = ds.Tables["ExecUsers"];
          ((GridViewDataComboBoxColumn)grid.Columns["State"]).PropertiesComboBox.DataSource = ds.Tables["States"];
          ((GridViewDataComboBoxColumn)grid.Columns["Status"]).PropertiesComboBox.DataSource = ds.Tables["Statuses"];        
        }

        // A mismatch means the header checkbox was clicked since the last request. For example,
        // with selectFlag "False" and the checkbox now checked, every row whose State contains
        // "Running" is selected, and the flag is updated so the same click is not applied twice.
        if (heChB.Checked != Boolean.Parse(selectFlag.Value)) {
          SelectAllChange(heChB.Checked);
          selectFlag.Value = heChB.Checked.ToString();
        }
        // Binding comes after the data sources and selection are set, so the grid renders the
        // restored snapshot with the new selection.
        grid.DataBind();
        ChangeStyles();

        // The group and search dialogs are filled only once; later requests keep their items
        // through view state.
        if (!IsPostBack) {
          InitGroupControl();
          InitFindControl();
        }

        // PopulateDB stores this flag in ViewState, so the red warning shows on every request
        // until a later scan fits within Globals.MaxRecordActivity.
        bool limit = (ViewState["limitExceedFlag"] is bool ? (bool)ViewState["limitExceedFlag"] : false);
        if (limit) {
          limitExceed.AddStatus("Warning", String.Format("Limit in {0} was exceed", Globals.MaxRecordActivity), SPPageStatusColor.Red);
        }

        } catch (Exception ex) {
          // Failures in the load logic are only logged, so the page still renders with whatever
          // state was set before the exception.
          LoggingService.LogError("Error", ex.Message, ex.StackTrace);
         }      
    }

    /// <summary>
    /// Fills the search dialog: the state list comes from the WorkflowState names, all six date
    /// bounds start unchecked, from-dates are set a week back and to-dates to now, both shown in
    /// the time zone from the saved properties; FindOk_Click converts them back to UTC.
    /// </summary>
    private void InitFindControl() {
      var pc = new PropertyCollectionConst().GetSaveProperty();
      SPTimeZone zone = pc.TimeZone;

      state.DataSource = Enum.GetNames(typeof(WorkflowState));
      state.DataBind();

      createdFromCheck.Checked = createdToCheck.Checked = activityFromCheck.Checked = activityToCheck.Checked = execFromCheck.Checked = execToCheck.Checked = false;
      createdFromDate.SelectedDate = activityFromDate.SelectedDate = execFromDate.SelectedDate = zone.UTCToLocalTime(DateTime.UtcNow.AddDays(-7));
      createdToDate.SelectedDate = activityToDate.SelectedDate = execToDate.SelectedDate = zone.UTCToLocalTime(DateTime.UtcNow);
    }

    /// <summary>
    /// Values are minutes that GetTimeSpan turns into the window for finished workflows: 720 is 12
    /// hours, 1440 is 24×60, 10080 is 7 days and 40320 is 28 days. "custom" makes GetTimeSpan read
    /// viewDataPeriodCustom instead. Index 2, the 60-minute entry, is the default until
    /// ReadCookies, which runs later in Page_Load, applies a saved index.
    /// </summary>
    protected void viewDataPeriod_Init(object sender, EventArgs e) {
      ((DropDownList)sender).Items.AddRange(new ListItem[] {
        new ListItem("1 minite", "1"), 
        new ListItem("30 minutes", "30"), 
        new ListItem("1 hour", "60"), 
        new ListItem("12 hours", "720"), 
        new ListItem("1 day", "1440"), 
        new ListItem("1 week", "10080"), 
        new ListItem("4 weeks", "40320"),
        new ListItem("Custom", "custom")});
      ((DropDownList)sender).SelectedIndex = 2;
    }


    /// <summary>
    /// Hides the grid and sets the two flags to the opposite of what Action's finally block leaves;
    /// hhrb_Click makes the grid visible again. UpdatePanel1.Update makes an async postback
    /// re-render the panel with the grid hidden.
    /// </summary>
    private void InitSbor() {
      sborActiveFlag.Value = false.ToString();
      grid.Visible = false;
      sborFlag.Value = true.ToString();
      UpdatePanel1.Update();
    }

    /// <summary>
    /// Runs after all event handlers, so the cookie captures the scope and period values as they
    /// stand at the end of the request.
    /// </summary>
    protected void Page_PreRender(object sender, EventArgs e) {
      SaveCookies();
    }

    /// <summary>
    /// All three level lists share one source: "None" first, then the caption of each column shown
    /// in the customization form, with command columns left out. ReadCookiesGroup runs after
    /// binding because SelectedValue can only pick an item that already exists.
    /// </summary>
    private void InitGroupControl() {
      var sourse = new ListItemCollection();
      sourse.Add("None");
      foreach (GridViewColumn col in grid.Columns) {
        if (col.ShowInCustomizationForm && !(col is GridViewCommandColumn)) {
          sourse.Add(col.Caption);
        }
      }

      ListItemCollection val = sourse;
      ddlLevel1.DataSource = ddlLevel2.DataSource = ddlLevel3.DataSource = val;
      ddlLevel1.DataBind();
      ddlLevel2.DataBind();
      ddlLevel3.DataBind();
      ReadCookiesGroup();
      UpTable.Update();
    }

    /// <summary>
    /// Applies the checkbox state only to rows whose State text contains "Running", the same rows
    /// whose select checkbox grid_CommandButtonInitialize leaves enabled; indexes are collected
    /// first and then selected.
    /// </summary>
    protected void selectCheck_CheckedChanged(object sender, EventArgs e) {
      bool ch = ((CheckBox)sender).Checked;
      List<int> read = new List<int>();
      for (int i = 0; i < grid.VisibleRowCount; i++) {
        string state = grid.GetRowValues(i, "State").ToString();
        if (state.Contains("Running")) {
          read.Add(i);
        }
      }
      foreach (int index in read) {
        grid.Selection.SetSelection(index, ch);
      }
    }

    /// <summary>
    /// Same rule as selectCheck_CheckedChanged. Page_Load calls it when the header checkbox was
    /// toggled, and b_Click calls it with false to clear the running rows' selection.
    /// </summary>
    protected void SelectAllChange(bool check) {
      List<int> read = new List<int>();
      for (int i = 0; i < grid.VisibleRowCount; i++) {
        string state = grid.GetRowValues(i, "State").ToString();
        if (state.Contains("Running")) {
          read.Add(i);
        }
      }
      foreach (int index in read) {
        grid.Selection.SetSelection(index, check);
      }
    }

    /// <summary>
    /// Disables the select checkbox on rows whose State does not contain "Running", such as
    /// "Completed". State is the InternalState text stored by AddWFInDB or UpdateRow, which for a
    /// flags value can list several names, such as "Running, Locked".
    /// </summary>
    void grid_CommandButtonInitialize(object sender, DevExpress.Web.ASPxGridView.ASPxGridViewCommandButtonEventArgs e) {
      DataRow row = grid.GetDataRow(e.VisibleIndex);
      string state = DataRowExtensions.Field<string>(row, "State");
      if (!state.Contains("Running") && e.ButtonType == ColumnCommandButtonType.SelectCheckbox) {
        e.Enabled = false;
      }
    }

    void grid_HtmlCommandCellPrepared(object sender, DevExpress.Web.ASPxGridView.ASPxGridViewTableCommandCellEventArgs e) {
       }

    /// <summary>
    /// Maps grid parts onto SharePoint list-view CSS classes; Page_Load reapplies them on every
    /// request after binding.
    /// </summary>
    private void ChangeStyles() {
      grid.Styles.Table.CssClass = "ms-listviewtable";
      grid.Styles.Header.CssClass = "ms-vh2-nofilter ms-vh2-gridview";
      grid.Styles.Cell.CssClass = "ms-vb2";
      grid.Styles.AlternatingRow.CssClass = "ms-alternatingstrong";
      grid.Styles.GroupRow.CssClass = "ms-gb";
      grid.Styles.SelectedRow.CssClass = "s4-itm-selected";
    }

    private void grid_PreRender(object sender, EventArgs e) {
      SaveCookies();
    }

    /// <summary>
    /// Grouping is applied here, after the click handlers. A level is skipped when it is "None" or
    /// already grouped, so repeated renders add no duplicate levels. Levels 1, 2 and 3 are grouped
    /// in that order.
    /// </summary>
    private void UpdatePanel1_PreRender(object sender, EventArgs e) {
      if (((ToolBarButton)groupButton).ToggleOn) {
        if (ddlLevel1.SelectedValue != "None" && !grid.GetGroupedColumns().Contains((GridViewDataColumn)grid.Columns[ddlLevel1.SelectedValue])) {
          ((GridViewDataColumn)grid.Columns[ddlLevel1.SelectedValue]).GroupBy();
        }
        if (ddlLevel2.SelectedValue != "None" && !grid.GetGroupedColumns().Contains((GridViewDataColumn)grid.Columns[ddlLevel2.SelectedValue])) {
          ((GridViewDataColumn)grid.Columns[ddlLevel2.SelectedValue]).GroupBy();
        }
        if (ddlLevel3.SelectedValue != "None" && !grid.GetGroupedColumns().Contains((GridViewDataColumn)grid.Columns[ddlLevel3.SelectedValue])) {
          ((GridViewDataColumn)grid.Columns[ddlLevel3.SelectedValue]).GroupBy();
        }
        UpdatePanel1.Update();
      }

      // The header template checkbox is rebuilt with the grid, so its checked state is restored
      // from selectFlag; this lookup uses the first grid column.
      CheckBox heChB = grid.FindHeaderTemplateControl(grid.Columns[0], "selectCheck") as CheckBox;
      heChB.Checked = Boolean.Parse(selectFlag.Value);

      // Saving here as well lets partial renders of this panel refresh the filter cookie.
      SaveCookies();
    }

    /// <summary>
    /// Supplies custom header-filter lists for Duration and the two date columns; other columns
    /// keep the grid's default value list.
    /// </summary>
    void grid_HeaderFilterFillItems(object sender, DevExpress.Web.ASPxGridView.ASPxGridViewHeaderFilterEventArgs e) {
      if (e.Column.FieldName == "Duration") {
        PrepareDurationFillItems(e);
      } else if (e.Column.FieldName == "Created") {
        PrepareDateTimeFillItems(e);        
      } else if (e.Column.FieldName == "ExecTime") {
        PrepareDateTimeFillItems(e);        
      }

    }

    /// <summary>
    /// The buckets are upper bounds, not ranges, so they overlap: a 20-second duration matches
    /// "&lt;30 s", "&lt;1 m", "&lt;5 m", "&lt;10 m" and "&lt;30 m" but not "&lt;1 s". Only the last
    /// entry, at least 30 minutes, excludes everything the "&lt;30 m" entry covers. Item text comes
    /// from the HPWFMPage global resources, and each item's value is the criteria text.
    /// </summary>
    void PrepareDurationFillItems(DevExpress.Web.ASPxGridView.ASPxGridViewHeaderFilterEventArgs e) {
      e.Values.Clear();
      e.AddShowAll();
      CriteriaOperator op;
      op = new OperandProperty("Duration") < new OperandValue(TimeSpan.FromSeconds(1));
      e.AddValue((HttpContext.GetGlobalResourceObject("HPWFMPage", "l1s")).ToString(), string.Empty, op.ToString());
      op = new OperandProperty("Duration") < new OperandValue(TimeSpan.FromSeconds(30));
      e.AddValue((HttpContext.GetGlobalResourceObject("HPWFMPage", "l30s")).ToString(), string.Empty, op.ToString());
      op = new OperandProperty("Duration") < new OperandValue(TimeSpan.FromMinutes(1));
      e.AddValue((HttpContext.GetGlobalResourceObject("HPWFMPage", "l1m")).ToString(), string.Empty, op.ToString());
      op = new OperandProperty("Duration") < new OperandValue(TimeSpan.FromMinutes(5));
      e.AddValue((HttpContext.GetGlobalResourceObject("HPWFMPage", "l5m")).ToString(), string.Empty, op.ToString());
      op = new OperandProperty("Duration") < new OperandValue(TimeSpan.FromMinutes(10));
      e.AddValue((HttpContext.GetGlobalResourceObject("HPWFMPage", "l10m")).ToString(), string.Empty, op.ToString());
      op = new OperandProperty("Duration") < new OperandValue(TimeSpan.FromMinutes(30));
      e.AddValue((HttpContext.GetGlobalResourceObject("HPWFMPage", "l30m")).ToString(), string.Empty, op.ToString());
      op = new OperandProperty("Duration") >= new OperandValue(TimeSpan.FromMinutes(30));
      e.AddValue((HttpContext.GetGlobalResourceObject("HPWFMPage", "gq30m")).ToString(), string.Empty, op.ToString());
    }

    /// <summary>
    /// Uses the server's current date. Today is [today 00:00, tomorrow 00:00), and Yesterday is the
    /// day before. Last week and Last month are open-ended from 7 days or one month back. The last
    /// entry is everything before one month ago. Ranges join two criteria strings with " And ". The
    /// field name comes from e.Column, so one method serves both Created and ExecTime.
    /// </summary>
    void PrepareDateTimeFillItems(DevExpress.Web.ASPxGridView.ASPxGridViewHeaderFilterEventArgs e) {
      e.Values.Clear();
      e.AddShowAll();
      CriteriaOperator op;
      CriteriaOperator op1;
      CriteriaOperator op2;
      //Today
      op1 = new OperandProperty(e.Column.FieldName) >= new OperandValue(DateTime.Now.Date);
      op2 = new OperandProperty(e.Column.FieldName) < new OperandValue(DateTime.Now.Date.AddDays(1));
      e.AddValue((HttpContext.GetGlobalResourceObject("HPWFMPage", "Today")).ToString(), string.Empty, op1.ToString() + " And " + op2.ToString());
      //Yesterday
      op1 = new OperandProperty(e.Column.FieldName) >= new OperandValue(DateTime.Now.Date.AddDays(-1));
      op2 = new OperandProperty(e.Column.FieldName) < new OperandValue(DateTime.Now.Date);
      e.AddValue((HttpContext.GetGlobalResourceObject("HPWFMPage", "Yesterday")).ToString(), string.Empty, op1.ToString() + " And " + op2.ToString());
      //Last Week
      op = new OperandProperty(e.Column.FieldName) >= new OperandValue(DateTime.Now.Date.AddDays(-7));
      e.AddValue((HttpContext.GetGlobalResourceObject("HPWFMPage", "LastWeek")).ToString(), string.Empty, op.ToString());
      //Last Month
      op = new OperandProperty(e.Column.FieldName) >= new OperandValue(DateTime.Now.Date.AddMonths(-1));
      e.AddValue((HttpContext.GetGlobalResourceObject("HPWFMPage", "LastMonth")).ToString(), string.Empty, op.ToString());
      //Older than Last Month
      op = new OperandProperty(e.Column.FieldName) < new OperandValue(DateTime.Now.Date.AddMonths(-1));
      e.AddValue((HttpContext.GetGlobalResourceObject("HPWFMPage", "gLastMonth")).ToString(), string.Empty, op.ToString());
    }

    /// <summary>
    /// Duration is formatted by WebHelper.ToFormatString, and the dates by the default
    /// DateTime.ToString of the current culture; AddWFInDB already converted them to the configured
    /// zone, so no conversion happens here.
    /// </summary>
    protected void grid_CustomColumnDisplayTextMy(object sender, ASPxGridViewColumnDisplayTextEventArgs e) {
      if (e.Column.FieldName == "Duration") {
        e.DisplayText = WebHelper.ToFormatString((TimeSpan)e.Value);
      }
      if (e.Column.FieldName == "Created") {
        e.DisplayText = ((DateTime)e.Value).ToString();
      }
      if (e.Column.FieldName == "ExecTime") {
        e.DisplayText = ((DateTime)e.Value).ToString();
      }
    }

    /// <summary>
    /// Runs the scan, then resets the select-all state and deselects running rows;
    /// UpdatePanel1.Update re-renders the grid in the async postback.
    /// </summary>
    protected void b_Click(object sender, EventArgs e) {
      Action();
      selectFlag.Value = false.ToString();
      SelectAllChange(false);
      UpdatePanel1.Update();
    }

    private void Action() {
      // Every SPSite and SPWeb the loops open is tracked here and disposed in the finally block,
      // whether or not the scan fails.
      List<IDisposable> opened = new List<IDisposable>();
      try {
        PropertyCollectionConst pc = new PropertyCollectionConst().GetSaveProperty();
        if (pc.Licensing.Licensed) {
          SPWebApplicationCollection webApps = SPFarm.Local.Services.GetValue<SPWebService>().WebApplications;
          SPWebApplication CA = SPAdministrationWebApplication.Local;
          List<SPWorkflow> lwf = new List<SPWorkflow>();
          // The part of each cascading value before the first ':' is compared with webApp.Id,
          // site.ID or web.ID. For example, "abc:xyz" gives "abc", and an empty selection gives
          // "", which means no filter at that level.
          string wa = CascadingDropDown1.SelectedValue.Split(new char[] { ':' }).First();
          string sc = CascadingDropDown2.SelectedValue.Split(new char[] { ':' }).First();
          string w = CascadingDropDown3.SelectedValue.Split(new char[] { ':' }).First();
          // The empty tables exist before the scan, so PopulateDB fills a known schema.
          DataSet ds = CreateDB();
          // The farm walk and PopulateDB both run inside this elevated delegate.
          SPSecurity.RunWithElevatedPrivileges(delegate() {
            foreach (SPWebApplication webApp in webApps) {
            if (!String.IsNullOrEmpty(wa)) {
              if (wa != webApp.Id.ToString()) {
                continue;
              }
            }
            foreach (SPSite site in webApp.Sites) {
              // Each enumerated site is tracked for disposal, even one that the site-collection
              // filter then skips.
              opened.Add(site);
              {
                if (String.IsNullOrEmpty(sc) || sc == site.ID.ToString()) {
                  foreach (SPWeb web in site.AllWebs) {
                    opened.Add(web);
                    {
                      if (String.IsNullOrEmpty(w) || w == web.ID.ToString()) {
                        lwf.AddRange(AddWFWithWeb(web));
                      }
                    }
                  }
                }
              }
            }              
           }
          
          // The administration web application is scanned in a second pass with the same site and
          // web filters, when no web-application filter is set or it matches that application's
          // Id.
          if (String.IsNullOrEmpty(wa) || wa == CA.Id.ToString()) {
            foreach (SPSite site in CA.Sites) {
              opened.Add(site);
              SPUserToken token = site.SystemAccount.UserToken;
              if (!String.IsNullOrEmpty(sc)) {
                if (sc != site.ID.ToString()) {
                  continue;
                }
              }
              foreach (SPWeb web in site.AllWebs) {
                opened.Add(web);
                if (!String.IsNullOrEmpty(w)) {
                  if (w != web.ID.ToString()) {
                    continue;
                  }
                }
                lwf.AddRange(AddWFWithWeb(web));
              }
            }
          }
            // Sorting newest Modified first means that when the count exceeds
            // Globals.MaxRecordActivity, PopulateDB keeps the most recently modified workflows.
            PopulateDB(ds, lwf.AsEnumerable().OrderByDescending(f => f.Modified));
          });

          // The snapshot saved here is what Page_Load and the cancel handlers restore on later
          // requests.
          ViewState["bd"] = SaveData(ds);
          grid.DataSource = ds.Tables["Main"];
          ((GridViewDataComboBoxColumn)grid.Columns["Id"]).PropertiesComboBox.DataSource = ds.Tables["Ids"];
          ((GridViewDataComboBoxColumn)grid.Columns["WebApp"]).PropertiesComboBox.DataSource = ds.Tables["WebApps"];
          ((GridViewDataComboBoxColumn)grid.Columns["SiteCol"]).PropertiesComboBox.DataSource = ds.Tables["SiteCols"];
          ((GridViewDataComboBoxColumn)grid.Columns["Web"]).PropertiesComboBox.DataSource = ds.Tables["Webs"];
          ((GridViewDataComboBoxColumn)grid.Columns["List"]).PropertiesComboBox.DataSource = ds.Tables["Lists"];
          ((GridViewDataComboBoxColumn)grid.Columns["Name"]).PropertiesComboBox.DataSource = ds.Tables["Names"];
          ((GridViewDataComboBoxColumn)grid.Columns["ExecUser"]).PropertiesComboBox.DataSource = ds.Tables["ExecUsers"];
          ((GridViewDataComboBoxColumn)grid.Columns["State"]).PropertiesComboBox.DataSource = ds.Tables["States"];
          ((GridViewDataComboBoxColumn)grid.Columns["Status"]).PropertiesComboBox.DataSource = ds.Tables["Statuses"];
          grid.DataBind();
        }
      } catch (Exception x) {
        // Walks to the innermost exception so the log shows the root cause rather than a wrapper.
        while(x.InnerException != null) { x = x.InnerException; }
        LoggingService.LogError("Error", x.Message, x.StackTrace);
      } finally {
        // Disposal runs from the last opened object to the first, so each site's webs are disposed
        // before that site.
        for (int d = opened.Count - 1; d >= 0; d--) { opened[d].Dispose(); }
        // These flags are reset in finally, so they change even when the scan fails or the license
        // check skips it.
        sborFlag.Value = false.ToString();
        sborActiveFlag.Value = true.ToString();
      }
     }

    /// <summary>
    /// With a list filter, only that list's workflows are read, and the web's own collection is
    /// added only when no list filter is set. For example, with no list filter, every list of the
    /// web plus web.Workflows are scanned. Each list gets its own SPWorkflowCollection.
    /// </summary>
    private List<SPWorkflow> AddWFWithWeb(SPWeb web) {
      SPWorkflowCollection wfCol;
      string wfView = CascadingDropDown4.SelectedValue.Split(new char[] { ':' }).First();
      string w = CascadingDropDown3.SelectedValue.Split(new char[] { ':' }).First();
      TimeSpan spanView = GetTimeSpan();

      List<SPWorkflow> lwf = new List<SPWorkflow>();
      foreach (SPList list in web.Lists) {
        if (!String.IsNullOrEmpty(wfView)) {
          if (wfView != list.ID.ToString()) {
            continue;
          }
        }
        wfCol = new SPWorkflowCollection(list);
        lwf.AddRange(AddWFWithCollection(wfCol, spanView));
      }
      if (String.IsNullOrEmpty(w) || w == web.ID.ToString()) {
        if (String.IsNullOrEmpty(wfView)) {
          wfCol = web.Workflows;
          lwf.AddRange(AddWFWithCollection(wfCol, spanView));
        }
      }
      return lwf;
    }

    /// <summary>
    /// Converts the selected period to minutes: "720" gives 12 hours, and "custom" reads the hidden
    /// field. Int32.Parse throws on non-numeric text, which ends in Action's catch. ReadCookies
    /// writes "0" when no custom value was saved, and a zero window passes finished workflows only
    /// when DateTime.Now minus Modified is not positive.
    /// </summary>
    private TimeSpan GetTimeSpan() {
      int intSpan = 0;
      if (viewDataPeriod.SelectedValue != "custom") {
        intSpan = Int32.Parse(viewDataPeriod.SelectedValue);
      }
      else {
        intSpan = Int32.Parse(viewDataPeriodCustom.Value);
      }
      return TimeSpan.FromMinutes(intSpan);
    }

    /// <summary>
    /// A workflow counts as not running only when its state text lacks "Running" and its Running
    /// flag is clear; all others pass. A finished workflow passes if it was modified within the
    /// window: with 60 minutes, one modified 30 minutes ago stays and one modified 90 minutes ago
    /// is dropped. The Where runs lazily when AddRange enumerates it.
    /// </summary>
    private static IEnumerable<SPWorkflow> AddWFWithCollection(SPWorkflowCollection wfCol, TimeSpan spanView) {
      return wfCol.Cast<SPWorkflow>().Where(wf => {
        if (!wf.InternalState.ToString().Contains("Running") && (wf.InternalState & SPWorkflowState.Running) == 0) {
          return (DateTime.Now - wf.Modified.ToLocalTime()) <= spanView;
        }
        return true;
      });
    }

    #region Cookies

    /// <summary>
    /// Restores the scope filters, the custom period and the grouping toggle. The saved period
    /// index is applied only if it is below the item count, so with eight items a saved "7" selects
    /// Custom and "8" is ignored. An unparsable grouping value leaves the toggle unchanged.
    /// </summary>
    private void ReadCookies() {
      HttpCookie cookie = Request.Cookies["userFiltersActivity"];
      if (cookie != null) {
        CascadingDropDown1.SelectedValue = cookie["ddlWebApp"];
        CascadingDropDown2.SelectedValue = cookie["ddlSiteCol"];
        CascadingDropDown3.SelectedValue = cookie["ddlWeb"];
        CascadingDropDown4.SelectedValue = cookie["ddlList"];
        viewDataPeriodCustom.Value = String.IsNullOrEmpty(cookie["viewDataPeriodCustom"]) ? "0" : cookie["viewDataPeriodCustom"];
        int selectDataPeriod = 0;
        if (Int32.TryParse(cookie["viewDataPeriod"], out selectDataPeriod)) {
          if (viewDataPeriod.Items.Count > selectDataPeriod) {
            viewDataPeriod.SelectedIndex = selectDataPeriod;
          }
        }
        bool groupEnable = false;
        if (bool.TryParse(cookie["groupEnable"], out groupEnable)) {
          ((ToolBarButton)groupButton).ToggleOn = groupEnable;
        }
      }
    }

    /// <summary>
    /// Writes all filter values into one cookie that expires after five days. The period is stored
    /// as an index, not a value, so ReadCookies depends on the item order set in
    /// viewDataPeriod_Init.
    /// </summary>
    private void SaveCookies() {
      HttpCookie UserCookie = new HttpCookie("userFiltersActivity");
      UserCookie["ddlWebApp"] = CascadingDropDown1.SelectedValue;
      UserCookie["ddlSiteCol"] = CascadingDropDown2.SelectedValue;
      UserCookie["ddlWeb"] = CascadingDropDown3.SelectedValue;
      UserCookie["ddlList"] = CascadingDropDown4.SelectedValue;
      UserCookie["groupEnable"] = ((ToolBarButton)groupButton).ToggleOn.ToString();
      UserCookie["viewDataPeriod"] = viewDataPeriod.SelectedIndex.ToString();
      UserCookie["viewDataPeriodCustom"] = viewDataPeriodCustom.Value;
      UserCookie.Expires = DateTime.Now.AddDays(5);
      HttpContext.Current.Response.Cookies.Add(UserCookie);
    }

    /// <summary>
    /// Restores the three grouping levels by value; InitGroupControl calls it after the lists are
    /// bound.
    /// </summary>
    private void ReadCookiesGroup() {
      HttpCookie cookie = Request.Cookies["userGroupActivity"];
      if (cookie != null) {
        ddlLevel1.SelectedValue = cookie["ddlLevel1"];
        ddlLevel2.SelectedValue = cookie["ddlLevel2"];
        ddlLevel3.SelectedValue = cookie["ddlLevel3"];
      }
    }

    /// <summary>
    /// Kept in its own cookie; only the OK and Cancel buttons of the group dialog write it.
    /// </summary>
    private void SaveCookiesGroup() {
      HttpCookie UserCookie = new HttpCookie("userGroupActivity");
      UserCookie["ddlLevel1"] = ddlLevel1.SelectedValue;
      UserCookie["ddlLevel2"] = ddlLevel2.SelectedValue;
      UserCookie["ddlLevel3"] = ddlLevel3.SelectedValue;
      UserCookie.Expires = DateTime.Now.AddDays(5);
      HttpContext.Current.Response.Cookies.Add(UserCookie);
    }
    #endregion

    /// <summary>
    /// Main holds one row per workflow instance, keyed by InstanceId. Its Name, WebApp, SiteCol,
    /// Web and List columns hold Guids, and ExecUser, State and Status hold strings; each also keys
    /// the lookup table of the same concept. The lookup tables have primary keys so AddWFInDB can
    /// test Rows.Contains and keep one row per distinct value. Columns added without a type are
    /// strings.
    /// </summary>
    private DataSet CreateDB() {
      DataSet ds = new DataSet();
      DataTable dt = new DataTable("Ids");
      dt.Columns.Add(new DataColumn("Id", typeof(Guid)));
      dt.PrimaryKey = new DataColumn[] { dt.Columns["Id"] };
      ds.Tables.Add(dt);

      dt = new DataTable("WebApps");
      dt.Columns.Add(new DataColumn("WebApp"));
      dt.Columns.Add(new DataColumn("WebAppId", typeof(Guid)));
      dt.PrimaryKey = new DataColumn[] { dt.Columns["WebAppId"] };
      ds.Tables.Add(dt);

      dt = new DataTable("SiteCols");
      dt.Columns.Add(new DataColumn("SiteCol"));
      dt.Columns.Add(new DataColumn("SiteColId", typeof(Guid)));
      dt.PrimaryKey = new DataColumn[] { dt.Columns["SiteColId"] };
      ds.Tables.Add(dt);

      dt = new DataTable("Webs");
      dt.Columns.Add(new DataColumn("Web"));
      dt.Columns.Add(new DataColumn("WebId", typeof(Guid)));
      dt.PrimaryKey = new DataColumn[] { dt.Columns["WebId"] };
      ds.Tables.Add(dt);

      dt = new DataTable("Lists");
      dt.Columns.Add(new DataColumn("List"));
      dt.Columns.Add(new DataColumn("ListId", typeof(Guid)));
      dt.PrimaryKey = new DataColumn[] { dt.Columns["ListId"] };
      ds.Tables.Add(dt);

      dt = new DataTable("Names");
      dt.Columns.Add(new DataColumn("NameId", typeof(Guid)));
      dt.Columns.Add(new DataColumn("Name"));
      dt.PrimaryKey = new DataColumn[] { dt.Columns["NameId"] };
      ds.Tables.Add(dt);

      dt = new DataTable("ExecUsers");
      dt.Columns.Add(new DataColumn("ExecUser"));
      dt.PrimaryKey = new DataColumn[] { dt.Columns["ExecUser"] };
      ds.Tables.Add(dt);

      dt = new DataTable("States");
      dt.Columns.Add(new DataColumn("State"));
      dt.PrimaryKey = new DataColumn[] { dt.Columns["State"] };
      ds.Tables.Add(dt);

      dt = new DataTable("Statuses");
      dt.Columns.Add(new DataColumn("Status"));
      dt.PrimaryKey = new DataColumn[] { dt.Columns["Status"] };
      ds.Tables.Add(dt);

      dt = new DataTable("Main");
      dt.Columns.Add(new DataColumn("Id", typeof(Guid)));
      dt.Columns.Add(new DataColumn("Name", typeof(Guid)));
      dt.Columns.Add(new DataColumn("Created", typeof(DateTime)));
      dt.Columns.Add(new DataColumn("WebApp", typeof(Guid)));
      dt.Columns.Add(new DataColumn("SiteCol", typeof(Guid)));
      dt.Columns.Add(new DataColumn("Web", typeof(Guid)));
      dt.Columns.Add(new DataColumn("List", typeof(Guid)));
      dt.Columns.Add(new DataColumn("ExecUser"));
      dt.Columns.Add(new DataColumn("ExecTime", typeof(DateTime)));
      dt.Columns.Add(new DataColumn("Duration", typeof(TimeSpan)));
      dt.Columns.Add(new DataColumn("State"));
      dt.Columns.Add(new DataColumn("Status"));
      dt.PrimaryKey = new DataColumn[] { dt.Columns["Id"] };
      ds.Tables.Add(dt);
      return ds;
    }

    /// <summary>
    /// The flag is computed before truncation: with Globals.MaxRecordActivity at 1000 and 1500
    /// workflows found, the flag becomes true and only the first 1000 of the sorted sequence are
    /// added.
    /// </summary>
    private void PopulateDB(DataSet ds, IEnumerable<SPWorkflow> lwf) {
      var pc = new PropertyCollectionConst().GetSaveProperty();
      ViewState["limitExceedFlag"] = (lwf.Count() > Globals.MaxRecordActivity);
      lwf = lwf.Take(Globals.MaxRecordActivity);
      int i = 0;
      DateTime now = DateTime.UtcNow;
      // Registers the total for progress under the Guid parsed from sborId; a value that is not a
      // Guid makes the constructor throw into Action's catch.
      PropertyReaderWriter.Create(new Guid(sborId.Value), PropertyReaderWriter.TypeValue.ValueWithPercantage, lwf.Count());
      foreach (SPWorkflow wf in lwf) {
        AddWFInDB(ref ds, wf, pc.TimeZone);
        i++;
        // Progress and the stop check run only when more than two seconds have passed since the
        // last report. The final SetValue after the loop reports the exact count, including after
        // a stop.
        if (DateTime.UtcNow.Subtract(now).TotalSeconds > 2) {
          PropertyReaderWriter.SetValue(new Guid(sborId.Value), i);
          now = DateTime.UtcNow;
          // A stop request ends the loop early, and the rows added so far stay in the DataSet.
          if (PropertyReaderWriter.GetStop(new Guid(sborId.Value))) { 
            break; 
          }
        }
      }
      PropertyReaderWriter.SetValue(new Guid(sborId.Value), i);
    }

    /// <summary>
    /// Adds one Main row plus any new lookup rows. stage records the last step reached, and webName
    /// and wfName what was read so far, so the second log entry names the failing step and
    /// workflow. Any exception is logged and makes the method return false; lookup rows added
    /// before the failure remain.
    /// </summary>
    private bool AddWFInDB(ref DataSet ds, Microsoft.SharePoint.Workflow.SPWorkflow wf, SPTimeZone zone) {
      string webName = "Unknown";
      string wfName = "Unknown";
      bool r = false;
      int stage = 0;
      try {
      DataTable mainTable = ds.Tables["Main"];
      var pc = new PropertyCollectionConst().GetSaveProperty();
      stage = 1;
      // The ParentWeb obtained here is disposed when this block ends.
      using (SPWeb w = wf.ParentWeb) {
        webName = w.Url;
        stage = 2;
        SPWorkflowAssociation wa = wf.ParentAssociation;
        wfName = wa.Name;
        stage = 3;
        // The Main row is built now but added only at the end, so a failure leaves no partial row
        // in Main.
        DataRow rowMainTable = mainTable.NewRow();

        //inst
        DataTable dt = ds.Tables["Ids"];
        Guid key = wf.InstanceId;
        stage = 4;
        if (!dt.Rows.Contains(key)) {
          DataRow row = dt.NewRow();
          row.SetField("Id", key);
          dt.Rows.Add(row);
        }
        rowMainTable.SetField("Id", key);

        //wfName
        dt = ds.Tables["Names"];
        stage = 5;
        Guid k = wa.Id;
        stage = 6;
        if (!dt.Rows.Contains(k)) {
          DataRow row = dt.NewRow();
          string s = wa.Name;
          row.SetField("NameId", k);
          row.SetField("Name", s);
          dt.Rows.Add(row);
        }
        rowMainTable.SetField("Name", k);

        // Created comes from the association's creation time and ExecTime from the instance's;
        // both are treated as UTC and converted to the configured zone.
        rowMainTable.SetField("Created", zone.UTCToLocalTime(DateTime.SpecifyKind(wa.Created, DateTimeKind.Utc)));

        //WebApp
        dt = ds.Tables["WebApps"];
        stage = 7;
        if (!dt.Rows.Contains(w.Site.WebApplication.Id)) {
          stage = 8;
          DataRow row = dt.NewRow();
          row.SetField("WebApp", w.Site.WebApplication.DisplayName);
          stage = 9;
          row.SetField("WebAppId", w.Site.WebApplication.Id);
          dt.Rows.Add(row);
        }        
        rowMainTable.SetField("WebApp", w.Site.WebApplication.Id);

        //SiteCol
        dt = ds.Tables["SiteCols"];
        stage = 10;
        if (!dt.Rows.Contains(w.Site.ID)) {
          DataRow row = dt.NewRow();
          stage = 11;
          row.SetField("SiteCol", w.Site.Url.Replace("http://", String.Empty).Replace("https://", String.Empty));
          stage = 12;
          row.SetField("SiteColId", w.Site.ID);
          dt.Rows.Add(row);
        }
        stage = 13;
        rowMainTable.SetField("SiteCol", w.Site.ID);

        //Web
        dt = ds.Tables["Webs"];
        stage = 14;
        if (!dt.Rows.Contains(w.ID)) {
          DataRow row = dt.NewRow();
          stage = 15;
          row.SetField("Web", w.Title);
          stage = 16;
          row.SetField("WebId", w.ID);
          stage = 17;
          dt.Rows.Add(row);
        }
        stage = 18;
        rowMainTable.SetField("Web", w.ID);

        stage = 19;
        dt = ds.Tables["Lists"];
        // Workflows with no parent list use Guid.Empty and an empty title, so they all share one
        // lookup row.
        string s1 = wf.ParentList != null ? wf.ParentList.Title : "";
        stage = 20;
        Guid k1 = wf.ParentList != null ? wf.ParentList.ID : Guid.Empty;
        stage = 21;
        if (!dt.Rows.Contains(k1)) {
          DataRow row = dt.NewRow();
          row.SetField("List", s1);
          row.SetField("ListId", k1);
          dt.Rows.Add(row);
        }
        stage = 22;
        rowMainTable.SetField("List", k1);

        dt = ds.Tables["ExecUsers"];
        // A workflow with no author user is stored as "Unknown". ExecUsers is keyed by display
        // name, so users with the same name share one entry.
        string exUser = (wf.AuthorUser != null ? wf.AuthorUser.Name : "Unknown");
        stage = 23;
        if (!dt.Rows.Contains(exUser)) {
          DataRow row = dt.NewRow();
          row.SetField("ExecUser", exUser);
          dt.Rows.Add(row);
        }
        stage = 24;
        rowMainTable.SetField("ExecUser", exUser);

        rowMainTable.SetField("ExecTime", zone.UTCToLocalTime(DateTime.SpecifyKind(wf.Created, DateTimeKind.Utc)));
        stage = 25;
        TimeSpan duration;
        // A running instance's duration runs up to now; otherwise it is Modified minus Created, so
        // one created at 10:00 and modified at 10:05 gives 5 minutes.
        if ((wf.InternalState & SPWorkflowState.Running) > 0) {
          duration = DateTime.UtcNow.Subtract(wf.Created);
        } else {
          duration = wf.Modified.Subtract(wf.Created);
        }
        rowMainTable.SetField("Duration", duration);

        dt = ds.Tables["States"];
        stage = 26;
        string s3 = wf.InternalState.ToString();
        if (!dt.Rows.Contains(s3)) {
          DataRow row = dt.NewRow();
          row.SetField("State", s3);
          dt.Rows.Add(row);
        }
        rowMainTable.SetField("State", s3);

        dt = ds.Tables["Statuses"];
        stage = 27;
        string s4 = WebHelper.GetWorkflowStatusAsText(wf);
        if (!dt.Rows.Contains(s4)) {
          DataRow row = dt.NewRow();
          row.SetField("Status", s4);
          dt.Rows.Add(row);
        }
        rowMainTable.SetField("Status", s4);

        stage = 28;
        // Main's primary key is the instance Id, so adding the same instance twice throws here;
        // that is logged with stage 28, and the method returns false.
        mainTable.Rows.Add(rowMainTable);
      }
      r = true;
      } catch (Exception ex) {
        LoggingService.LogError("Error", ex.Message, ex.StackTrace);
        LoggingService.LogError("Error", String.Format("Stage: {0}; Web: {1}; Name: {2}", stage, webName, wfName), ex.StackTrace);
      }
      return r;
    }

    /// <summary>
    /// WriteXml without a mode writes the data without a schema; the resulting string is what goes
    /// into ViewState["bd"].
    /// </summary>
    private string SaveData(DataSet ds) {
      StringBuilder sb = new StringBuilder();
      using (XmlWriter wr = XmlWriter.Create(sb)) {
        ds.WriteXml(wr);
      }
      return sb.ToString();
    }

    /// <summary>
    /// The schema comes from CreateDB, so the Guid, DateTime and TimeSpan column types and the
    /// primary keys exist before ReadXml loads the rows; Rows.Find in the cancel handlers depends
    /// on those keys. obj must be the string SaveData produced.
    /// </summary>
    private DataSet RestoreData(object obj) {
      String sb = (string)obj;
      using (XmlReader rdr = XmlReader.Create(new System.IO.StringReader(sb.ToString()))) {
        DataSet ds = CreateDB();
        ds.ReadXml(rdr);
        return ds;
      }
    }


    protected void FilterButton_Click(object sender, EventArgs e) {
      grid.ShowFilterControl();
    }

    /// <summary>
    /// When grouping is off, this opens the level dialog. When it is on, every grouped column is
    /// ungrouped, the toggle is switched off, and both the grid panel and the toolbar panel
    /// re-render.
    /// </summary>
    protected void groupButton_Click(object sender, EventArgs e) {
      if (!((ToolBarButton)groupButton).ToggleOn) {
        ModalPopupExtender.Show();
      } else {
        foreach (GridViewDataColumn col in grid.GetGroupedColumns()) {
          col.UnGroup();
        }
        UpdatePanel1.Update();
        ((ToolBarButton)groupButton).ToggleOn = false;
        UpdatePanel6.Update();
      }
    }

    /// <summary>
    /// The toggle turns on only when at least one level is not "None"; the GroupBy calls themselves
    /// happen in UpdatePanel1_PreRender during the render that UpdatePanel1.Update triggers.
    /// </summary>
    protected void OkB_Click(object sender, EventArgs e) {
      bool groupingflag = ddlLevel1.SelectedValue != "None" || ddlLevel2.SelectedValue != "None" || ddlLevel3.SelectedValue != "None";
      SaveCookiesGroup();

      ((ToolBarButton)groupButton).ToggleOn = groupingflag;
      UpTable.Update();
      UpdatePanel1.Update();
      UpdatePanel6.Update();
      ModalPopupExtender.Hide();
    }

    /// <summary>
    /// Switches grouping off but still saves the current level choices to the group cookie.
    /// </summary>
    protected void CancelB_Click(object sender, EventArgs e) {
      ((ToolBarButton)groupButton).ToggleOn = false;
      SaveCookiesGroup();
      UpTable.Update();
      UpdatePanel1.Update();
      UpdatePanel6.Update();
      ModalPopupExtender.Hide();
    }

    protected void CustomizationButton_Click(object sender, EventArgs e) {

    }

    /// <summary>
    /// Cancels each selected instance from the snapshot, then refreshes or removes its row and
    /// saves the snapshot again. Rows are found by the Id values the grid reports for the
    /// selection.
    /// </summary>
    protected void CancelWFButton_Click(object sender, EventArgs e) {
      List<object> selectList = grid.GetSelectedFieldValues("Id");
      if (ViewState["bd"] != null) {
        DataSet ds = RestoreData(ViewState["bd"]);
        DataTable dataTable = ds.Tables["Main"];
        foreach (Object sobj in selectList) {
          DataRow row = dataTable.Rows.Find(sobj);
          Microsoft.SharePoint.Workflow.SPWorkflow wf;
          // CancelWF returns false only right after it asks to cancel a running instance. The loop
          // then calls it a second time, which reloads the instance so wf reflects its state after
          // the cancel; pass limits this to two calls.
          for (int pass = 1; !CancelWF(row.Field<Guid>("Id"), row.Field<Guid>("SiteCol"), row.Field<Guid>("Web"), row.Field<Guid>("List"), out wf) && pass < 2; pass++) {}
          // A null wf means the site, web, list or instance could not be reached, so the row
          // leaves the snapshot; otherwise its Duration, State and Status are refreshed.
          if (null != wf) {
            UpdateRow(wf, ref ds);
          }
          else {
            row.Delete();
          }             
        }
        // After saving, the selection is cleared and selectFlag reset, so UpdatePanel1_PreRender
        // unchecks the header checkbox.
        ViewState["bd"] = SaveData(ds);
        grid.Selection.UnselectAll();
        grid.UpdateEdit();
        selectFlag.Value = false.ToString();
        grid.DataSource = ds.Tables["Main"];
        grid.DataBind();
      }
      UpdatePanel1.Update();
    }

    void grid_CustomButtonCallback(object sender, ASPxGridViewCustomButtonCallbackEventArgs e) {

    }

    /// <summary>
    /// Opens the site and web by Id under elevated privileges; a non-empty list Id selects that
    /// list's workflows, and Guid.Empty selects the web's own collection. It returns true ("nothing
    /// more to do") when the instance is missing, not running, or an exception occurs, and false
    /// only after requesting cancellation. The site and web are disposed in finally.
    /// </summary>
    private bool CancelWF(Guid instId, Guid scId, Guid wId, Guid lId, out Microsoft.SharePoint.Workflow.SPWorkflow wf) {
      SPWorkflowCollection wfc = null;
      SPSite site = null;
      SPWeb web = null;
      wf = null;
      try {
        SPSecurity.RunWithElevatedPrivileges(delegate() {
          site = new SPSite(scId);
          web = site.OpenWeb(wId);
          if (lId != Guid.Empty) {
            SPList list = web.Lists[lId];
            if (list != null) {
              wfc = new SPWorkflowCollection(list);
            }
          }
          else {
            wfc = web.Workflows;
          }
        });
        if (null != wfc) {
          wf = wfc[instId];
          if (null != wf) {
            // The exact flag test treats any state that includes the Running bit as running, even
            // when other flags are set.
            if ((wf.InternalState & SPWorkflowState.Running) == SPWorkflowState.Running) {
              SPWorkflowManager.CancelWorkflow(wf);
              return false;
            }
            else {
              return true;
            }
          }
        }
        return true;
      }
      catch {
        return true;
      }
      finally {
        if (web != null) { web.Dispose(); }
        if (site != null) { site.Dispose(); }
      }
    }

    /// <summary>
    /// Refreshes only Duration, State and Status of the row found by instance Id, adding new lookup
    /// values as needed; other columns keep the values from the original scan.
    /// </summary>
    private void UpdateRow(Microsoft.SharePoint.Workflow.SPWorkflow wf, ref DataSet ds) {
      DataRow row = ds.Tables["Main"].Rows.Find(wf.InstanceId);
      TimeSpan duration;
      if ((wf.InternalState & SPWorkflowState.Running) > 0) {
        duration = DateTime.UtcNow.Subtract(wf.Created);
      }
      else {
        duration = wf.Modified.Subtract(wf.Created);
      }
      row.SetField("Duration", duration);

      DataTable dt = ds.Tables["States"];
      string s3 = wf.InternalState.ToString();
      if (!dt.Rows.Contains(s3)) {
        DataRow rowN = dt.NewRow();
        rowN.SetField("State", s3);
        dt.Rows.Add(rowN);
      }
      row.SetField("State", (wf.InternalState.ToString()));

      dt = ds.Tables["Statuses"];
      string s4 = WebHelper.GetWorkflowStatusAsText(wf);
      if (!dt.Rows.Contains(s4)) {
        DataRow rowN = dt.NewRow();
        rowN.SetField("Status", s4);
        dt.Rows.Add(rowN);
      }
      row.SetField("Status", WebHelper.GetWorkflowStatusAsText(wf));
    }

    protected void grid_CustomCallback(object sender, ASPxGridViewCustomCallbackEventArgs e) {
    }

    protected void UpdateButton_Click(object sender, EventArgs e) {
    }

    /// <summary>
    /// A refresh only puts the page back into the waiting state through InitSbor; the grid keeps
    /// its snapshot until Action runs again.
    /// </summary>
    protected void buttonRefresh_Click(object sender, EventArgs e) {
      InitSbor();
    }

    /// <summary>
    /// Shows the grid that InitSbor hid.
    /// </summary>
    protected void hhrb_Click(object sender, EventArgs e) {
      grid.Visible = true;
    }

    /// <summary>
    /// Does nothing unless selectedGridIndex parses as an integer. "showInform" redirects with the
    /// row's instance, site collection and web Ids. "cancelWF" does for one row what
    /// CancelWFButton_Click does for the selection, and skips the delete when the row is missing
    /// from the stored snapshot.
    /// </summary>
    protected void menu_OnItemClick(object sender, DevExpress.Web.ASPxMenu.MenuItemEventArgs e) {
      int selGridInd;
      if (int.TryParse(selectedGridIndex.Value, out selGridInd)) {
        DataRowView row = grid.GetRow(selGridInd) as DataRowView;
        DataSet ds;
        switch (e.Item.Name) {
        case "showInform":
          base.Response.Redirect(String.Format("/_admin/HarePoint/WFMInformWF.aspx?WorkflowInstanceID={0}&SiteColID={1}&WebID={2}",
            row.Row.Field<Guid>("Id").ToString(), row.Row.Field<Guid>("SiteCol").ToString(), row.Row.Field<Guid>("Web").ToString()));
          break;
        case "cancelWF":
          if (ViewState["bd"] != null) {
            ds = RestoreData(ViewState["bd"]);
            Microsoft.SharePoint.Workflow.SPWorkflow wf;
            for (int pass = 1; !CancelWF(row.Row.Field<Guid>("Id"), row.Row.Field<Guid>("SiteCol"), row.Row.Field<Guid>("Web"), row.Row.Field<Guid>("List"), out wf) && pass < 2; pass++) {}
            if (null != wf) {
              UpdateRow(wf, ref ds);
            }
            else {
              DataRow stored = ds.Tables["Main"].Rows.Find(row.Row.Field<Guid>("Id"));
              if (stored != null) { stored.Delete(); }
            }
            ViewState["bd"] = SaveData(ds);
            grid.UpdateEdit();
            grid.DataSource = ds.Tables["Main"];
            grid.DataBind();
          }
          UpdatePanel1.Update();
          break;
        default:
          break;
        }
      }
      // Cleared in all cases, so the next menu click must supply a fresh index.
      selectedGridIndex.Value = "";
    }

    protected void findButton_Click(object sender, EventArgs e) {
      // Opens the search dialog filled by InitFindControl.
      FindPopupExtender.Show();
    }

    /// <summary>
    /// Builds a query string from the filled fields, each adding "key=value&amp;", then trims the
    /// trailing '&amp;'. For example, name "Approval" with state "Running" gives
    /// "name=Approval&amp;state=Running". Dates are converted from the configured zone back to UTC
    /// before formatting, and state "Any" adds nothing.
    /// </summary>
    protected void FindOk_Click(object sender, EventArgs e) {
      var pc = new PropertyCollectionConst().GetSaveProperty();
      SPTimeZone zone = pc.TimeZone;
      string query = String.Empty;
      if (!String.IsNullOrEmpty(name.Text)) {
        query += String.Format("name={0}&", Server.HtmlEncode(name.Text));
      }
      if (!String.IsNullOrEmpty(author.Text)) {
        query += String.Format("author={0}&", Server.HtmlEncode(author.Text));
      }
      if (!String.IsNullOrEmpty(initiator.Text)) {
        query += String.Format("initiator={0}&", Server.HtmlEncode(initiator.Text));
      }
      if (createdFromCheck.Checked) {
        query += String.Format("createdFrom={0}&", Server.HtmlEncode(zone.LocalTimeToUTC(createdFromDate.SelectedDate).ToString()));
      }
      if (createdToCheck.Checked) {
        query += String.Format("createdTo={0}&", Server.HtmlEncode(zone.LocalTimeToUTC(createdToDate.SelectedDate).ToString()));
      }
      if (activityFromCheck.Checked) {
        query += String.Format("activityFrom={0}&", Server.HtmlEncode(zone.LocalTimeToUTC(activityFromDate.SelectedDate).ToString()));
      }
      if (activityToCheck.Checked) {
        query += String.Format("activityTo={0}&", Server.HtmlEncode(zone.LocalTimeToUTC(activityToDate.SelectedDate).ToString()));
      }
      if (execFromCheck.Checked) {
        query += String.Format("execFrom={0}&", Server.HtmlEncode(zone.LocalTimeToUTC(execFromDate.SelectedDate).ToString()));
      }
      if (execToCheck.Checked) {
        query += String.Format("execTo={0}&", Server.HtmlEncode(zone.LocalTimeToUTC(execToDate.SelectedDate).ToString()));
      }
      if (state.SelectedValue != WorkflowState.Any.ToString()) {
        query += String.Format("state={0}&", Server.HtmlEncode(state.SelectedValue.ToString()));
      }
      query = query.TrimEnd('&');
      base.Response.Redirect(String.Format("/_admin/HarePoint/WFMQueryWF.aspx?{0}", query));
      FindPopupExtender.Hide();
    }

    protected void FindCancel_Click(object sender, EventArgs e) {
      // Closes the search dialog without changing any query.
      FindPopupExtender.Hide();
    }
  }
}
