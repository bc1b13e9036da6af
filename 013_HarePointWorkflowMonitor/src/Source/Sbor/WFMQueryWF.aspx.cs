/*
 * Central-administration page that scans every workflow instance it can reach in the farm and
 * keeps the ones matching search criteria from the query string. It shows them in a DevExpress
 * grid, where running instances can be cancelled. WFMCondition parses the query string into
 * filters, and Action walks the web applications, sites and webs under elevated privileges.
 * PopulateDB then passes each instance through that condition, and AddWFInDB writes each match
 * into a DataSet made of a main table plus lookup tables. The DataSet is stored as XML in
 * ViewState["bd"] and restored on later requests, so binding, grouping and cancelling work from
 * that snapshot without rescanning. The find popup rebuilds the query string and redirects, and
 * the grouping state is kept in cookies.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Collections.Specialized;
using Microsoft.SharePoint.Workflow;
using System.Text;
using System.Xml;
using DevExpress.Web.ASPxGridView;
using System.Web.UI.WebControls;
using DevExpress.Data.Filtering;
using DevExpress.Web.ASPxGridView.Rendering;
using System.IO;
using System.Drawing;

namespace HarePoint.WorkflowMonitor.Layouts.WorkflowMonitor
{
	/// <summary>
    /// Workflow Monitor query workflow
	/// </summary>
	public class WFMQueryWF : LayoutsPageBase
	{
        /// <summary>
        /// Holds the search filters read from the query string. A field left unset keeps its
        /// default, and the date bounds default to DateTime.MinValue and DateTime.MaxValue, so a
        /// missing bound never excludes a workflow.
        /// </summary>
        private class WFMCondition
        {
            /// <summary>
            /// Holds the zero value of WorkflowState when no valid "state" key is given.
            /// SatisfiesCondition skips the state test only when this equals WorkflowState.Any.
            /// </summary>
            private WorkflowState state;
            private string name = string.Empty;
            private string author = string.Empty;
            private string initiator = string.Empty;
            /// <summary>
            /// Bounds the creation time of the workflow's association, not of the instance.
            /// </summary>
            private DateTime createdFrom = DateTime.MinValue;
            private DateTime createdTo = DateTime.MaxValue;
            /// <summary>
            /// Bounds the instance's own Created time.
            /// </summary>
            private DateTime execFrom = DateTime.MinValue;
            private DateTime execTo = DateTime.MaxValue;
            /// <summary>
            /// Bounds the instance's Modified time, used as its last activity.
            /// </summary>
            private DateTime activityFrom = DateTime.MinValue;
            private DateTime activityTo = DateTime.MaxValue;

            /// <summary>
            /// Copies each recognised key into its field. An empty text value, or a date that
            /// DateTime.TryParse rejects, is skipped with continue and the default stays. Keys with
            /// no matching case are ignored. Dates are kept exactly as parsed; FindOk_Click writes
            /// them already converted to UTC.
            /// </summary>
            public WFMCondition(NameValueCollection query)
            {
                DateTime value;

                // A bare parameter with no name shows up as a null key, and switching on null
                // matches no case, so it is ignored.
                foreach (String key in query.Keys)
                {
                    switch (key)
                    {
                        case "name":
                            // With duplicate keys the collection joins the values with commas, so
                            // the filter text would be that joined string.
                            if (String.IsNullOrEmpty(query[key])) continue; name = query[key];
                            break;
                        case "author":
                            if (String.IsNullOrEmpty(query[key])) continue; author = query[key];
                            break;
                        case "initiator":
                            if (String.IsNullOrEmpty(query[key])) continue; initiator = query[key];
                            break;
                        case "createdFrom":
                            // The string is parsed with the current culture, the same culture
                            // FindOk_Click used to write it.
                            if (!DateTime.TryParse(query[key], out value)) continue; createdFrom = value;
                            break;
                        case "createdTo":
                            if (!DateTime.TryParse(query[key], out value)) continue; createdTo = value;
                            break;
                        case "activityFrom":
                            if (!DateTime.TryParse(query[key], out value)) continue; activityFrom = value;
                            break;
                        case "activityTo":
                            if (!DateTime.TryParse(query[key], out value)) continue; activityTo = value;
                            break;
                        case "execFrom":
                            if (!DateTime.TryParse(query[key], out value)) continue; execFrom = value;
                            break;
                        case "execTo":
                            if (!DateTime.TryParse(query[key], out value)) continue; execTo = value;
                            break;
                        case "state":
                            // IsDefined on a string checks member names exactly, so a numeric or
                            // differently cased value fails here and Enum.Parse below only ever
                            // receives a valid name.
                            if (!Enum.IsDefined(typeof(WorkflowState), query[key])) continue; state = (WorkflowState)Enum.Parse(typeof(WorkflowState), query[key]);
                            break;
                    }
                }
            }

            /// <summary>
            /// Returns true only when every active filter matches. The instance's date ranges and
            /// state are checked first, then the association's creation date. After that come
            /// case-insensitive substring matches on the initiator, the association name and the
            /// association author. The nested ifs stop at the first failure, so the site-user
            /// lookup for the author runs only for workflows that passed everything else. Example:
            /// name "appr" matches an association called "Approval", because both sides are
            /// upper-cased before Contains.
            /// </summary>
            public bool SatisfiesCondition(SPWorkflow wf)
            {
                // Both ends of each range are inclusive. With no exec or activity keys the range
                // is MinValue..MaxValue, so any date passes.
                if ((execFrom <= wf.Created) && (wf.Created <= execTo)
                    && (activityFrom <= wf.Modified) && (wf.Modified <= activityTo))
                {
                    // WebHelper.GetWorkflowState maps the instance to the same WorkflowState enum
                    // that the "state" key was parsed into.
                    if ((state == WorkflowState.Any) || (WebHelper.GetWorkflowState(wf) == state))
                    {
                        if (createdFrom <= wf.ParentAssociation.Created && wf.ParentAssociation.Created <= createdTo)
                        {
                            // When an initiator filter is set, a workflow with no AuthorUser is
                            // rejected.
                            if (String.IsNullOrEmpty(initiator) || (wf.AuthorUser != null && ((SPPrincipal)wf.AuthorUser).Name.ToUpper().Contains(initiator.ToUpper())))
                            {
                                if (String.IsNullOrEmpty(name) || (wf.ParentAssociation.Name.ToUpper().Contains(name.ToUpper())))
                                {
                                    String authorName = "";
                                    // If the association author cannot be resolved, the
                                    // SPException is swallowed and authorName stays empty. Because
                                    // author is non-empty on this path, "" does not contain it and
                                    // the workflow is rejected.
                                    if (!String.IsNullOrEmpty(author))
                                        try { authorName = ((SPPrincipal)wf.ParentAssociation.ParentWeb.SiteUsers.GetByID(wf.ParentAssociation.Author)).Name; } catch (SPException) { }
                                    // An empty author filter accepts the workflow without
                                    // consulting authorName.
                                    if (String.IsNullOrEmpty(author) || authorName.ToUpper().Contains(author.ToUpper()))
                                        return true;
                                }
                            }
                        }
                    }
                }
                // Reached whenever any single test above fails.
                return false;
            }

            /// <summary>
            /// Convert WFMCondition to string value
            /// </summary>
            /// <returns></returns>
            public override string ToString()
            {
                // Dates are held in UTC, so each one is shown in the time zone from the saved
                // properties. Example: with only name "appr" set and state Any, the result is
                // "name contains appr, state Any".
                PropertyCollectionConst prop = new PropertyCollectionConst().GetSaveProperty();
                SPTimeZone timeZone = prop.TimeZone;

                string result = string.Empty;
                // Each text filter adds its own clause ending in ", ", and filters that are not
                // set add nothing.
                if (!String.IsNullOrEmpty(name))
                {
                    result += string.Format("name contains {0}, ", name);
                }
                if (!String.IsNullOrEmpty(author))
                {
                    result += string.Format("author contains {0}, ", author);
                }
                if (!String.IsNullOrEmpty(initiator))
                {
                    result += string.Format("initiator contains {0}, ", initiator);
                }
                // A range is printed when either end differs from its default, and only the ends
                // actually set are shown. For example, a range with only a start prints "created
                // from X, " with no "to" part.
                if (createdFrom > DateTime.MinValue || createdTo < DateTime.MaxValue)
                {
                    result += "created";
                    if (createdFrom > DateTime.MinValue)
                    {
                        result += string.Format(" from {0}", timeZone.UTCToLocalTime(createdFrom).ToString());
                    }
                    if (createdTo < DateTime.MaxValue)
                    {
                        result += string.Format(" to {0}", timeZone.UTCToLocalTime(createdTo).ToString());
                    }
                    result += ", ";
                }
                if (execFrom > DateTime.MinValue || execTo < DateTime.MaxValue)
                {
                    result += "exec";
                    if (execFrom > DateTime.MinValue)
                    {
                        result += string.Format(" from {0}", timeZone.UTCToLocalTime(execFrom).ToString());
                    }
                    if (execTo < DateTime.MaxValue)
                    {
                        result += string.Format(" to {0}", timeZone.UTCToLocalTime(execTo).ToString());
                    }
                    result += ", ";
                }
                if (activityFrom > DateTime.MinValue || activityTo < DateTime.MaxValue)
                {
                    result += "last activity";
                    if (activityFrom > DateTime.MinValue)
                    {
                        result += string.Format(" from {0}", timeZone.UTCToLocalTime(activityFrom).ToString());
                    }
                    if (activityTo < DateTime.MaxValue)
                    {
                        result += string.Format(" to {0}", timeZone.UTCToLocalTime(activityTo).ToString());
                    }
                    result += ", ";
                }
                // State is always appended last and has no separator after it, so the string never
                // ends in ", ".
                result += string.Format("state {0}", state.ToString());
                return result;
            }
        }

        /// <summary>
        /// Search filter, built from the query string by InitSbor and by Action. PopulateDB reads
        /// it, so Action must assign it before the scan reaches PopulateDB.
        /// </summary>
        private WFMCondition condition;

        /// <summary>
        /// Page status area where Page_Load shows the row-limit warning.
        /// </summary>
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
        protected Label Label6;
        protected TextBox name;
        protected Label Label7;
        protected Label Label8;
        protected CheckBox createdFromCheck;
        protected DateTimeControl createdFromDate;
        protected Label Label9;
        protected CheckBox createdToCheck;
        protected DateTimeControl createdToDate;
        protected Label Label10;
        protected Label Label11;
        protected CheckBox execFromCheck;
        protected DateTimeControl execFromDate;
        protected Label Label12;
        protected CheckBox execToCheck;
        protected DateTimeControl execToDate;
        protected Label Label13;
        protected Label Label14;
        protected CheckBox activityFromCheck;
        protected DateTimeControl activityFromDate;
        protected Label Label15;
        protected CheckBox activityToCheck;
        protected DateTimeControl activityToDate;
        protected Label Label16;
        protected TextBox author;
        protected Label Label17;
        protected TextBox initiator;
        protected Label Label18;
        protected DropDownList state;
        protected Button FindOk;
        protected Button FindCancel;
        protected AjaxControlToolkit.ModalPopupExtender FindPopupExtender;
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
        protected UpdatePanel findUpdatePanel;
        protected Label findQuery;
        protected TableCell TableCell5;
        protected System.Web.UI.WebControls.Image Image1;
        protected TableCell TableCell7;
        protected UpdatePanel UpdatePanel3;
        protected UserControl WFFilterButton;
        protected TableCell TableCell6;
        protected UpdatePanel UpdatePanel2;
        protected UserControl CustomizationButton;
        protected LinkButton stopButton;
        protected UpdatePanel UpdatePanel1;
        protected ASPxGridView grid;
        /// <summary>
        /// Holds the last known state of the header select-all checkbox as "True" or "False", so
        /// Page_Load can tell when the posted checkbox has changed.
        /// </summary>
        protected HiddenField selectFlag;
        /// <summary>
        /// Visible row index of the grid row the popup menu was opened on. menu_OnItemClick clears
        /// it after use.
        /// </summary>
        protected HiddenField selectedGridIndex;
        /// <summary>
        /// Must contain a Guid string, because PopulateDB parses it to key the progress values
        /// written through PropertyReaderWriter.
        /// </summary>
        protected HiddenField sborId;
        /// <summary>
        /// InitSbor sets this true and Action sets it false when it finishes. sborActiveFlag moves
        /// the opposite way, so together the two mark whether a scan is pending or done.
        /// </summary>
        protected HiddenField sborFlag;
        protected HiddenField sborActiveFlag;
        protected DevExpress.Web.ASPxMenu.ASPxPopupMenu menu;
        protected Button UpdateButton;
        protected Button HiddenRefreshButton;
        protected Button HiddenHardRefreshButton;
        protected EncodedLiteral EncodedLiteral2;
        protected EncodedLiteral EncodedLiteral1;

        /// <summary>
        /// Set up and load page
        /// </summary>
        /// <param name="sender">The source of the event</param>
        /// <param name="e">The event data</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            // increse async postback 
            ScriptManager.GetCurrent(Page).AsyncPostBackTimeout = 86400;

            // when update panel intit, prepare grouping
            this.UpdatePanel1.PreRender += new EventHandler(UpdatePanel1_PreRender);

            // create service button on tool bar
            foreach (Globals.CustomPage page in Globals.pages)
            {
                // One toolbar button per Globals.pages entry is created on every request,
                // postbacks included, because dynamically added controls are not recreated
                // automatically.
                ToolBarButton b = (ToolBarButton)Page.LoadControl("~/_controltemplates/ToolBarButton.ascx");
                b.Text = page.Name;
                b.ImageUrl = page.ImageURL;
                b.ToolTip = page.Name;
                string link = page.URL;
                // Only the settings-page link receives the current page URL as its Source
                // parameter. The URL is encoded so that its own query string survives.
                if (link == "/_admin/HarePoint/wfmsetting.aspx")
                {
                    // data for return to (Task #599)
                    link += string.Format("?Source={0}", Server.UrlEncode(Page.Request.Url.ToString()));
                }
                // The finished button goes into the right-hand area of the action bar, which is
                // treated as a ToolBar.
                b.NavigateUrl = link;
                ((ToolBar)this.actionBar).RightButtons.Controls.Add(b);
            }

            // grid setup
            grid.CustomColumnDisplayText += new ASPxGridViewColumnDisplayTextEventHandler(grid_CustomColumnDisplayTextMy);
            // These handlers are attached on every request, because event wiring made in code is
            // not kept between postbacks.
            grid.HeaderFilterFillItems += new ASPxGridViewHeaderFilterEventHandler(grid_HeaderFilterFillItems);
            grid.CustomButtonCallback += new ASPxGridViewCustomButtonCallbackEventHandler(grid_CustomButtonCallback);
            grid.HtmlCommandCellPrepared += new ASPxGridViewTableCommandCellEventHandler(grid_HtmlCommandCellPrepared);
            grid.CommandButtonInitialize += new ASPxGridViewCommandButtonEventHandler(grid_CommandButtonInitialize);

            // retrieves prorerties CheckBox into header first column
            CheckBox selectCheck = null;
            // The select-all checkbox is looked up in the header template of the first command
            // column. The grid must have such a column holding a control named selectCheck,
            // otherwise the later reads of selectCheck.Checked fail and land in the catch below.
            foreach (DevExpress.Web.ASPxGridView.GridViewColumn column in grid.Columns)
            {
                if (column is DevExpress.Web.ASPxGridView.GridViewCommandColumn)
                {
                    selectCheck = grid.FindHeaderTemplateControl(column, "selectCheck") as CheckBox;
                    break;
                }
            }

            // activate callbacks client
            grid.EnableCallBacks = true;

            // redirect to the log manager when the Welcome flag is set
            SPAdministrationWebApplication CA = SPAdministrationWebApplication.Local;
            // This check runs before the try block, and Response.Redirect ends the response, so
            // nothing else on the page executes while the Welcome flag is true.
            if ((bool)CA.Properties["Welcome"])
                this.Page.Response.Redirect("/_admin/HarePoint/WFMLogManager.aspx");

            DataSet ds;
            try
            {
                // First load only: the cookie toggle is read, the grid is configured, and a search
                // is prepared if the product is licensed.
                if (!IsPostBack)
                {
                    //procces cookies if cookies saved
                    ReadCookies();
                    //setting for "Select All" checkbox
                    selectFlag.Value = (selectCheck.Checked).ToString();
                    //standart settings for grid
                    grid.SettingsBehavior.AllowSort = true;
                    grid.Settings.ShowColumnHeaders = true;
                    grid.Settings.ShowGroupButtons = true;
                    grid.Settings.ShowGroupedColumns = false;
                    // Each group row shows a count over the Name field, which is how many
                    // instances fall into that group.
                    grid.GroupSummary.Add(new ASPxSummaryItem() 
                    { FieldName = "Name", SummaryType = DevExpress.Data.SummaryItemType.Count});
                    // no total per table
                    grid.Settings.ShowFooter = false;
                    // permit to use ASD tab
                    grid.SettingsCustomizationWindow.Enabled = true;
                    // scroll menu regarding column list
                    grid.Settings.EnableFilterControlPopupMenuScrolling = true;

                    // The saved properties supply the licence check used here; the same object
                    // supplies the time zone elsewhere.
                    PropertyCollectionConst prop = new PropertyCollectionConst().GetSaveProperty();
                    // setup pages customization
                    grid.SettingsPager.PageSize = 50;
                    grid.SettingsPager.RenderMode = DevExpress.Web.ASPxClasses.ControlRenderMode.Lightweight;
                    grid.SettingsPager.Summary.Visible = false;
                    grid.SettingsBehavior.AllowDragDrop = true;
                    // Grid cookies keep filtering, grouping and sorting between visits, separately
                    // from the page's own cookies.
                    grid.SettingsCookies.Enabled = true;
                    grid.SettingsCookies.StoreFiltering = true;
                    grid.SettingsCookies.StoreGroupingAndSorting = true;
                    grid.FilterEnabled = true;
                    grid.Settings.ShowHeaderFilterButton = true;
                    // Without a valid licence InitSbor is skipped, so no search description is
                    // shown and the grid is not hidden; Action also declines to scan.
                    if (prop.Licensing.Licensed)
                    {
                        // This only prepares a search; the farm scan itself runs later in Action.
                        InitSbor();
                    }
                }

                // ViewState["bd"] holds the XML of the last scan. Restoring it on each request
                // rebinds the grid and its combo-box filter columns without scanning the farm
                // again.
                if (ViewState["bd"] != null)
                {

                    // RestoreData rebuilds the schema before loading, so the Guid columns and
                    // primary keys come back intact.
                    ds = RestoreData(ViewState["bd"]);
                    //prepare source data table
                    grid.DataSource = ds.Tables["Main"];

                    //bind data source to filters in the grid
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

                // auto push maner
                if (selectCheck.Checked != Boolean.Parse(selectFlag.Value))
                {
                    // The header checkbox changed since the last request, so the new value is
                    // applied to every running row and then remembered in selectFlag.
                    SelectAllChange(selectCheck.Checked);
                    selectFlag.Value = (selectCheck.Checked).ToString();
                }

                // Binding happens after the data source and the selection are settled, and the
                // SharePoint list styles are applied afterwards.
                grid.DataBind();
                ChangeStyles();
                if (!IsPostBack)
                {
                    // These run after DataBind and only on first load. ReadFindValue comes after
                    // InitFindControl, so query-string values override the seven-day defaults.
                    InitGroupControl();
                    InitFindControl();
                    ReadFindValue(Request.QueryString);
                }

                // PopulateDB sets this flag when a scan stops at Globals.MaxRecordQuery matches.
                // ViewState keeps it, so the warning reappears on every postback until the next
                // scan resets it.
                bool limitExceedFlag = ViewState["limitExceedFlag"] == null ? false : (bool)ViewState["limitExceedFlag"];
                if (limitExceedFlag)
                {
                    // The message reports the configured limit, not the number of workflows
                    // actually scanned.
                    limitExceed.AddStatus("Warning", string.Format("Limit in {0} was exceed", Globals.MaxRecordQuery), SPPageStatusColor.Red);
                }
            }
            catch (Exception ex)
            {
                // Any failure is only logged. The page still renders with whatever was set up
                // before the exception.
                LoggingService.LogError("Error", ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Refills the find popup from the query string, so reopening it shows the current search.
        /// Each valid date key ticks its checkbox and converts the stored UTC value to the
        /// SharePoint time zone, mirroring what FindOk_Click wrote. Empty or unparsable values are
        /// skipped and keep the defaults from InitFindControl.
        /// </summary>
        private void ReadFindValue(NameValueCollection query)
        {
            DateTime value;
            PropertyCollectionConst prop = new PropertyCollectionConst().GetSaveProperty();
            SPTimeZone timeZone = prop.TimeZone;

            foreach (String key in query.Keys)
            {
                switch (key)
                {
                    case "name":
                        if (String.IsNullOrEmpty(query[key])) continue; name.Text = query[key];
                        break;
                    case "author":
                        if (String.IsNullOrEmpty(query[key])) continue; author.Text = query[key];
                        break;
                    case "initiator":
                        if (String.IsNullOrEmpty(query[key])) continue; initiator.Text = query[key];
                        break;
                    case "createdFrom":
                        // An invalid date leaves its checkbox unticked, so that filter is not
                        // resubmitted by FindOk_Click.
                        if (!DateTime.TryParse(query[key], out value)) continue;
                        createdFromCheck.Checked = true;
                        createdFromDate.SelectedDate = timeZone.UTCToLocalTime(value);
                        break;
                    case "createdTo":
                        if (!DateTime.TryParse(query[key], out value)) continue;
                        createdToCheck.Checked = true;
                        createdToDate.SelectedDate = timeZone.UTCToLocalTime(value);
                        break;
                    case "activityFrom":
                        if (!DateTime.TryParse(query[key], out value)) continue; 
                        activityFromCheck.Checked = true;
                        activityFromDate.SelectedDate = timeZone.UTCToLocalTime(value);
                        break;
                    case "activityTo":
                        if (!DateTime.TryParse(query[key], out value)) continue; 
                        activityToCheck.Checked = true;
                        activityToDate.SelectedDate = timeZone.UTCToLocalTime(value);
                        break;
                    case "execFrom":
                        if (!DateTime.TryParse(query[key], out value)) continue; 
                        execFromCheck.Checked = true;
                        execFromDate.SelectedDate = timeZone.UTCToLocalTime(value);
                        break;
                    case "execTo":
                        if (!DateTime.TryParse(query[key], out value)) continue; 
                        execToCheck.Checked = true;
                        execToDate.SelectedDate = timeZone.UTCToLocalTime(value);
                        break;
                    case "state":
                        // Selects the item whose position equals the parsed member's numeric
                        // value, which relies on the list order produced by Enum.GetNames in
                        // InitFindControl.
                        if (!Enum.IsDefined(typeof(WorkflowState), query[key])) continue; state.SelectedIndex = (int)Enum.Parse(typeof(WorkflowState), query[key]);
                        break;
                }
            }
        }

        /// <summary>
        /// Fills the state list with every WorkflowState name and switches all six date filters
        /// off. The date pickers default to the past seven days up to now, shown in the SharePoint
        /// time zone.
        /// </summary>
        private void InitFindControl()
        {
            PropertyCollectionConst prop = new PropertyCollectionConst().GetSaveProperty();
            SPTimeZone timeZone = prop.TimeZone;

            // The list holds member names as values, which is why FindOk_Click can compare
            // SelectedValue with WorkflowState.Any.ToString().
            state.DataSource = Enum.GetNames(typeof(WorkflowState));
            state.DataBind();
            createdFromCheck.Checked = createdToCheck.Checked = activityFromCheck.Checked = activityToCheck.Checked = execFromCheck.Checked = execToCheck.Checked = false;
            // Example: if it is Monday 12:00 UTC now, the three "from" pickers show the previous
            // Monday 12:00 UTC converted to local time, and the "to" pickers show now.
            createdFromDate.SelectedDate = activityFromDate.SelectedDate = execFromDate.SelectedDate = timeZone.UTCToLocalTime(DateTime.UtcNow.AddDays(-7));
            createdToDate.SelectedDate = activityToDate.SelectedDate = execToDate.SelectedDate = timeZone.UTCToLocalTime(DateTime.UtcNow);
        }

        /// <summary>
        /// Fills a period dropdown whose values are minutes, for example 1440 for one day and 10080
        /// for one week. The "custom" entry carries no number, so code reading the value must
        /// handle it separately.
        /// </summary>
        protected void viewDataPeriod_Init(object sender, EventArgs e)
        {
            ((DropDownList)sender).Items.AddRange(new [] 
            {
                new ListItem("1 minite","1"),
                new ListItem("30 minutes","30"),
                new ListItem("1 hour","60"),
                new ListItem("12 hours","720"),
                new ListItem("1 day","1440"),
                new ListItem("1 week","10080"),
                new ListItem("4 weeks","40320"),
                new ListItem("Custom","custom"),
            });
        }

        /// <summary>
        /// Prepares a new search but does not run it. It rebuilds the condition, shows its
        /// description, hides the grid and marks a scan as pending in the hidden fields. The scan
        /// itself runs in Action, reached through b_Click, and hhrb_Click shows the grid again.
        /// </summary>
        private void InitSbor()
        {
            condition = new WFMCondition(Request.QueryString);
            // The description is HTML-encoded because it contains raw query-string text.
            findQuery.Text = HttpUtility.HtmlEncode(string.Format("Search result: {0}", condition.ToString()));
            // The find label's panel is refreshed explicitly so the new text reaches the browser
            // on partial postbacks.
            findUpdatePanel.Update();

            sborActiveFlag.Value = false.ToString();
            grid.Visible = false;
            sborFlag.Value = true.ToString();
            // The grid panel is refreshed so that hiding the grid takes effect in an asynchronous
            // postback.
            this.UpdatePanel1.Update();
        }

        /// <summary>
        /// Saves the grouping-toggle cookie on every response, which also renews its five-day
        /// expiry.
        /// </summary>
        protected void Page_PreRender(object sender, EventArgs e)
        {
            SaveCookies();
        }

        /// <summary>
        /// Builds the three grouping dropdowns from "None" plus the caption of every column shown
        /// in the customization form, leaving out command columns. UpdatePanel1_PreRender later
        /// uses that caption as the key into grid.Columns.
        /// </summary>
        private void InitGroupControl()
        {
            ListItemCollection dataSource = new ListItemCollection();

            dataSource.Add("None");
            foreach (GridViewColumn column in grid.Columns)
            {
                // Only columns offered in the customization form become grouping choices.
                if (column.ShowInCustomizationForm && !(column is GridViewCommandColumn))
                    dataSource.Add(column.Caption);
            }

            ddlLevel1.DataSource = ddlLevel2.DataSource = ddlLevel3.DataSource = dataSource;

            ddlLevel1.DataBind();
            ddlLevel2.DataBind();
            ddlLevel3.DataBind();

            // Saved choices are applied after DataBind, because a SelectedValue must match an item
            // that already exists.
            ReadCookiesGroup();

            // UpTable holds the dropdowns, so it is refreshed to send the bound lists to the
            // browser.
            UpTable.Update();
        }

        /// <summary>
        /// Changes selection only for rows whose State text contains "Running". This matches
        /// grid_CommandButtonInitialize, which disables the selection checkbox on every other row.
        /// </summary>
        protected void selectCheck_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox selectCheck = (CheckBox)sender;
            List<int> selectedRow = new List<int>();
            for (int i = 0; i < grid.VisibleRowCount; i++)
                if (grid.GetRowValues(i, new[] { "State" }).ToString().Contains("Running")) selectedRow.Add(i);
            foreach (int index in selectedRow)
                grid.Selection.SetSelection(index, selectCheck.Checked);
        }

        /// <summary>
        /// Same row filter as selectCheck_CheckedChanged, but the value is passed in; Page_Load and
        /// b_Click call it.
        /// </summary>
        protected void SelectAllChange(bool check)
        {
            List<int> selectedRow = new List<int>();
            for (int i = 0; i < grid.VisibleRowCount; i++)
                if (grid.GetRowValues(i, new[] { "State" }).ToString().Contains("Running")) selectedRow.Add(i);
            foreach (int index in selectedRow)
                grid.Selection.SetSelection(index, check);
        }

        /// <summary>
        /// Check condition for allow to cancel workflow
        /// </summary>
        private void grid_CommandButtonInitialize(object sender, ASPxGridViewCommandButtonEventArgs e)
        {
            // The State column holds the flags text written by AddWFInDB or UpdateRow.
            var row = grid.GetDataRow(e.VisibleIndex);
            string rowState = row.Field<string>("State").ToString();
            // Only the selection checkbox of non-running rows is disabled; other command buttons
            // keep their settings.
            if ((!rowState.Contains("Running")) && (e.ButtonType == ColumnCommandButtonType.SelectCheckbox))
                e.Enabled = false;
        }

        private void grid_HtmlCommandCellPrepared(object sender, ASPxGridViewTableCommandCellEventArgs e)
        {
        }

        /// <summary>
        /// Maps grid parts to SharePoint list-view CSS classes so the grid matches native list
        /// styling. Page_Load calls it on every request after DataBind.
        /// </summary>
        private void ChangeStyles()
        {
            grid.Styles.Table.CssClass = "ms-listviewtable";
            grid.Styles.Header.CssClass = "ms-vh2-nofilter ms-vh2-gridview";
            grid.Styles.Cell.CssClass = "ms-vb2";
            grid.Styles.AlternatingRow.CssClass = "ms-alternatingstrong";
            grid.Styles.GroupRow.CssClass = "ms-gb";
            grid.Styles.SelectedRow.CssClass = "s4-itm-selected";
        }

        /// <summary>
        /// Saves the same grouping-toggle cookie as Page_PreRender.
        /// </summary>
        private void grid_PreRender(object sender, EventArgs e)
        {
            SaveCookies();
        }

        /// <summary>
        /// Runs just before the grid's update panel renders, after the click handlers, so grouping
        /// chosen in OkB_Click or restored from cookies is applied in the same request. A level is
        /// grouped only when its dropdown is not "None" and the column is not already grouped, and
        /// levels are processed in order one, two, three. Afterwards the header checkbox is reset
        /// from selectFlag, so rebinding does not lose its state.
        /// </summary>
        private void UpdatePanel1_PreRender(object sender, EventArgs e)
        {
            // When the toggle is off no grouping is added here; groupButton_Click removes existing
            // grouping.
            if (((ToolBarButton)groupButton).ToggleOn)
            {
                if (ddlLevel1.SelectedValue != "None" && !grid.GetGroupedColumns().Contains((GridViewDataColumn)grid.Columns[ddlLevel1.SelectedValue])) ((GridViewDataColumn)grid.Columns[ddlLevel1.SelectedValue]).GroupBy();
                if (ddlLevel2.SelectedValue != "None" && !grid.GetGroupedColumns().Contains((GridViewDataColumn)grid.Columns[ddlLevel2.SelectedValue])) ((GridViewDataColumn)grid.Columns[ddlLevel2.SelectedValue]).GroupBy();
                if (ddlLevel3.SelectedValue != "None" && !grid.GetGroupedColumns().Contains((GridViewDataColumn)grid.Columns[ddlLevel3.SelectedValue])) ((GridViewDataColumn)grid.Columns[ddlLevel3.SelectedValue]).GroupBy();
                // The grid panel is refreshed so the new grouping reaches the browser on an
                // asynchronous postback.
                this.UpdatePanel1.Update();
            }
            // This assumes the first column is the command column that hosts the selectCheck
            // header control.
            CheckBox selectCheck = grid.FindHeaderTemplateControl(grid.Columns[0], "selectCheck") as CheckBox;
            selectCheck.Checked = Boolean.Parse(selectFlag.Value);
            SaveCookies();
        }

        /// <summary>
        /// Replaces the default header-filter lists of Duration, Created and ExecTime with fixed
        /// ranges; other columns keep the grid's own items.
        /// </summary>
        private void grid_HeaderFilterFillItems(object sender, ASPxGridViewHeaderFilterEventArgs e)
        {
            if (e.Column.FieldName == "Duration")
            {
                PrepareDurationFillItems(e);
                return;
            }
            if (e.Column.FieldName == "Created")
            {
                PrepareDateTimeFillItems(e);
                return;
            }
            if (e.Column.FieldName == "ExecTime")
            {
                PrepareDateTimeFillItems(e);
                return;
            }
        }

        /// <summary>
        /// Each item carries a criteria string instead of a plain value, and the labels come from
        /// the HPWFMPage global resources. The "less than" items overlap: a 45-second run matches
        /// the 1-, 5-, 10- and 30-minute items but not the 1- or 30-second ones. Only the last
        /// item, 30 minutes or more, has no upper limit.
        /// </summary>
        private void PrepareDurationFillItems(ASPxGridViewHeaderFilterEventArgs e)
        {
            // The grid's automatically collected values are cleared first, so only "show all" and
            // the ranges below remain.
            e.Values.Clear();
            e.AddShowAll();

            CriteriaOperator op = new OperandProperty("Duration") < new OperandValue(TimeSpan.FromSeconds(1));
            e.AddValue(HttpContext.GetGlobalResourceObject("HPWFMPage", "l1s").ToString(), string.Empty, op.ToString());
            op = new OperandProperty("Duration") < new OperandValue(TimeSpan.FromSeconds(30));
            e.AddValue(HttpContext.GetGlobalResourceObject("HPWFMPage", "l30s").ToString(), string.Empty, op.ToString());
            op = new OperandProperty("Duration") < new OperandValue(TimeSpan.FromMinutes(1));
            e.AddValue(HttpContext.GetGlobalResourceObject("HPWFMPage", "l1m").ToString(), string.Empty, op.ToString());
            op = new OperandProperty("Duration") < new OperandValue(TimeSpan.FromMinutes(5));
            e.AddValue(HttpContext.GetGlobalResourceObject("HPWFMPage", "l5m").ToString(), string.Empty, op.ToString());
            op = new OperandProperty("Duration") < new OperandValue(TimeSpan.FromMinutes(10));
            e.AddValue(HttpContext.GetGlobalResourceObject("HPWFMPage", "l10m").ToString(), string.Empty, op.ToString());
            op = new OperandProperty("Duration") < new OperandValue(TimeSpan.FromMinutes(30));
            e.AddValue(HttpContext.GetGlobalResourceObject("HPWFMPage", "l30m").ToString(), string.Empty, op.ToString());
            op = new OperandProperty("Duration") >= new OperandValue(TimeSpan.FromMinutes(30));
            e.AddValue(HttpContext.GetGlobalResourceObject("HPWFMPage", "gq30m").ToString(), string.Empty, op.ToString());
        }

        /// <summary>
        /// Today and Yesterday are one-day ranges built from two comparisons joined with " And " in
        /// criteria syntax. LastWeek and LastMonth have only a lower bound, and the last item
        /// covers everything before one month ago. All boundaries use DateTime.Now.Date from the
        /// server clock.
        /// </summary>
        private void PrepareDateTimeFillItems(ASPxGridViewHeaderFilterEventArgs e)
        {
            e.Values.Clear();
            e.AddShowAll();

            CriteriaOperator op1 = new OperandProperty(e.Column.FieldName) >= new OperandValue(DateTime.Now.Date);
            CriteriaOperator op2 = new OperandProperty(e.Column.FieldName) < new OperandValue(DateTime.Now.Date.AddDays(1));
            // Example: for today's date D, this item keeps values from D at midnight up to, but
            // not including, D plus one day.
            e.AddValue(HttpContext.GetGlobalResourceObject("HPWFMPage", "Today").ToString(), string.Empty, op1.ToString() + " And " + op2.ToString());
            op1 = new OperandProperty(e.Column.FieldName) >= new OperandValue(DateTime.Now.Date.AddDays(-1));
            op2 = new OperandProperty(e.Column.FieldName) < new OperandValue(DateTime.Now.Date);
            e.AddValue(HttpContext.GetGlobalResourceObject("HPWFMPage", "Yesterday").ToString(), string.Empty, op1.ToString() + " And " + op2.ToString());
            CriteriaOperator op = new OperandProperty(e.Column.FieldName) >= new OperandValue(DateTime.Now.Date.AddDays(-7));
            e.AddValue(HttpContext.GetGlobalResourceObject("HPWFMPage", "LastWeek").ToString(), string.Empty, op.ToString());
            op = new OperandProperty(e.Column.FieldName) >= new OperandValue(DateTime.Now.Date.AddMonths(-1));
            e.AddValue(HttpContext.GetGlobalResourceObject("HPWFMPage", "LastMonth").ToString(), string.Empty, op.ToString());
            op = new OperandProperty(e.Column.FieldName) < new OperandValue(DateTime.Now.Date.AddMonths(-1));
            e.AddValue(HttpContext.GetGlobalResourceObject("HPWFMPage", "gLastMonth").ToString(), string.Empty, op.ToString());
        }

        /// <summary>
        /// Duration is formatted by WebHelper.ToFormatString. The two date columns use the current
        /// culture's default DateTime format and show values that AddWFInDB already converted to
        /// the SharePoint time zone.
        /// </summary>
        protected void grid_CustomColumnDisplayTextMy(object sender, ASPxGridViewColumnDisplayTextEventArgs e)
        {
            if (e.Column.FieldName == "Duration")
            {
                e.DisplayText = WebHelper.ToFormatString((TimeSpan)e.Value);
            }
            if (e.Column.FieldName == "Created")
            {
                e.DisplayText = ((DateTime)e.Value).ToString();
            }
            if (e.Column.FieldName == "ExecTime")
            {
                e.DisplayText = ((DateTime)e.Value).ToString();
            }
        }

        protected void b_Click(object sender, EventArgs e)
        {
            // Runs the farm scan, then clears the select-all flag and deselects running rows, so
            // the new result starts with nothing selected.
            Action();
            selectFlag.Value = false.ToString();

            SelectAllChange(false);

            // The grid panel is refreshed so the new data appears on an asynchronous postback.
            this.UpdatePanel1.Update();
        }

        /// <summary>
        /// Worker method for scaning all web application, site collection, webs and
        /// writes information about
        /// </summary>
        private void Action()
        {
            DataSet ds;
            try
            {
                // The farm is scanned only when licensed; otherwise only the finally block runs,
                // marking the scan finished with no new data.
                PropertyCollectionConst prop = new PropertyCollectionConst().GetSaveProperty();
                if (prop.Licensing.Licensed)
                {
                    // Content web applications come from the farm's SPWebService, and Central
                    // Administration's own sites are walked separately below.
                    SPWebApplicationCollection webApps = SPFarm.Local.Services.GetValue<SPWebService>().WebApplications;

                    // get the Central Administration Web Application
                    SPWebApplication CA = SPAdministrationWebApplication.Local;

                    // prepare all workflow on central admin
                    List<SPWorkflow> lwf = new List<SPWorkflow>();

                    // Rebuilt from the current query string so PopulateDB filters by the search
                    // the page was loaded with.
                    condition = new WFMCondition(Request.QueryString);

                    ds = CreateDB();

                    // loop through all the web applications
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        // Every opened SPSite and SPWeb is recorded so they can all be disposed
                        // together after PopulateDB, which reads the collected workflows while
                        // their webs are still open.
                        List<IDisposable> scanned = new List<IDisposable>();
                        foreach (SPWebApplication webApp in webApps)
                        {
                            // loop through all of the Site Collections in WebApplications
                            foreach (SPSite site in webApp.Sites)
                            {
                                // loop through all of the Webs in their Site collections
                                scanned.Add(site);
                                {
                                    // AllWebs covers every web in the site collection, including
                                    // subwebs, so no recursion is needed.
                                    foreach (SPWeb web in site.AllWebs)
                                    {
                                        scanned.Add(web);
                                        {
                                            // add all web by site collection
                                            lwf.AddRange(AddWFWithWeb(web));
                                        }
                                    }
                                }
                            }
                        }

                        // loop through all of the Site Collections in Central Administration
                        foreach (SPSite site in CA.Sites)
                        {
                            // loop through all of the Webs in their Site collections
                            scanned.Add(site);
                            {
                                // Same walk as for the content web applications, applied to the
                                // Central Administration site collections.
                                foreach (SPWeb web in site.AllWebs)
                                {
                                    scanned.Add(web);
                                    // add all web by site collection
                                    lwf.AddRange(AddWFWithWeb(web));
                                }
                            }
                        }

                        // Filtering happens only here, after the whole farm has been collected
                        // into lwf. It stays inside the elevated delegate so property reads run
                        // with the same rights.
                        PopulateDB(ds, lwf);

                        // Disposal goes in reverse order of opening, so webs are released before
                        // their site.
                        for (int i = scanned.Count - 1; i >= 0; i--) scanned[i].Dispose();
                    });

                    // The result is stored as XML so later postbacks can restore it with
                    // RestoreData.
                    ViewState["bd"] = SaveData(ds);

                    // The lookup tables bound below give the combo-box columns the names behind
                    // the Guids stored in Main.
                    grid.DataSource = ds.Tables["Main"];

                    //bind data source to filters in the grid
                    ((GridViewDataComboBoxColumn)grid.Columns["Id"]).PropertiesComboBox.DataSource = ds.Tables["Ids"];
                    ((GridViewDataComboBoxColumn)grid.Columns["WebApp"]).PropertiesComboBox.DataSource = ds.Tables["WebApps"];
                    ((GridViewDataComboBoxColumn)grid.Columns["SiteCol"]).PropertiesComboBox.DataSource = ds.Tables["SiteCols"];
                    ((GridViewDataComboBoxColumn)grid.Columns["Web"]).PropertiesComboBox.DataSource = ds.Tables["Webs"];
                    ((GridViewDataComboBoxColumn)grid.Columns["List"]).PropertiesComboBox.DataSource = ds.Tables["Lists"];
                    ((GridViewDataComboBoxColumn)grid.Columns["Name"]).PropertiesComboBox.DataSource = ds.Tables["Names"];
                    ((GridViewDataComboBoxColumn)grid.Columns["ExecUser"]).PropertiesComboBox.DataSource = ds.Tables["ExecUsers"];
                    ((GridViewDataComboBoxColumn)grid.Columns["State"]).PropertiesComboBox.DataSource = ds.Tables["States"];
                    ((GridViewDataComboBoxColumn)grid.Columns["Status"]).PropertiesComboBox.DataSource = ds.Tables["Statuses"];

                    // Binding right away shows the new data in the current response.
                    grid.DataBind();
                }
            }
            catch (Exception ex)
            {
                while (ex.InnerException != null) ex = ex.InnerException;
                // The innermost exception is logged, which is the one holding the original cause
                // when errors are wrapped.
                LoggingService.LogError("Error", ex.Message, ex.StackTrace);
            }
            finally
            {
                // Runs even after a failure, so the scan is always marked finished.
                sborFlag.Value = false.ToString();
                sborActiveFlag.Value = true.ToString();
            }
        }

        /// <summary>
        /// Scans the specified web collection and attaches all workflow instances
        /// in the web
        /// </summary>
        /// <param name="web"></param>
        /// <returns>A list of workflow instance</returns>
        private List<SPWorkflow> AddWFWithWeb(SPWeb web)
        {
            // Collects the list workflows from every list in the web, then the web's own workflows
            // from web.Workflows.
            List<SPWorkflow> lwf = new List<SPWorkflow>();
            foreach (SPList l in web.Lists)
            {
                lwf.AddRange(AddWFWithCollection(new SPWorkflowCollection(l)));
            }
            lwf.AddRange(AddWFWithCollection(web.Workflows));
            return lwf;
        }

        /// <summary>
        /// Finds all workflow instance in the workfow collection and add it to list
        /// </summary>
        /// <param name="wfCol">The collection of workflows</param>
        /// <returns>The collection of workflow instance</returns>
        private IEnumerable<SPWorkflow> AddWFWithCollection(SPWorkflowCollection wfCol)
        {
            // The cast is lazy, but the callers enumerate it at once through AddRange.
            return wfCol.Cast<SPWorkflow>();
        }

        /// <summary>
        /// Read settings of grid filters
        /// </summary>
        private void ReadCookies()
        {
            // Reads only the groupEnable value. A missing cookie or an unparsable value leaves the
            // toggle unchanged.
            HttpCookie requestCookie = Request.Cookies["userFiltersQuery"];
            bool buf;

            if (requestCookie != null)
            {
                if (Boolean.TryParse(requestCookie["groupEnable"], out buf)) ((ToolBarButton)groupButton).ToggleOn = buf;
            }
        }

        /// <summary>
        /// Saves settings of grid filters.
        /// </summary>
        private void SaveCookies()
        {
            // Replaces the cookie with the current toggle state and a five-day expiry on each
            // call.
            HttpCookie myCookie = new HttpCookie("userFiltersQuery");

            myCookie["groupEnable"] = ((ToolBarButton)groupButton).ToggleOn.ToString();

            myCookie.Expires = DateTime.Now.AddDays(5d);
            HttpContext.Current.Response.Cookies.Add(myCookie);
        }

        /// <summary>
        /// Read settings of grid grouping
        /// </summary>
        private void ReadCookiesGroup()
        {
            // The values must match items already bound to the dropdowns, which is why
            // InitGroupControl calls this after DataBind.
            HttpCookie requestCookie = Request.Cookies["userGroupQuery"];
            if (requestCookie != null)
            {
                ddlLevel1.SelectedValue = requestCookie["ddlLevel1"];
                ddlLevel2.SelectedValue = requestCookie["ddlLevel2"];
                ddlLevel3.SelectedValue = requestCookie["ddlLevel3"];
            }
        }

        /// <summary>
        /// Saves settings of grid grouping.
        /// </summary>
        private void SaveCookiesGroup()
        {
            // Stores the three dropdown selections, each a column caption or "None", for five
            // days.
            HttpCookie myCookie = new HttpCookie("userGroupQuery");

            myCookie["ddlLevel1"] = ddlLevel1.SelectedValue;
            myCookie["ddlLevel2"] = ddlLevel2.SelectedValue;
            myCookie["ddlLevel3"] = ddlLevel3.SelectedValue;

            myCookie.Expires = DateTime.Now.AddDays(5d);
            HttpContext.Current.Response.Cookies.Add(myCookie);
        }

        /// <summary>
        /// Create empty database
        /// </summary>
        /// <returns></returns>
        private DataSet CreateDB()
        {
            // Builds the empty schema shared by the scan and by RestoreData. Every table has a
            // primary key, so Rows.Contains and Rows.Find work and duplicate lookup entries are
            // kept out. Main refers to the lookup tables by Guid or text, and those tables become
            // the combo-box data sources of the matching grid columns.
            DataSet ds = new DataSet();

            DataTable dt;

            // table all guid sbor
            dt = new DataTable("Ids");
            dt.Columns.Add(new DataColumn("Id", typeof(Guid)));
            // With Id as the key, AddWFInDB's Contains check stops the same instance id being
            // added twice.
            dt.PrimaryKey = new DataColumn[] { dt.Columns["Id"] };
            ds.Tables.Add(dt);

            // table all web applications
            dt = new DataTable("WebApps");
            dt.Columns.Add(new DataColumn("WebApp"));
            dt.Columns.Add(new DataColumn("WebAppId", typeof(Guid)));
            dt.PrimaryKey = new DataColumn[] { dt.Columns["WebAppId"] };
            ds.Tables.Add(dt);

            // table all site collection
            dt = new DataTable("SiteCols");
            dt.Columns.Add(new DataColumn("SiteCol"));
            dt.Columns.Add(new DataColumn("SiteColId", typeof(Guid)));
            dt.PrimaryKey = new DataColumn[] { dt.Columns["SiteColId"] };
            ds.Tables.Add(dt);

            // table all web
            dt = new DataTable("Webs");
            dt.Columns.Add(new DataColumn("Web"));
            dt.Columns.Add(new DataColumn("WebId", typeof(Guid)));
            dt.PrimaryKey = new DataColumn[] { dt.Columns["WebId"] };
            ds.Tables.Add(dt);

            // table all list
            dt = new DataTable("Lists");
            dt.Columns.Add(new DataColumn("List"));
            dt.Columns.Add(new DataColumn("ListId", typeof(Guid)));
            dt.PrimaryKey = new DataColumn[] { dt.Columns["ListId"] };
            ds.Tables.Add(dt);

            // table workflows
            dt = new DataTable("Names");
            dt.Columns.Add(new DataColumn("NameId", typeof(Guid)));
            dt.Columns.Add(new DataColumn("Name"));
            dt.PrimaryKey = new DataColumn[] { dt.Columns["NameId"] };
            ds.Tables.Add(dt);

            // table executors with
            dt = new DataTable("ExecUsers");
            // User names, states and statuses have no id, so each is keyed by its own text.
            dt.Columns.Add(new DataColumn("ExecUser"));
            dt.PrimaryKey = new DataColumn[] { dt.Columns["ExecUser"] };
            ds.Tables.Add(dt);

            // table state
            dt = new DataTable("States");
            dt.Columns.Add(new DataColumn("State"));
            dt.PrimaryKey = new DataColumn[] { dt.Columns["State"] };
            ds.Tables.Add(dt);

            // table status
            dt = new DataTable("Statuses");
            dt.Columns.Add(new DataColumn("Status"));
            dt.PrimaryKey = new DataColumn[] { dt.Columns["Status"] };
            ds.Tables.Add(dt);

            // table main
            dt = new DataTable("Main");
            // Main is keyed by the workflow InstanceId, which CancelWFButton_Click and UpdateRow
            // look up with Rows.Find. Name, WebApp, SiteCol, Web and List hold Guids that point
            // into the lookup tables rather than text.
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
        /// Fills script with information from the list executed workflows
        /// </summary>
        /// <param name="ds">DataSet</param>
        /// <param name="lwf">List executed workflows</param>
        private void PopulateDB(DataSet ds, IEnumerable<SPWorkflow> lwf)
        {
            // Resets the limit flag so a warning from an earlier scan does not carry over.
            ViewState["limitExceedFlag"] = false;
            int idxSbor = 0, idx = 0;
            // The total is registered up front so progress can be reported as processed out of
            // total.
            int wfCount = lwf.Count();
            DateTime now = DateTime.UtcNow;
            PropertyReaderWriter.Create(new Guid(sborId.Value), PropertyReaderWriter.TypeValue.ValueWithCount, wfCount);

            foreach (SPWorkflow wf in lwf)
            {
                // A workflow counts as matched only when it passes the filter and its row was
                // actually added. Because of short-circuit evaluation, AddWFInDB runs only for
                // filter matches, and a row that fails inside it is logged but not counted.
                if ((condition.SatisfiesCondition(wf)) && AddWFInDB(ref ds, wf)) idxSbor++;

                idx++;
                // Progress is written at most about every two seconds rather than once per
                // workflow, and the same check reads the stop request, so a stop takes effect
                // within roughly two seconds. Example: with 500 processed and 120 matched when the
                // interval passes, SetValue receives 120 and 500.
                if (DateTime.UtcNow.Subtract(now).TotalSeconds > 2)
                {
                    PropertyReaderWriter.SetValue(new Guid(sborId.Value), idxSbor, idx);
                    now = DateTime.UtcNow;
                    if (PropertyReaderWriter.GetStop(new Guid(sborId.Value))) break;
                }

                // Checked after each add, so at most Globals.MaxRecordQuery rows are stored.
                // Reaching the limit exactly on the last workflow still sets the warning flag.
                if (idxSbor >= Globals.MaxRecordQuery)
                {
                    ViewState["limitExceedFlag"] = true;
                    break;
                }
            }
            // Written once more after the loop, so the reported progress ends at the real totals,
            // including after a stop or a limit break.
            PropertyReaderWriter.SetValue(new Guid(sborId.Value), idxSbor, idx);
        }

        /// <summary>
        /// Adds new data to the database
        /// </summary>
        /// <param name="ds">System.DataSet</param>
        /// <param name="wf">SPWorkflow</param>
        private bool AddWFInDB(ref DataSet ds, SPWorkflow wf)
        {
            // web and wfName start as "Unknown", and stage records the last step reached, so the
            // second log entry shows where a failure happened and for which web and association.
            string web = "Unknown";
            string wfName = "Unknown";
            bool res = false;
            int stage = 0;
            try
            {
                DataTable dt = ds.Tables["Main"], ids;
                PropertyCollectionConst prop = new PropertyCollectionConst().GetSaveProperty();
                SPTimeZone timeZone = prop.TimeZone;

                stage = 1;
                // The parent web is disposed when this row is finished.
                using (SPWeb spWeb = wf.ParentWeb)
                {
                    web = spWeb.Url;

                    stage = 2;
                    SPWorkflowAssociation ass = wf.ParentAssociation;
                    wfName = ass.Name;

                    stage = 3;
                    // The main row is built first but added only at the end. Lookup rows added
                    // before a later failure stay in their tables without a main row.
                    DataRow newRow = dt.NewRow();

                    // table all second for times;
                    ids = ds.Tables["Ids"];
                    Guid Id = wf.InstanceId;
                    stage = 4;
                    // A lookup row is added only the first time its key is seen; the Contains
                    // check uses the table's primary key.
                    if (!ids.Rows.Contains(Id))
                    {
                        DataRow newRowSbor = ids.NewRow();
                        newRowSbor.SetField("Id", Id);
                        ids.Rows.Add(newRowSbor);
                    }
                    newRow.SetField("Id", Id);

                    // table all workflow
                    ids = ds.Tables["Names"];
                    stage = 5;
                    Guid NameId = ass.Id;
                    stage = 6;
                    if (!ids.Rows.Contains(NameId))
                    {
                        DataRow newRowSbor = ids.NewRow();
                        string Name = ass.Name;
                        newRowSbor.SetField("NameId", NameId);
                        newRowSbor.SetField("Name", Name);
                        ids.Rows.Add(newRowSbor);
                    }
                    newRow.SetField("Name", NameId);
                    // The association's creation time is marked as UTC and then shown in the
                    // SharePoint time zone, while SatisfiesCondition compares the unconverted
                    // value.
                    newRow.SetField("Created", timeZone.UTCToLocalTime(DateTime.SpecifyKind(ass.Created, DateTimeKind.Utc)));

                    // table all web applications
                    ids = ds.Tables["WebApps"];
                    stage = 7;
                    // Several workflows share one web application, so its name is stored once and
                    // every main row points to it by Id.
                    if (!ids.Rows.Contains(spWeb.Site.WebApplication.Id))
                    {
                        stage = 8;
                        DataRow newRowSbor = ids.NewRow();
                        newRowSbor.SetField("WebApp", spWeb.Site.WebApplication.DisplayName);
                        stage = 9;
                        newRowSbor.SetField("WebAppId", spWeb.Site.WebApplication.Id);
                        ids.Rows.Add(newRowSbor);
                    }
                    newRow.SetField("WebApp", spWeb.Site.WebApplication.Id);

                    // table all site collection
                    ids = ds.Tables["SiteCols"];
                    stage = 10;
                    if (!ids.Rows.Contains(spWeb.Site.ID))
                    {
                        DataRow newRowSbor = ids.NewRow();
                        stage = 11;
                        newRowSbor.SetField("SiteCol", spWeb.Site.Url.Replace("http://", string.Empty).Replace("https://", string.Empty));
                        stage = 12;
                        newRowSbor.SetField("SiteColId", spWeb.Site.ID);
                        ids.Rows.Add(newRowSbor);
                    }
                    stage = 13;
                    newRow.SetField("SiteCol", spWeb.Site.ID);

                    // table all web
                    ids = ds.Tables["Webs"];
                    stage = 14;
                    if (!ids.Rows.Contains(spWeb.ID))
                    {
                        DataRow newRowSbor = ids.NewRow();
                        stage = 15;
                        newRowSbor.SetField("Web", spWeb.Title);
                        stage = 16;
                        newRowSbor.SetField("WebId", spWeb.ID);
                        stage = 17;
                        ids.Rows.Add(newRowSbor);
                    }
                    stage = 18;
                    newRow.SetField("Web", spWeb.ID);

                    // table all list
                    stage = 19;
                    ids = ds.Tables["Lists"];
                    // Site workflows have no parent list, so they get an empty title and
                    // Guid.Empty and all share one "Lists" row with empty text. CancelWF treats
                    // Guid.Empty as a request to search web.Workflows.
                    string Title = wf.ParentList != null ? wf.ParentList.Title : "";
                    stage = 20;
                    Guid IDList = wf.ParentList != null ? wf.ParentList.ID : Guid.Empty;
                    stage = 21;
                    if (!ids.Rows.Contains(IDList))
                    {
                        DataRow newRowSbor = ids.NewRow();

                        newRowSbor.SetField("List", Title);
                        newRowSbor.SetField("ListId", IDList);
                        ids.Rows.Add(newRowSbor);
                    }
                    stage = 22;
                    newRow.SetField("List", IDList);

                    // table all user
                    ids = ds.Tables["ExecUsers"];
                    string UserName;
                    // Instances without an author are grouped under "Unknown" in both the main row
                    // and the ExecUsers lookup.
                    if (wf.AuthorUser != null)
                    {
                        UserName = wf.AuthorUser.Name;
                    }
                    else
                    {
                        UserName = "Unknown";
                    }
                    stage = 23;
                    if (!ids.Rows.Contains(UserName))
                    {
                        DataRow newRowSbor = ids.NewRow();
                        newRowSbor.SetField("ExecUser", UserName);
                        ids.Rows.Add(newRowSbor);
                    }
                    stage = 24;
                    newRow.SetField("ExecUser", UserName);
                    // ExecTime is the instance's creation time, converted the same way as the
                    // association's Created value above.
                    newRow.SetField("ExecTime", timeZone.UTCToLocalTime(DateTime.SpecifyKind(wf.Created, DateTimeKind.Utc)));
                    stage = 25;
                    TimeSpan ts;
                    // Running instances get the time elapsed until now; others span from Created
                    // to Modified. Example: created at 10:00 and completed with Modified at 10:05
                    // gives 5 minutes.
                    if ((wf.InternalState & SPWorkflowState.Running) > 0) 
                        ts = DateTime.UtcNow.Subtract(wf.Created);
                    else 
                        ts = wf.Modified.Subtract(wf.Created);
                    newRow.SetField("Duration", ts);

                    // table all state
                    ids = ds.Tables["States"];
                    stage = 26;
                    // InternalState is a flags value, so its text can list several flags; the grid
                    // tests it with Contains("Running").
                    string State = wf.InternalState.ToString();
                    if (!ids.Rows.Contains(State))
                    {
                        DataRow newRowSbor = ids.NewRow();
                        newRowSbor.SetField("State", State);
                        ids.Rows.Add(newRowSbor);
                    }
                    newRow.SetField("State", State);

                    // table all status
                    ids = ds.Tables["Statuses"];
                    stage = 27;
                    // The status text comes from WebHelper and, like the state, is kept as a
                    // shared lookup value.
                    string Status = WebHelper.GetWorkflowStatusAsText(wf);
                    if (!ids.Rows.Contains(Status))
                    {
                        DataRow newRowSbor = ids.NewRow();
                        newRowSbor.SetField("Status", Status);
                        ids.Rows.Add(newRowSbor);
                    }
                    newRow.SetField("Status", Status);

                    stage = 28;
                    // Adding a second row with an InstanceId already in Main breaks the primary
                    // key; the catch below logs it and the method returns false.
                    dt.Rows.Add(newRow);
                }
                res = true;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error", ex.Message, ex.StackTrace);
                LoggingService.LogError("Error", string.Format("Stage: {0}; Web: {1}; Name: {2}", stage, web, wfName), ex.StackTrace);
            }
            // True only when the main row was added.
            return res;
        }

        /// <summary>
        /// Encode DataSet
        /// </summary>
        /// <param name="ds">The System.DataSet</param>
        /// <returns></returns>
        private string SaveData(DataSet ds)
        {
            // WriteXml on an XmlWriter writes data only, without the schema, so RestoreData must
            // rebuild the schema before reading.
            StringBuilder sb = new StringBuilder();

            using (System.Xml.XmlWriter xmlWriter = XmlWriter.Create(sb))
            {
                ds.WriteXml(xmlWriter);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Decode DataSet
        /// </summary>
        /// <param name="obj">The System.Object</param>
        /// <returns></returns>
        private DataSet RestoreData(object obj)
        {
            string data = (string)obj;
            DataSet ds;

            using (System.Xml.XmlReader xmlReader = XmlReader.Create(new StringReader(data.ToString())))
            {
                // The empty schema from CreateDB is created first, so the values read get their
                // Guid, DateTime and TimeSpan types and the primary keys that Rows.Find depends
                // on.
                ds = CreateDB();
                ds.ReadXml(xmlReader);
            }
            return ds;
        }

        /// <summary>
        /// Opens the grid's built-in filter builder.
        /// </summary>
        protected void FilterButton_Click(object sender, EventArgs e)
        {
            grid.ShowFilterControl();
        }

        /// <summary>
        /// Call pop-up window configure clusterisation
        /// </summary>
        protected void groupButton_Click(object sender, EventArgs e)
        {
            // The button works as a toggle. When it is off, it opens the grouping popup. When it
            // is on, it removes every grouping and switches itself off, leaving the saved dropdown
            // choices untouched.
            if (!((ToolBarButton)groupButton).ToggleOn)
            {
                ModalPopupExtender.Show();
            }
            else
            {
                foreach (GridViewDataColumn col in grid.GetGroupedColumns())
                    col.UnGroup();
                this.UpdatePanel1.Update();
                ((ToolBarButton)groupButton).ToggleOn = false;
                // UpdatePanel6 holds the group button, so it is refreshed to show the new toggle
                // state.
                UpdatePanel6.Update();
            }
        }

        /// <summary>
        /// Apply settings clusterisation
        /// </summary>
        protected void OkB_Click(object sender, EventArgs e)
        {
            // Grouping counts as enabled when any level is not "None". The grouping itself is
            // applied later, in UpdatePanel1_PreRender.
            bool Check = false;

            // need Check for set groupButton.ToggleOn
            Check = (Check || (ddlLevel1.SelectedValue != "None"));
            Check = (Check || (ddlLevel2.SelectedValue != "None"));
            Check = (Check || (ddlLevel3.SelectedValue != "None"));

            // Saved so the next first load restores the same levels through ReadCookiesGroup.
            SaveCookiesGroup();
            ((ToolBarButton)groupButton).ToggleOn = Check;
            UpTable.Update();
            this.UpdatePanel1.Update();
            UpdatePanel6.Update();
            ModalPopupExtender.Hide();
        }

        /// <summary>
        /// Unset fields Cluster
        /// </summary>
        protected void CancelB_Click(object sender, EventArgs e)
        {
            ((ToolBarButton)groupButton).ToggleOn = false;
            // Turns grouping off but still saves the current dropdown selections, so they are
            // preselected when the popup opens again.
            SaveCookiesGroup();
            UpTable.Update();
            this.UpdatePanel1.Update();
            UpdatePanel6.Update();
            ModalPopupExtender.Hide();
        }

        protected void CustomizationButton_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Cancels every selected workflow, refreshes the restored snapshot and rebinds the grid.
        /// Without a stored scan, only the panel is refreshed.
        /// </summary>
        protected void CancelWFButton_Click(object sender, EventArgs e)
        {
            // Only running rows can be selected, because grid_CommandButtonInitialize disables the
            // checkbox on the others.
            List<Object> keyWF = grid.GetSelectedFieldValues(new[] { "Id" });
            if (ViewState["bd"] != null)
            {
                DataSet ds = RestoreData(ViewState["bd"]);
                DataTable dt = ds.Tables["Main"];

                foreach (object key in keyWF)
                {
                    // Find looks the row up by Main's primary key, the instance id taken from the
                    // grid selection.
                    DataRow row = dt.Rows.Find(key);
                    SPWorkflow wf;
                    // CancelWF returns false after issuing a cancel, so the loop calls it again to
                    // re-check, and that second call cancels again if the instance still reports
                    // Running. A true result (not running, not found, or an error) ends the loop
                    // after one call. At most two calls are made.
                    for (int pass = 1; !CancelWF(row.Field<Guid>("Id"), row.Field<Guid>("SiteCol"), row.Field<Guid>("Web"), row.Field<Guid>("List"), out wf) && pass < 2; pass++) ;
                    // A found workflow has its duration, state and status refreshed. A null wf
                    // means the instance or its list could not be located, so its row is removed.
                    if (wf != null)
                        UpdateRow(wf, ref ds);
                    else
                        row.Delete();
                }
                // Saved back so the next postback restores the updated rows.
                ViewState["bd"] = SaveData(ds);
                // Selection is cleared and selectFlag reset, so the header checkbox starts
                // unticked for the refreshed data.
                grid.Selection.UnselectAll();
                grid.UpdateEdit();

                // auto push maner
                selectFlag.Value = false.ToString();

                grid.DataSource = ds.Tables["Main"];
                grid.DataBind();
            }
            this.UpdatePanel1.Update();
        }

        private void grid_CustomButtonCallback(object sender, ASPxGridViewCustomButtonCallbackEventArgs e)
        {

        }

        /// <summary>
        /// Cancel instand work flow
        /// </summary>
        /// <param name="instId">Instand identifier</param>
        /// <param name="scId">Site Collection identifier</param>
        /// <param name="wId">Web identifier</param>
        /// <param name="lId">List identifier</param>
        /// <param name="wf">Return Workflow</param>
        /// <returns></returns>
        private bool CancelWF(Guid instId, Guid scId, Guid wId, Guid lId, out SPWorkflow wf)
        {
            // Opens the site and web by id under elevated privileges, then looks the instance up
            // in the list's workflow collection, or in web.Workflows when lId is Guid.Empty. It
            // returns false only when a running instance was found and a cancel was requested. It
            // returns true when nothing was cancelled or an exception occurred. wf receives
            // whatever instance was found, or null.
            SPWorkflowCollection wfc = null;
            SPWorkflow found = null;
            bool result = true;
            wf = null;
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(scId))
                    using (SPWeb web = site.OpenWeb(wId))
                    {
                        if (lId != Guid.Empty)
                        {
                            SPList list = web.Lists[lId];
                            // A null list leaves wfc null, so nothing is looked up and wf stays
                            // null.
                            if (list != null) wfc = new SPWorkflowCollection(list);
                        }
                        else
                        {
                            wfc = web.Workflows;
                        }
                        if (wfc != null)
                        {
                            found = wfc[instId];
                            if (found != null)
                            {
                                // Running is tested as a flag, so an instance whose state combines
                                // Running with other flags is still cancelled.
                                if ((found.InternalState & SPWorkflowState.Running) == SPWorkflowState.Running)
                                {
                                    SPWorkflowManager.CancelWorkflow(found);
                                    result = false;
                                }
                            }
                        }
                    }
                });
                // found is set inside the anonymous delegate and copied to wf afterwards, because
                // C# does not allow an out parameter to be used inside an anonymous method.
                wf = found;
                return result;
            }
            catch
            {
                // An error is handled like "nothing to cancel": the callers' retry loop stops, and
                // a null found makes them delete the row.
                wf = found;
                return true;
            }
        }

        /// <summary>
        /// Update one DataRow
        /// </summary>
        /// <param name="wf">Workflow</param>
        private void UpdateRow(SPWorkflow wf, ref DataSet ds)
        {
            // Recomputes the columns that can change after a cancel (duration, state and status)
            // using the same rules as AddWFInDB. Rows.Find relies on Main's primary key being the
            // instance id.
            DataRow row = ds.Tables["Main"].Rows.Find(wf.InstanceId);
            TimeSpan ts;
            if ((wf.InternalState & SPWorkflowState.Running) > 0)
            {
                DateTime now = DateTime.UtcNow;
                ts = now.Subtract(wf.Created);
            }
            else
                ts = wf.Modified.Subtract(wf.Created);
            row.SetField("Duration", ts);

            // table all state
            DataTable ids = ds.Tables["States"];
            string State = wf.InternalState.ToString();
            // A state text not seen during the scan is added to the lookup table, so the State
            // combo column can still show it.
            if (!ids.Rows.Contains(State))
            {
                DataRow newRowSbor = ids.NewRow();
                newRowSbor.SetField("State", State);
                ids.Rows.Add(newRowSbor);
            }
            row.SetField("State", State);

            // table all status
            ids = ds.Tables["Statuses"];
            string Status = WebHelper.GetWorkflowStatusAsText(wf);
            if (!ids.Rows.Contains(Status))
            {
                DataRow newRowSbor = ids.NewRow();
                newRowSbor.SetField("Status", Status);
                ids.Rows.Add(newRowSbor);
            }
            row.SetField("Status", Status);
        }

        protected void grid_CustomCallback(object sender, ASPxGridViewCustomCallbackEventArgs e)
        {

        }

        protected void UpdateButton_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Starts the search flow again by putting the page back into the pending-scan state.
        /// </summary>
        protected void buttonRefresh_Click(object sender, EventArgs e)
        {
            InitSbor();
        }

        protected void hhrb_Click(object sender, EventArgs e)
        {
            // Makes the grid visible again after InitSbor hid it.
            grid.Visible = true;
        }

        protected void menu_OnItemClick(object sender, DevExpress.Web.ASPxMenu.MenuItemEventArgs e)
        {
            int rowVisibleIndex;
            // The target row comes from selectedGridIndex. When that value is not a number,
            // nothing runs except the reset at the end.
            if (Int32.TryParse(selectedGridIndex.Value, out rowVisibleIndex))
            {
                DataRowView row = grid.GetRow(rowVisibleIndex) as DataRowView;
                switch (e.Item.Name)
                {
                    case "showInform":
                        // Opens the details page with the instance, site-collection and web ids
                        // from the row. Response.Redirect ends the response, so the index reset
                        // below is not reached on this path.
                        Response.Redirect(string.Format("/_admin/HarePoint/WFMInformWF.aspx?WorkflowInstanceID={0}&SiteColID={1}&WebID={2}", row.Row.Field<Guid>("Id").ToString(), row.Row.Field<Guid>("SiteCol").ToString(), row.Row.Field<Guid>("Web").ToString()));
                        break;
                    case "cancelWF":
                        if (ViewState["bd"] != null)
                        {
                            DataSet ds = RestoreData(ViewState["bd"]);
                            SPWorkflow wf;
                            // Same cancel loop as in CancelWFButton_Click, with at most two calls.
                            for (int pass = 1; !CancelWF(row.Row.Field<Guid>("Id"), row.Row.Field<Guid>("SiteCol"), row.Row.Field<Guid>("Web"), row.Row.Field<Guid>("List"), out wf) && pass < 2; pass++) ;
                            if (wf != null)
                                UpdateRow(wf, ref ds);
                            else
                                row.Row.Delete();

                            // The snapshot is saved again so later postbacks restore the refreshed
                            // row.
                            ViewState["bd"] = SaveData(ds);
                            grid.UpdateEdit();

                            grid.DataSource = ds.Tables["Main"];
                            grid.DataBind();
                        }
                        this.UpdatePanel1.Update();
                        break;
                    default:
                        break;
                }
            }
            // Cleared so a later menu click without a newly chosen row does nothing.
            selectedGridIndex.Value = "";
        }

        protected void findButton_Click(object sender, EventArgs e)
        {
            // The popup already holds the values from InitFindControl and ReadFindValue set on
            // first load.
            FindPopupExtender.Show();
        }

        /// <summary>
        /// Turns the find popup into a query string and reloads the page with it. On that fresh
        /// load, InitSbor and ReadFindValue read the same keys back. Dates are converted from the
        /// SharePoint time zone to UTC before encoding, and the state key is left out when Any is
        /// chosen. Example: with only the name "appr" entered, the page reloads with "?name=appr".
        /// </summary>
        protected void FindOk_Click(object sender, EventArgs e)
        {
            string query = string.Empty;

            PropertyCollectionConst prop = new PropertyCollectionConst().GetSaveProperty();
            SPTimeZone timeZone = prop.TimeZone;

            // build query string
            if (!String.IsNullOrEmpty(name.Text)) query += string.Format("name={0}&", Server.UrlEncode(name.Text));
            if (!String.IsNullOrEmpty(author.Text)) query += string.Format("author={0}&", Server.UrlEncode(author.Text));
            if (!String.IsNullOrEmpty(initiator.Text)) query += string.Format("initiator={0}&", Server.UrlEncode(initiator.Text));
            // The UTC value is written with the current culture's ToString, and WFMCondition
            // parses it back with the same culture.
            if (createdFromCheck.Checked) query += string.Format("createdFrom={0}&", Server.UrlEncode(timeZone.LocalTimeToUTC(createdFromDate.SelectedDate).ToString()));
            if (createdToCheck.Checked) query += string.Format("createdTo={0}&", Server.UrlEncode(timeZone.LocalTimeToUTC(createdToDate.SelectedDate).ToString()));
            if (activityFromCheck.Checked) query += string.Format("activityFrom={0}&", Server.UrlEncode(timeZone.LocalTimeToUTC(activityFromDate.SelectedDate).ToString()));
            if (activityToCheck.Checked) query += string.Format("activityTo={0}&", Server.UrlEncode(timeZone.LocalTimeToUTC(activityToDate.SelectedDate).ToString()));
            if (execFromCheck.Checked) query += string.Format("execFrom={0}&", Server.UrlEncode(timeZone.LocalTimeToUTC(execFromDate.SelectedDate).ToString()));
            if (execToCheck.Checked) query += string.Format("execTo={0}&", Server.UrlEncode(timeZone.LocalTimeToUTC(execToDate.SelectedDate).ToString()));
            // Leaving out Any means WFMCondition keeps its default state for this search.
            if (state.SelectedValue != WorkflowState.Any.ToString()) query += string.Format("state={0}&", Server.UrlEncode(state.SelectedValue.ToString()));

            // trim trailing &
            query = query.TrimEnd('&');

            // redirect to the page with the search query
            Response.Redirect(string.Format("/_admin/HarePoint/WFMQueryWF.aspx?{0}", query));
            FindPopupExtender.Hide();
        }

        protected void FindCancel_Click(object sender, EventArgs e)
        {
            // Closes the popup without changing the current search.
            FindPopupExtender.Hide();
        }
    }
}
