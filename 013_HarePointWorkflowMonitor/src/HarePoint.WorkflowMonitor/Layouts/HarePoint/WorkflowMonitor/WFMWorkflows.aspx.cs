/*
 * Lists workflow templates and associations found across SharePoint web applications, site
 * collections and webs in a DevExpress grid, narrowed by three cascading scope dropdowns and a
 * template-type filter. A scan (Action) walks the farm with elevated privileges, fills a
 * WFMWorkflowTemplateCollection, and binds the resulting DataSet to the grid and its lookup
 * columns; the DataSet is also serialized into ViewState so later postbacks rebind without
 * rescanning. Scan progress and stop requests pass through PropertyReaderWriter under the Guid
 * held in the sborId hidden field, while sborFlag and sborActiveFlag carry the scan state. Scope,
 * filter type, grouping toggle and the three grouping levels persist in two cookies between
 * visits.
 */
namespace HarePoint.WorkflowMonitor.Layouts.WorkflowMonitor
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Text;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Xml;

    using DevExpress.Data.Filtering;
    using DevExpress.Web.ASPxCallbackPanel;
    using DevExpress.Web.ASPxDataView;
    using DevExpress.Web.ASPxGridView;
    using DevExpress.Web.ASPxMenu;


    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.WebControls;
    using Microsoft.SharePoint.Workflow;

    using Button = System.Web.UI.WebControls.Button;
    using CheckBox = System.Web.UI.WebControls.CheckBox;
    using PropertyCollection = global::HarePoint.WorkflowMonitor.PropertyCollection;
    using System.Linq;

    /// <summary>
    /// Page state lives in ViewState ("bd" for the serialized DataSet, "limitExceedFlag" for the
    /// record cap), in hidden fields and in cookies; grouping is applied late, in
    /// UpdatePanel1_PreRender, so choices made in the same request take effect.
    /// </summary>
    public class WFMWorkflows : LayoutsPageBase
    {
        /// <summary>
        /// Shows a red warning in Page_Load when the previous scan stopped at
        /// Globals.MaxRecordWorkflows.
        /// </summary>
        protected global::Microsoft.SharePoint.WebControls.SPPageStatusSetter limitExceed;
        protected global::System.Web.UI.UserControl statusLicensingControl;
        protected global::System.Web.UI.WebControls.Button ButtonStart;
        protected global::System.Web.UI.WebControls.Panel Panel1;
        protected global::System.Web.UI.WebControls.Panel Panel3;
        protected global::System.Web.UI.WebControls.Label Label1;
        protected global::System.Web.UI.WebControls.Label Label2;
        protected global::System.Web.UI.UpdatePanel UpTable;
        protected global::System.Web.UI.WebControls.Table tableGroup;
        protected global::System.Web.UI.WebControls.DropDownList ddlLevel1;
        protected global::System.Web.UI.WebControls.DropDownList ddlLevel2;
        protected global::System.Web.UI.WebControls.DropDownList ddlLevel3;
        protected global::System.Web.UI.WebControls.Button OkB;
        protected global::System.Web.UI.WebControls.Button CancelB;
        protected global::AjaxControlToolkit.ModalPopupExtender ModalPopupExtender;
        protected global::System.Web.UI.UserControl actionBar;
        protected global::System.Web.UI.UpdatePanel UpdatePanel5;
        protected global::System.Web.UI.UserControl buttonRefresh;
        protected global::System.Web.UI.UpdatePanel UpdatePanel6;
        protected global::System.Web.UI.UserControl groupButton;
        protected global::System.Web.UI.WebControls.Table Table1;
        protected global::System.Web.UI.WebControls.TableRow TableRow1;
        protected global::System.Web.UI.WebControls.TableCell TableCell10;
        protected global::System.Web.UI.WebControls.Label fetchTypes;
        protected global::System.Web.UI.WebControls.TableCell TableCell9;
        protected global::System.Web.UI.WebControls.DropDownList filterWFTTypes;
        protected global::System.Web.UI.WebControls.TableCell TableCell4;
        protected global::System.Web.UI.WebControls.Label fetch;
        protected global::System.Web.UI.WebControls.TableCell TableCell1;
        protected global::System.Web.UI.WebControls.DropDownList ddlWebApp;
        protected global::AjaxControlToolkit.CascadingDropDown CascadingDropDown1;
        protected global::System.Web.UI.WebControls.TableCell TableCell2;
        protected global::System.Web.UI.WebControls.DropDownList ddlSiteCol;
        protected global::AjaxControlToolkit.CascadingDropDown CascadingDropDown2;
        protected global::System.Web.UI.WebControls.TableCell TableCell3;
        protected global::System.Web.UI.WebControls.DropDownList ddlWeb;
        protected global::AjaxControlToolkit.CascadingDropDown CascadingDropDown3;
        protected global::System.Web.UI.WebControls.TableCell TableCell8;
        protected global::System.Web.UI.UpdatePanel UpdatePanel7;
        protected global::System.Web.UI.UserControl ToolBarButton1;
        protected global::System.Web.UI.WebControls.TableCell TableCell5;
        protected global::System.Web.UI.WebControls.Image Image1;
        protected global::System.Web.UI.WebControls.TableCell TableCell7;
        protected global::System.Web.UI.UpdatePanel UpdatePanel3;
        protected global::System.Web.UI.UserControl WFFilterButton;
        protected global::System.Web.UI.WebControls.TableCell TableCell6;
        protected global::System.Web.UI.UpdatePanel UpdatePanel2;
        protected global::System.Web.UI.UserControl CustomizationButton;
        protected global::System.Web.UI.WebControls.LinkButton stopButton;
        protected global::System.Web.UI.UpdatePanel UpdatePanel1;
        protected global::DevExpress.Web.ASPxGridView.ASPxGridView grid;
        protected global::DevExpress.Web.ASPxMenu.ASPxPopupMenu menu;
        protected global::System.Web.UI.WebControls.Button UpdateButton;
        protected global::System.Web.UI.WebControls.Button HiddenRefreshButton;
        /// <summary>
        /// sborActiveFlag and sborFlag hold bool.ToString() text ("True"/"False"): InitSbor sets
        /// them to False/True and the finally block of Action sets them back to True/False.
        /// </summary>
        protected global::System.Web.UI.WebControls.HiddenField sborActiveFlag;
        /// <summary>
        /// Must hold Guid text: Action and templateCol_Progress parse it with new Guid, which
        /// throws on any other format.
        /// </summary>
        protected global::System.Web.UI.WebControls.HiddenField sborId;
        protected global::System.Web.UI.WebControls.HiddenField sborFlag;
        protected global::System.Web.UI.WebControls.Button HiddenHardRefreshButton;
        protected global::Microsoft.SharePoint.WebControls.EncodedLiteral EncodedLiteral2;
        protected global::Microsoft.SharePoint.WebControls.EncodedLiteral EncodedLiteral1;

        #region Public Methods

        /// <summary>
        /// Runs on every request, so handlers and dynamic toolbar buttons are attached again each
        /// time; the grid setup and scan preparation run only on the first request.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // 86400 seconds is 24 hours, so a long farm scan started from an async postback isn't
            // cut off by the ScriptManager timeout.
            ScriptManager.GetCurrent(this.Page).AsyncPostBackTimeout = 86400;
            this.UpdatePanel1.PreRender += this.UpdatePanel1_PreRender;

            // Dynamically loaded controls are not kept between postbacks, so one toolbar button
            // per Globals.pages entry is rebuilt on each load.
            foreach (Globals.CustomPage page in Globals.pages)
            {
                ToolBarButton item = (ToolBarButton)Page.LoadControl("~/_controltemplates/ToolBarButton.ascx");
                item.Text = page.Name;
                item.ImageUrl = page.ImageURL;
                item.ToolTip = page.Name;
                
                string ourl = page.URL;

                // Only the settings page gets a Source parameter, the encoded current URL, e.g.
                // "/_admin/HarePoint/wfmsetting.aspx?Source=http%3a%2f%2f..."; any other page URL
                // is used as given.
                if (ourl == "/_admin/HarePoint/wfmsetting.aspx") ourl += string.Format("?Source={0}", Server.UrlEncode(Page.Request.Url.ToString()));

                item.NavigateUrl = ourl;

                ((ToolBar)actionBar).RightButtons.Controls.Add(item);
            }

            // These grid handlers are attached in code, so they must be attached on every load for
            // postback and callback events to reach them.
            this.grid.CustomColumnDisplayText += grid_CustomColumnDisplayTextMy;

            this.grid.HeaderFilterFillItems += this.grid_HeaderFilterFillItems;
            this.grid.CustomButtonCallback += this.grid_CustomButtonCallback;

            this.grid.HtmlCommandCellPrepared += this.grid_HtmlCommandCellPrepared;
            this.grid.CommandButtonInitialize += this.grid_CommandButtonInitialize;

            // Response.Redirect(string) ends the response, so when the "Welcome" property is true
            // nothing below runs. This statement is outside the try block.
            if ((bool)SPAdministrationWebApplication.Local.Properties["Welcome"])
            {
                Page.Response.Redirect("/_admin/HarePoint/WFMLogManager.aspx");
            }

            PropertyCollectionConst prop;
            try
            {
                // First-request setup: cookies are read before InitGroupControl, so the restored
                // group toggle and scope selections are in place when the grouping dialog is
                // filled.
                if (!this.IsPostBack)
			    {
                    ReadCookies();

                    // Group rows show a row count taken from the Name field.
                    this.grid.GroupSummary.Add(new ASPxSummaryItem { FieldName = "Name", SummaryType = DevExpress.Data.SummaryItemType.Count });

                    this.grid.SettingsBehavior.AllowSort = true;
                    this.grid.Settings.ShowColumnHeaders = true;
                    this.grid.Settings.ShowGroupButtons = true;
                    this.grid.Settings.ShowGroupedColumns = false;
                    this.grid.Settings.ShowFooter = false;

                    this.grid.SettingsCustomizationWindow.Enabled = true;
                    this.grid.Settings.EnableFilterControlPopupMenuScrolling = true;

                    // The license check decides whether InitSbor prepares the scan state;
                    // unlicensed installs get a configured but empty grid.
                    prop = new PropertyCollectionConst().GetSaveProperty();
                    this.grid.SettingsPager.PageSize = Globals.CountPageWorkflows;
                    this.grid.SettingsPager.RenderMode = DevExpress.Web.ASPxClasses.ControlRenderMode.Lightweight;
                    this.grid.SettingsPager.Summary.Visible = false;
                    this.grid.SettingsBehavior.AllowDragDrop = true;

                    // The grid's own cookies store filter, grouping and sorting, separately from
                    // the page cookies written by SaveCookies.
                    this.grid.SettingsCookies.Enabled = true;
                    this.grid.SettingsCookies.StoreFiltering = true;
                    this.grid.SettingsCookies.StoreGroupingAndSorting = true;
                    this.grid.FilterEnabled = true;
                    this.grid.Settings.ShowHeaderFilterButton = true;

                    if (prop.Licensing.Licensed) InitSbor();
                }

                // On postbacks this rebinds the grid to the last scan's data from ViewState. On
                // the first request "bd" is empty, so the grid has no data source yet.
                PreBindInit();
                grid.DataBind();

                ChangeStyles();

                // Run only on the first request, because rebinding the level lists would overwrite
                // what the user picked.
                if (!IsPostBack) InitGroupControl();

                    // The flag is written by Action, which runs as a postback event after
                    // Page_Load, so the warning appears on the request after the scan. The "is
                    // bool" test yields false while the key is missing.
                    var limitExceedFlag = (this.ViewState["limitExceedFlag"] is bool) ? (bool)this.ViewState["limitExceedFlag"] : false;

                    if (limitExceedFlag == true) 
                        this.limitExceed.AddStatus("Warning", string.Format("Limit in {0} was exceed", Globals.MaxRecordWorkflows), SPPageStatusColor.Red);
            }
            catch (Exception ex)
            {
                // Any failure in setup or binding is logged and swallowed, and the page still
                // renders.
                LoggingService.LogError("Error", ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Item values are the enum member names, which SaveCookies and Action turn back into
        /// WFMWorkflowTemplateType with Enum.Parse.
        /// </summary>
        protected void filterWFTTypes_Init(object sender, EventArgs e)
        {
            ((DropDownList)sender).DataSource = Enum.GetNames(typeof(WFMWorkflowTemplateType));
            ((DropDownList)sender).DataBind();
        }

        /// <summary>
        /// Rewrites the filter cookie on every render, which also pushes its five-day expiry
        /// forward.
        /// </summary>
        protected void Page_PreRender(object sender, EventArgs e)
        {
            SaveCookies();
        }

        /// <summary>
        /// Fills the three grouping-level lists with "None" plus the caption of each column shown
        /// in the customization form. UpdatePanel1_PreRender later uses the chosen caption as the
        /// key into grid.Columns.
        /// </summary>
        private void InitGroupControl()
        {
            ListItemCollection list = new ListItemCollection();

            list.Add("None");

            foreach (GridViewColumn column in this.grid.Columns)
            {
                if (column.ShowInCustomizationForm == true) list.Add(column.Caption);
            }

            this.ddlLevel1.DataSource = this.ddlLevel2.DataSource = this.ddlLevel3.DataSource = list;
            this.ddlLevel1.DataBind();
            this.ddlLevel2.DataBind();
            this.ddlLevel3.DataBind();

            // Runs after the lists are bound, so the cookie values are matched against the
            // captions just listed.
            ReadCookiesGroup();

            UpTable.Update();
        }

        /// <summary>
        /// Reverses PreBindSave: it rebuilds the DataSet from ViewState and binds "Main" to the
        /// grid and the lookup tables to the combo-box columns. Both methods must keep the same
        /// column-to-table pairs.
        /// </summary>
        private void PreBindInit()
        {
            if (this.ViewState["bd"] != null)
            {
                var ds = RestoreData(this.ViewState["bd"]);

                this.grid.DataSource = ds.Tables["Main"];
                ((GridViewDataComboBoxColumn)this.grid.Columns["Id"]).PropertiesComboBox.DataSource = ds.Tables["Ids"];
                ((GridViewDataComboBoxColumn)this.grid.Columns["WebApp"]).PropertiesComboBox.DataSource = ds.Tables["WebApps"];
                ((GridViewDataComboBoxColumn)this.grid.Columns["SiteCol"]).PropertiesComboBox.DataSource = ds.Tables["SiteCols"];
                ((GridViewDataComboBoxColumn)this.grid.Columns["Web"]).PropertiesComboBox.DataSource = ds.Tables["Webs"];
                ((GridViewDataComboBoxColumn)this.grid.Columns["List"]).PropertiesComboBox.DataSource = ds.Tables["Lists"];
                ((GridViewDataComboBoxColumn)this.grid.Columns["Name"]).PropertiesComboBox.DataSource = ds.Tables["Names"];

                ((GridViewDataComboBoxColumn)this.grid.Columns["Author"]).PropertiesComboBox.DataSource = ds.Tables["Authors"];
                ((GridViewDataComboBoxColumn)this.grid.Columns["ModifiedUser"]).PropertiesComboBox.DataSource = ds.Tables["ModifiedUsers"];
                ((GridViewDataComboBoxColumn)this.grid.Columns["IsPublish"]).PropertiesComboBox.DataSource = ds.Tables["IsPublishs"];
                ((GridViewDataComboBoxColumn)this.grid.Columns["Type"]).PropertiesComboBox.DataSource = ds.Tables["Types"];
            }
        }

        protected void selectCheck_CheckedChanged(object sender, EventArgs e)
        {
        }
        protected void SelectAllChange(bool check)
        {
        }

        private void grid_CommandButtonInitialize(object sender, ASPxGridViewCommandButtonEventArgs e)
        {
        }

        private void grid_HtmlCommandCellPrepared(object sender, ASPxGridViewTableCommandCellEventArgs e)
        {
        }

        /// <summary>
        /// Appends each list in dicAdd to the list under the same key in dic and returns dic,
        /// changed in place. dicAdd must hold every key of dic, or the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<WorkflowAssociationType, List<SPWorkflowAssociation>> Add(Dictionary<WorkflowAssociationType, List<SPWorkflowAssociation>> dic, Dictionary<WorkflowAssociationType, List<SPWorkflowAssociation>> dicAdd)
        {
            foreach (WorkflowAssociationType key in dic.Keys)
            {
                dic[key].AddRange(dicAdd[key]);
            }

            return dic;
        }

        /// <summary>
        /// Applies SharePoint list-view CSS classes so the grid matches native list pages.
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
        /// Writes the filter cookie, as Page_PreRender does.
        /// </summary>
        private void grid_PreRender(object sender, EventArgs e)
        {
            SaveCookies();
        }
        /// <summary>
        /// While the group toggle is on, groups the grid by the up to three chosen columns in level
        /// order. The GetGroupedColumns test skips a column that is already grouped, so the same
        /// caption in two levels, or a repeated render, groups it only once.
        /// </summary>
        protected void UpdatePanel1_PreRender(object sender, EventArgs e)
        {
            if (((ToolBarButton)groupButton).ToggleOn == true)
            {
                if (ddlLevel1.SelectedValue != "None" && !this.grid.GetGroupedColumns().Contains((GridViewDataColumn)this.grid.Columns[ddlLevel1.SelectedValue])) ((GridViewDataColumn)this.grid.Columns[ddlLevel1.SelectedValue]).GroupBy();
                if (ddlLevel2.SelectedValue != "None" && !this.grid.GetGroupedColumns().Contains((GridViewDataColumn)this.grid.Columns[ddlLevel2.SelectedValue])) ((GridViewDataColumn)this.grid.Columns[ddlLevel2.SelectedValue]).GroupBy();
                if (ddlLevel3.SelectedValue != "None" && !this.grid.GetGroupedColumns().Contains((GridViewDataColumn)this.grid.Columns[ddlLevel3.SelectedValue])) ((GridViewDataColumn)this.grid.Columns[ddlLevel3.SelectedValue]).GroupBy();

                // Sends the regrouped grid to the client in the partial postback.
                UpdatePanel1.Update();
            }
        }

        private void grid_HeaderFilterFillItems(object sender, ASPxGridViewHeaderFilterEventArgs e)
        {
            if (e.Column.FieldName == "AssociationCount")
            {
                PrepareAssociationCountFillItems(e);
            }
        }


        /// <summary>
        /// Replaces the default distinct-value header filter for AssociationCount with bucket
        /// criteria built from CriteriaOperator strings. For example, a count of 3 matches
        /// "NotZero" and "2-5" (&gt;1 And &lt;=5); 10 matches "6-10"; 11 matches "&gt;10".
        /// "NotZero" overlaps every other bucket.
        /// </summary>
        private void PrepareAssociationCountFillItems(ASPxGridViewHeaderFilterEventArgs e)
        {
            e.Values.Clear();

            // Keeps the "show all" entry at the top after the default values are cleared.
            e.AddShowAll();           

            var e1 = new OperandProperty("AssociationCount") != 0;
            e.AddValue("NotZero", string.Empty, e1.ToString());

            var e11 = new OperandProperty("AssociationCount") == 1;
            e.AddValue("1", string.Empty, e11.ToString());

            var e2 = new OperandProperty("AssociationCount") > 1;
            var e22 = new OperandProperty("AssociationCount") <= 5;
            e.AddValue("2-5", string.Empty, e2.ToString() + " And " + e22.ToString());

            var e3 = new OperandProperty("AssociationCount") > 5;
            var e33 = new OperandProperty("AssociationCount") <= 10;
            e.AddValue("6-10", string.Empty, e3.ToString() + " And " + e33.ToString());

            var e4 = new OperandProperty("AssociationCount") > 10;
            e.AddValue(">10", string.Empty, e4.ToString());
        }

        private void PrepareDurationFillItems(ASPxGridViewHeaderFilterEventArgs e)
        {
        }

        private void PrepareDateTimeFillItems(ASPxGridViewHeaderFilterEventArgs e)
        {
        }


        protected void grid_CustomColumnDisplayTextMy(object sender, ASPxGridViewColumnDisplayTextEventArgs e)
        {
            // Formats both date columns with DateTime.ToString(), so the current thread culture
            // sets the pattern.
            if (e.Column.FieldName == "Created") e.DisplayText = ((DateTime)e.Value).ToString();
            if (e.Column.FieldName == "Modified") e.DisplayText = ((DateTime)e.Value).ToString();
        }

        /// <summary>
        /// Runs the scan and then refreshes the grid's update panel so the new rows reach the
        /// client.
        /// </summary>
        protected void b_Click(object sender, EventArgs e)
        {
            Action();
            UpdatePanel1.Update();
        }

        /// <summary>
        /// Scans the farm for workflow templates within the chosen scope and binds the result. An
        /// empty scope value means "all" at that level. Errors are logged and the scan-state flags
        /// are reset in finally.
        /// </summary>
        private void Action()
        {
            try
            {
                var prop = new PropertyCollectionConst().GetSaveProperty();
                DataSet ds;
                if (prop.Licensing.Licensed)
                {
                    SPWebApplicationCollection webApps = SPFarm.Local.Services.GetValue<SPWebService>().WebApplications;
                    SPWebApplication CA = SPAdministrationWebApplication.Local;

                    // Only the text before the first ':' of each cascading selection is kept, e.g.
                    // "X:::Y" gives "X", and that is compared with Guid strings below; an empty
                    // selection stays empty.
                    var wa = CascadingDropDown1.SelectedValue.Split(new char[] { ':' }).First();
                    var sc = CascadingDropDown2.SelectedValue.Split(new char[] { ':' }).First();
                    var w = CascadingDropDown3.SelectedValue.Split(new char[] { ':' }).First();

                    // The template type comes from the filter dropdown, and
                    // Globals.MaxRecordWorkflows caps how many records the collection takes, as
                    // reported later by LimitExceed.
                    var templateCol = new WFMWorkflowTemplateCollection((WFMWorkflowTemplateType)Enum.Parse(typeof(WFMWorkflowTemplateType), this.filterWFTTypes.SelectedValue), Globals.MaxRecordWorkflows);

                    // Sets up the progress slot for this scan's Guid before the Progress handler
                    // is attached and fires.
                    PropertyReaderWriter.Create(new Guid(sborId.Value));

                    templateCol.Progress += new EventHandler(templateCol_Progress);

                    // The loops run under the application pool identity, so site collections and
                    // webs the current user cannot open are still read.
                    SPSecurity.RunWithElevatedPrivileges(() =>
                    {
                        foreach (SPWebApplication wap in webApps)
                        {
                            if (!string.IsNullOrEmpty(wa)) 
                                if (wa != wap.Id.ToString()) continue;

                            foreach (SPSite siteCol in wap.Sites)
                            {
                                // Each SPSite from wap.Sites is disposed by the using block,
                                // whether or not it passes the site filter.
                                using (siteCol)
                                {
                                    if (string.IsNullOrEmpty(sc) || sc == siteCol.ID.ToString())
                                    {
                                        // For each matching site: global and feature templates
                                        // first, then per-web templates, then association counts
                                        // once all its webs are done.
                                        templateCol.FillGlobalTemplateWithSite(siteCol);
                                        templateCol.FillFeatureTemplateWithSite(siteCol);

                                        foreach (SPWeb web in siteCol.AllWebs)
                                        {
                                            using (web)
                                            {
                                                if (string.IsNullOrEmpty(w) || w == web.ID.ToString())
                                                    templateCol.FillTemplateWithWeb(web);
                                            }
                                        }

                                        templateCol.FillAssociationCountWithSite(siteCol);
                                    }
                                }
                            }
                        }

                        // The Central Administration web application is scanned the same way, here
                        // with explicit Dispose calls for skipped and finished objects.
                        if (string.IsNullOrEmpty(wa) || wa == CA.Id.ToString())
                        {
                            foreach (SPSite siteCol in CA.Sites)
                            {
                              if (!string.IsNullOrEmpty(sc)) 
                                if(sc != siteCol.ID.ToString()) { siteCol.Dispose(); continue; }

                                templateCol.FillGlobalTemplateWithSite(siteCol);
                                templateCol.FillFeatureTemplateWithSite(siteCol);

                                foreach (SPWeb web in siteCol.AllWebs)
                                {
                                    if (!string.IsNullOrEmpty(w)) 
                                        if (w != web.ID.ToString()) { web.Dispose(); continue; }

                                    templateCol.FillTemplateWithWeb(web);
                                    web.Dispose();
                                }

                                templateCol.FillAssociationCountWithSite(siteCol);
                                siteCol.Dispose();
                            }
                        }

                    });

                    // Keeps the cap flag for Page_Load, which shows the warning on the next
                    // request.
                    this.ViewState["limitExceedFlag"] = templateCol.LimitExceed;

                    // The DataSet is stored in ViewState and bound now, so later postbacks can
                    // rebind it through PreBindInit.
                    ds = templateCol.GetDataSet();
                    PreBindSave(ds);
                    grid.DataBind();
                }

            }
            catch (Exception exp)
            {
                while (exp.InnerException != null) exp = exp.InnerException;
                LoggingService.LogError("Error", exp.Message, exp.StackTrace);
            }
            finally
            {
                // Runs on success, failure and the unlicensed path alike, so the scan-state fields
                // always leave this method as sborFlag False and sborActiveFlag True.
                sborFlag.Value = false.ToString();
                sborActiveFlag.Value = true.ToString();
               
            }
        }

        /// <summary>
        /// Called by the collection during the scan: it stores the running record count under the
        /// scan's Guid and sets Stop on the collection once a stop has been recorded for that Guid.
        /// </summary>
        void templateCol_Progress(object sender, EventArgs e)
        {
            PropertyReaderWriter.SetValue(new Guid(sborId.Value), ((WFMWorkflowTemplateCollection)sender).Count);

            if (PropertyReaderWriter.GetStop(new Guid(sborId.Value))) ((WFMWorkflowTemplateCollection)sender).Stop = true;
        }


        /// <summary>
        /// Hides the grid and marks a scan as pending. hhrb_Click makes the grid visible again.
        /// </summary>
        private void InitSbor()
        {
            sborActiveFlag.Value = false.ToString();
            grid.Visible = false;
            sborFlag.Value = true.ToString();

            UpdatePanel1.Update();
        }

        /// <summary>
        /// Serializes the DataSet into ViewState["bd"] first, then binds the same tables as
        /// PreBindInit. The table names must match the schema from
        /// WFMWorkflowTemplateCollection.CreateDataBase.
        /// </summary>
        private void PreBindSave(DataSet ds)
        {
            ViewState["bd"] = SaveData(ds);

            this.grid.DataSource = ds.Tables["Main"];
            ((GridViewDataComboBoxColumn)this.grid.Columns["Id"]).PropertiesComboBox.DataSource = ds.Tables["Ids"];
            ((GridViewDataComboBoxColumn)this.grid.Columns["WebApp"]).PropertiesComboBox.DataSource = ds.Tables["WebApps"];
            ((GridViewDataComboBoxColumn)this.grid.Columns["SiteCol"]).PropertiesComboBox.DataSource = ds.Tables["SiteCols"];
            ((GridViewDataComboBoxColumn)this.grid.Columns["Web"]).PropertiesComboBox.DataSource = ds.Tables["Webs"];
            ((GridViewDataComboBoxColumn)this.grid.Columns["List"]).PropertiesComboBox.DataSource = ds.Tables["Lists"];
            ((GridViewDataComboBoxColumn)this.grid.Columns["Name"]).PropertiesComboBox.DataSource = ds.Tables["Names"];

            ((GridViewDataComboBoxColumn)this.grid.Columns["Author"]).PropertiesComboBox.DataSource = ds.Tables["Authors"];
            ((GridViewDataComboBoxColumn)this.grid.Columns["ModifiedUser"]).PropertiesComboBox.DataSource = ds.Tables["ModifiedUsers"];
            ((GridViewDataComboBoxColumn)this.grid.Columns["Type"]).PropertiesComboBox.DataSource = ds.Tables["Types"];
            ((GridViewDataComboBoxColumn)this.grid.Columns["IsPublish"]).PropertiesComboBox.DataSource = ds.Tables["IsPublishs"];

        }


        /// <summary>
        /// Collects a web's workflow associations into four buckets: list, list content type, web
        /// and web content type. With list left null, no list is skipped and the web-level branch
        /// depends only on the web filter.
        /// </summary>
        private Dictionary<WorkflowAssociationType, List<SPWorkflowAssociation>> AddWFWithWeb(SPWeb thisWeb)
        {
                    var prop = new PropertyCollection().GetSaveProperty();

                    String list = null;

                    var w = CascadingDropDown3.SelectedValue.Split(new char[] { ':' }).First();

            Dictionary<WorkflowAssociationType, List<SPWorkflowAssociation>> dlwf= new Dictionary<WorkflowAssociationType,List<SPWorkflowAssociation>>();
                    dlwf.Add(WorkflowAssociationType.List, new List<SPWorkflowAssociation>());
                    dlwf.Add(WorkflowAssociationType.ListContent, new List<SPWorkflowAssociation>());
                    dlwf.Add(WorkflowAssociationType.Web, new List<SPWorkflowAssociation>());
                    dlwf.Add(WorkflowAssociationType.WebContent, new List<SPWorkflowAssociation>());

                    SPSecurity.RunWithElevatedPrivileges(() =>
                    {
                            foreach (SPList thisList in thisWeb.Lists)
                            {
                                if (!string.IsNullOrEmpty(list)) 
                                    if (list != thisList.ID.ToString()) continue;

                                foreach (SPWorkflowAssociation wfa in thisList.WorkflowAssociations)
                           {
                               dlwf[WorkflowAssociationType.List].Add(wfa);
                                }

                               // Errors while reading a list's content types are swallowed, so one
                               // list cannot stop collection for the rest.
                               try
                               {
                                   foreach (SPContentType cType in thisList.ContentTypes)
                                   { 
                                       foreach (SPWorkflowAssociation wfa in cType.WorkflowAssociations)
                                    {
                                           // The Contains test keeps an association out of the
                                           // bucket twice when several content types return an
                                           // equal one.
                                           if (!dlwf[WorkflowAssociationType.ListContent].Contains(wfa)) dlwf[WorkflowAssociationType.ListContent].Add(wfa);
                                    }

                                   }
                               }
                               catch { }
                    }

                           // Web-level associations are added only when the web filter is empty or
                           // names this web.
                           if (string.IsNullOrEmpty(w) || w == thisWeb.ID.ToString())
                           {
                               if (string.IsNullOrEmpty(list))
                               {
                                   foreach (SPWorkflowAssociation wfa in thisWeb.WorkflowAssociations) { dlwf[WorkflowAssociationType.Web].Add(wfa); }

                                   foreach (SPContentType cType in thisWeb.ContentTypes)
                                   {
                                       foreach (SPWorkflowAssociation wfa in cType.WorkflowAssociations)
                                    {
                                           try
                                           {
                                               if (!dlwf[WorkflowAssociationType.WebContent].Contains(wfa)) dlwf[WorkflowAssociationType.WebContent].Add(wfa);
                                           }
                                           catch { }
                                       }
                                   }
                               }
                    }

                    });

            return dlwf;
        }

        /// <summary>
        /// Restores scope selections, group toggle and template type from the filter cookie.
        /// TryParse leaves the controls unchanged when a value is missing or malformed. For
        /// example, filterValue "2" selects the name of the enum member whose value is 2.
        /// </summary>
        private void ReadCookies()
        {
            HttpCookie cookie = (Request.Cookies["userFiltersAsscoiation"]);

            if (cookie != null)
            {
                CascadingDropDown1.SelectedValue = cookie["ddlWebApp"];
                CascadingDropDown2.SelectedValue = cookie["ddlSiteCol"];
                CascadingDropDown3.SelectedValue = cookie["ddlWeb"];

                bool ttt;
                if (bool.TryParse(cookie["groupEnable"], out ttt))
                {
                    ((ToolBarButton)groupButton).ToggleOn = ttt;
                }

                int c;
                if (int.TryParse(cookie["filterValue"], out c))
                {
                    filterWFTTypes.SelectedValue = ((WFMWorkflowTemplateType)c).ToString();
                }
            }


        }

        /// <summary>
        /// Restores the three grouping levels. It is called after the level lists are bound, so the
        /// stored captions can be matched.
        /// </summary>
        private void ReadCookiesGroup()
        {
            HttpCookie cookie = (Request.Cookies["userGroupAsscoiation"]);

            if (cookie != null)
            {
                ddlLevel1.SelectedValue = cookie["ddlLevel1"];
                ddlLevel2.SelectedValue = cookie["ddlLevel2"];
                ddlLevel3.SelectedValue = cookie["ddlLevel3"];
            }


        }

        /// <summary>
        /// Saves the template type as its integer value, e.g. the member with value 2 is written as
        /// "2", which ReadCookies casts back. The cookie lasts five days from the last render.
        /// </summary>
        void SaveCookies()
        {
            HttpCookie cookie = new HttpCookie("userFiltersAsscoiation");
            cookie["ddlWebApp"] = CascadingDropDown1.SelectedValue;
            cookie["ddlSiteCol"] = CascadingDropDown2.SelectedValue;
            cookie["ddlWeb"] = CascadingDropDown3.SelectedValue;
            cookie["groupEnable"] = ((ToolBarButton)groupButton).ToggleOn.ToString();
            cookie["filterValue"] = ((int)(WFMWorkflowTemplateType)Enum.Parse(typeof(WFMWorkflowTemplateType), filterWFTTypes.SelectedValue)).ToString();
            cookie.Expires = DateTime.Now.AddDays(5);
            Context.Response.Cookies.Add(cookie);
        }

        /// <summary>
        /// Written from both OkB_Click and CancelB_Click, so the level choices persist even when
        /// grouping is cancelled.
        /// </summary>
        void SaveCookiesGroup()
        {
            HttpCookie cookie = new HttpCookie("userGroupAsscoiation");
            cookie["ddlLevel1"] = ddlLevel1.SelectedValue;
            cookie["ddlLevel2"] = ddlLevel2.SelectedValue;
            cookie["ddlLevel3"] = ddlLevel3.SelectedValue;

            cookie.Expires = DateTime.Now.AddDays(5);
            Context.Response.Cookies.Add(cookie);
        }
        /// <summary>
        /// Writes the DataSet as XML without its schema. RestoreData supplies the schema again from
        /// CreateDataBase.
        /// </summary>
        private string SaveData(DataSet ds)
        {
            var sb = new System.Text.StringBuilder();
            using (var xw = System.Xml.XmlWriter.Create(sb))
            {
                ds.WriteXml(xw);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reads into the schema from CreateDataBase so columns keep their types; reading
        /// schema-less XML into an empty DataSet would infer string columns.
        /// </summary>
        private DataSet RestoreData(object obj)
        {
            string str = (string)obj;
            using (var xr = XmlReader.Create(new System.IO.StringReader(str.ToString())))
            {
                var ds = WFMWorkflowTemplateCollection.CreateDataBase();
                ds.ReadXml(xr);

                return ds;
            }
        }

        /// <summary>
        /// Opens the grid's filter builder dialog.
        /// </summary>
        protected void FilterButton_Click(object sender, EventArgs e)
        {
            grid.ShowFilterControl();
        }


        protected void CustomizationButton_Click(object sender, EventArgs e)
        {
        }

        protected void CancelWFButton_Click(object sender, EventArgs e)
        {

        }

        private void grid_CustomButtonCallback(object sender, ASPxGridViewCustomButtonCallbackEventArgs e)
        {
        }
        private void UpdateRow(SPWorkflow wf, ref DataSet ds)
        {
        }
        /// <summary>
        /// With grouping off, opens the grouping dialog. With grouping on, ungroups every grouped
        /// column and turns the toggle off, refreshing the grid and toggle panels.
        /// </summary>
        protected void groupButton_Click(object sender, EventArgs e)
        {
            if (((ToolBarButton)groupButton).ToggleOn == false)
            {
                ModalPopupExtender.Show();
            }
            else
            {
                foreach (GridViewDataColumn item in this.grid.GetGroupedColumns())
                {
                    item.UnGroup();
                }

                UpdatePanel1.Update();


                ((ToolBarButton)groupButton).ToggleOn = false;
                UpdatePanel6.Update();
            }
        }
        /// <summary>
        /// Turns grouping on when any level is not "None"; the grouping itself is applied later in
        /// this request by UpdatePanel1_PreRender, which reads the toggle.
        /// </summary>
        protected void OkB_Click(object sender, EventArgs e)
        {
            bool isChecked = false;
            isChecked = isChecked || ddlLevel1.SelectedValue != "None" || ddlLevel2.SelectedValue != "None" || ddlLevel3.SelectedValue != "None";

            SaveCookiesGroup();

            ((ToolBarButton)groupButton).ToggleOn = isChecked;
            UpTable.Update();
            UpdatePanel1.Update();
            UpdatePanel6.Update();
            ModalPopupExtender.Hide();
        }
        /// <summary>
        /// Turns grouping off but still saves the current level choices to the group cookie before
        /// closing the dialog.
        /// </summary>
        protected void CancelB_Click(object sender, EventArgs e)
        {
            ((ToolBarButton)groupButton).ToggleOn = false;
            SaveCookiesGroup();
            UpTable.Update();
            UpdatePanel1.Update();
            UpdatePanel6.Update();
            ModalPopupExtender.Hide();
        }

        /// <summary>
        /// Puts the page back into the pending-scan state: grid hidden, sborFlag True.
        /// </summary>
        protected void buttonRefresh_Click(object sender, EventArgs e)
        {
            InitSbor();
        }
        /// <summary>
        /// Shows the grid that InitSbor hid.
        /// </summary>
        protected void hhrb_Click(object sender, EventArgs e)
        {
            grid.Visible = true;
        }
        protected void UpdateButton_Click(object sender, EventArgs e)
        {
        }
        #endregion
    }
}
