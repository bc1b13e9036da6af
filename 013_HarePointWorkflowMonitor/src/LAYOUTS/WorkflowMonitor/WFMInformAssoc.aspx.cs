/*
 * Shows one SharePoint workflow association, chosen by the query string, with its details, a grid
 * of its workflow instances, and controls to toggle auto-start on create or change and to set the
 * auto-cleanup days. Page_Load adds the toolbar buttons, then runs with elevated privileges to
 * open the site and web. It resolves the association collection through GetAssociations and keeps
 * the association and its collection in fields before filling the labels and the grid. The click
 * handlers change the kept association and call UpdateAssociation, which saves the values onto a
 * freshly loaded copy. After a successful save the handlers reload the page. On postback Page_Load
 * runs before the click handlers, so wfa is already set when they use it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using DevExpress.Web.ASPxGridView;
using DevExpress.XtraCharts;
using DevExpress.XtraCharts.Web;
using DevExpress.Data;
using DevExpress.XtraCharts.Native;
using System.ComponentModel;
using DevExpress.Utils;

namespace HarePoint.WorkflowMonitor.Layouts.WorkflowMonitor
{
    public class WFMInformAssoc : LayoutsPageBase
    {
        /// <summary>
        /// Association loaded in Page_Load. It is null when the query string has another shape or
        /// no association has the id, and then every click handler does nothing.
        /// </summary>
        private SPWorkflowAssociation wfa;
        /// <summary>
        /// Collection the association was read from; UpdateAssociation replaces it with the
        /// collection it saved through.
        /// </summary>
        private SPWorkflowAssociationCollection wfaCol;

        protected UserControl statusLicensingControl;
        protected UserControl actionBar;
        protected Label Label1;
        protected Label Label2;
        protected Label authorField;
        protected Label Label3;
        protected Label createdField;
        protected Label Label4;
        protected Label modifiedField;
        protected Label Label5;
        protected Label contentTypeField;
        protected Label Label6;
        protected Label wfTypeField;
        protected Label Label7;
        protected Label WAField;
        protected Label Label8;
        protected Label SCField;
        protected Label Label9;
        protected Label WField;
        protected Label Label10;
        protected Label LField;
        protected Label Label11;
        protected Label DescField;
        protected Label Label12;
        protected Label runInstField;
        protected Label Label17;
        protected Label linkTemplate;
        protected Label Label13;
        protected UpdatePanel UpdatePanel1;
        protected Label AutoCleanupValue;
        protected TextBox autoCleanupDays;
        protected LinkButton autoCleanupButton;
        protected RangeValidator RangeValidACD;
        protected RequiredFieldValidator RequiredFieldValidatorACD;
        protected Label startCreateLabel;
        protected Label StartCreateValue;
        protected LinkButton startCreateButton;
        protected Label startCreateError;
        protected Label startChangeLabel;
        protected Label StartChangeValue;
        protected LinkButton startChangeButton;
        protected Label startChangeError;
        protected Label actionsLabel;
        protected Label actionsField;
        protected Label Label15;
        protected UpdatePanel updatePanelGrid;
        protected ASPxGridView instGrid;
        protected EncodedLiteral EncodedLiteral2;
        protected EncodedLiteral EncodedLiteral1;

        /// <summary>
        /// Its two names are written as text into the State column, which InitInst groups the grid
        /// by.
        /// </summary>
        private enum MyState
        {
            Running,
            Complete
        }
        protected void Page_Load(object sender, EventArgs e)
        {
            // One toolbar button per custom page, loaded again on every request, postbacks
            // included, because controls added in code are not recreated by ASP.NET.
            foreach (Globals.CustomPage page in Globals.pages)
            {
                ToolBarButton TBB = (ToolBarButton)this.Page.LoadControl("~/_controltemplates/ToolBarButton.ascx");
                TBB.Text = page.Name;
                TBB.ImageUrl = page.ImageURL;
                TBB.ToolTip = page.Name;
                string url = page.URL;
                // Only the settings page gets a Source parameter holding the current URL, encoded
                // so that its own query string stays one value.
                if (url == "/_admin/HarePoint/wfmsetting.aspx")
                {
                    url = url + string.Format("?Source={0}", Server.UrlEncode(this.Page.Request.Url.ToString()));
                }
                TBB.NavigateUrl = url;
                ((ToolBar)this.actionBar).RightButtons.Controls.Add(TBB);
            }

           

            // The query string must have exactly these six keys in this order, because later code
            // reads the values by position (1 site, 2 web, 3 list, 4 content type, 5 type). Any
            // other shape leaves the page unfilled and wfa null.
            if (Request.QueryString.Count == 6
                && Request.QueryString.AllKeys[0] == "WorkflowAsscocID"
                && Request.QueryString.AllKeys[1] == "SiteColID"
                && Request.QueryString.AllKeys[2] == "WebID"
                && Request.QueryString.AllKeys[3] == "ListID"
                && Request.QueryString.AllKeys[4] == "Content"
                && Request.QueryString.AllKeys[5] == "WFType")
            {
                // SPSite and SPWeb are opened inside the elevated delegate and disposed by using,
                // so the objects read from them are only used before the block ends.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(new Guid(Request.QueryString[1])))
                    {
                        using (SPWeb web = site.OpenWeb(new Guid(Request.QueryString[2])))
                        {
                            // The type arrives as the enum's integer value; a value that is not a
                            // number makes Int32.Parse throw FormatException.
                            WorkflowAssociationType wat = (WorkflowAssociationType)Int32.Parse(Request.QueryString[5]);
                            SPList list;
                            wfaCol = GetAssociations(web, wat, out list);

                            // The null check below covers an id with no matching association.
                            wfa = wfaCol[new Guid(Request.QueryString[0])];

                            if (wfa != null)
                            {
                                this.autoCleanupButton.Visible = true;
                                FillInform(wfa);

                                // The display text handler is attached on every request, before
                                // binding, so dates and instance links are formatted on postbacks
                                // and grid callbacks as well.
                                this.instGrid.CustomColumnDisplayText += new ASPxGridViewColumnDisplayTextEventHandler(grid_CustomColumnDisplayTextMy);
                                // Grouping and pager settings are applied only on the first load
                                // of the page.
                                if (!IsPostBack)
                                {
                                    InitInst();
                                }
                                ChangeStyles();
                                // Instance data is rebuilt and rebound on every request.
                                FillInst(wfa, web, list);
                                EncodedLiteral2.Text = EncodedLiteral1.Text = wfa.Name;


                                // Auto-start values and buttons are made visible here only for
                                // list and list content type associations.
                                if (wat == WorkflowAssociationType.List || wat == WorkflowAssociationType.ListContent)
                                {
                                    StartChangeValue.Text = wfa.AutoStartChange.ToString();
                                    StartCreateValue.Text = wfa.AutoStartCreate.ToString();
                                    startChangeButton.Visible = startChangeLabel.Visible = startCreateButton.Visible = startCreateLabel.Visible = true;
                                }
                                AutoCleanupValue.Text = wfa.AutoCleanupDays.ToString();
                                // On postback the text box keeps what the user typed instead of
                                // being reset from the stored value.
                                if (!IsPostBack)
                                {
                                    autoCleanupDays.Text = wfa.AutoCleanupDays.ToString();
                                }
                            }
                            else
                            {
                                EncodedLiteral1.Text = EncodedLiteral2.Text = "Workflow association does not exist";
                            }
                        }
                    }

                });
            }
        }


        #region InitGrid
        private void InitInst()
        {
            // Grouping by State splits the rows into a Running group and a Complete group.
            instGrid.GroupBy(instGrid.Columns["State"]);
            instGrid.Settings.ShowFooter = false;
            instGrid.SettingsPager.PageSize = 25;
            instGrid.SettingsPager.RenderMode = DevExpress.Web.ASPxClasses.ControlRenderMode.PlainText;
            instGrid.SettingsPager.Summary.Visible = false;

            // Grouping and sorting are kept in cookies. Click sorting is off, so row order inside
            // groups comes from PrepareDT.
            instGrid.SettingsCookies.Enabled = true;
            instGrid.SettingsCookies.StoreGroupingAndSorting = true;
            instGrid.SettingsBehavior.AllowSort = false;
            instGrid.SettingsBehavior.AllowDragDrop = false;
            instGrid.EnableCallBacks = true;
        }
        private void FillInst(SPWorkflowAssociation wfa, SPWeb web, SPList list)
        {
            // Time zone from the saved settings; every time shown on this page is converted with
            // it.
            PropertyCollectionConst PCC = new PropertyCollectionConst().GetSaveProperty();
            SPTimeZone tZone = PCC.TimeZone;


            DataTable dt = CreateDT();
            // With a list, instances are read for this association on that list; without one, all
            // workflows of the web are enumerated. The Id check below keeps only this
            // association's instances in either case.
            SPWorkflowCollection wfs = list != null ? new SPWorkflowCollection(list, wfa.Id) : new SPWorkflowCollection(web);
            foreach (SPWorkflow wf in wfs)
            {
                if (wf.ParentAssociation.Id == wfa.Id)
                {
                    DataRow newRow = dt.NewRow();
                    
                    newRow.SetField("Id", wf.InstanceId);
                    newRow.SetField("Name", wf.ParentAssociation.Name);
                    newRow.SetField("Started", tZone.UTCToLocalTime(wf.Created));
                    newRow.SetField("Status", WebHelper.GetWorkflowStatusAsText(wf));
                    // State is decided by matching text on the internal state: any state whose
                    // name contains Running counts as running. Every other state counts as
                    // Complete and gets an Ended time taken from the workflow's last modification.
                    if (wf.InternalState.ToString().Contains("Running"))
                    {
                        newRow.SetField("State", MyState.Running.ToString());
                    }
                    else
                    {
                        newRow.SetField("State", MyState.Complete.ToString());
                        newRow.SetField("Ended", tZone.UTCToLocalTime(wf.Modified));
                    }
                    // Without a parent item, Item and ItemName stay empty.
                    if (wf.ParentItem != null)
                    {
                        newRow.SetField("Item", WebHelper.GetLinkItem(wf.ParentItem));
                        newRow.SetField("ItemName", wf.ParentItem.DisplayName);
                    }


                    dt.Rows.Add(newRow);
                }
            }
            instGrid.DataSource = PrepareDT(dt);
            instGrid.DataBind();
            
        }

        private DataView PrepareDT(DataTable dt)
        {
            DataView dataView = new DataView(dt);
            // Running rows have no Ended value, and empty values sort lowest, so with DESC they
            // come last. For example, rows ended at 12:00 and 10:00 show 12:00 first, and rows
            // with equal Ended values show the newest Started first.
            dataView.Sort = "Ended DESC, Started DESC";
            return dataView;

        }

        private DataTable CreateDT()
        {
            // Only Id, Started and Ended are typed. The other columns hold strings, and Item holds
            // whatever WebHelper.GetLinkItem returns.
            DataTable dataTable = new DataTable
            {
                Columns = { new DataColumn("Id", typeof(Guid)), 
                                       new DataColumn("Name"),
                                       new DataColumn("Started", typeof(DateTime)),
                                       new DataColumn("Ended", typeof(DateTime)),
                                       new DataColumn("Item"),
                                       new DataColumn("ItemName"),
                                       new DataColumn("Status"),
                                       new DataColumn("State")
                                   }
            };
            return dataTable;
        }

        private void ChangeStyles()
        {
            // SharePoint list view CSS classes, so the grid takes the look of native list views.
            instGrid.Styles.Table.CssClass = "ms-listviewtable";
            instGrid.Styles.Header.CssClass = "ms-vh2-nofilter ms-vh2-gridview";
            instGrid.Styles.Cell.CssClass = "ms-vb2";
            instGrid.Styles.AlternatingRow.CssClass =
            "ms-alternatingstrong";
            instGrid.Styles.GroupRow.CssClass = "ms-gb";
            instGrid.Styles.SelectedRow.CssClass = "s4-itm-selected";
        }

        protected void grid_CustomColumnDisplayTextMy(object sender, ASPxGridViewColumnDisplayTextEventArgs e)
        {
            if (e.Column.FieldName == "Started")
            {
                // Started is set for every row, so its value is a DateTime here. Ended is empty
                // for running rows, which is why its branch checks the type first.
                e.DisplayText = ((DateTime)e.Value).ToString();
            }
            if (e.Column.FieldName == "Ended" && e.Value is DateTime)
            {
                e.DisplayText = ((DateTime)e.Value).ToString();
            }
            if (e.Column.FieldName == "Name")
            {
                // The row's Id and the association's site and web ids build the link to the
                // instance details page. The name is HTML encoded either way, and without a
                // DataRowView it is shown with no link.
                DataRowView row = (sender as ASPxGridView).GetRow(e.VisibleRowIndex) as DataRowView;
                if (row != null)
                {
                    string template = @"<a href='/_admin/HarePoint/WFMInformWF.aspx{0}'> {1} </a>";
                    string query = string.Format("?WorkflowInstanceID={0}&SiteColID={1}&WebID={2}",
                                            row.Row.Field<Guid>("Id").ToString(),
                                            wfa.SiteId.ToString(),
                                            wfa.WebId.ToString());
                    e.DisplayText = String.Format(template, query, SPHttpUtility.HtmlEncode(((object)e.Value).ToString()));
                }
                else
                {
                    e.DisplayText = SPHttpUtility.HtmlEncode(((object)e.Value).ToString());
                }
            }
        }

        #endregion

        private void  FillInform(SPWorkflowAssociation wfa)
        {

            PropertyCollectionConst PCC = new PropertyCollectionConst().GetSaveProperty();
            SPTimeZone tZone = PCC.TimeZone;

            // Any exception from the user lookup is swallowed, and the author then shows as
            // Unknown.
            string authorValue = "Unknown";
            try
            {
                authorValue = wfa.ParentWeb.SiteUsers.GetByID(wfa.Author).Name;
            }
            catch { }
            authorField.Text = SPHttpUtility.HtmlEncode(authorValue);

            // Kind is forced to Utc so the values are converted as UTC whatever Kind they arrive
            // with.
            createdField.Text = tZone.UTCToLocalTime(DateTime.SpecifyKind(wfa.Created, DateTimeKind.Utc)).ToString();
            modifiedField.Text = tZone.UTCToLocalTime(DateTime.SpecifyKind(wfa.Modified, DateTimeKind.Utc)).ToString();
            runInstField.Text = wfa.RunningInstances.ToString();
            contentTypeField.Text = wfa.ParentContentType != null ? SPHttpUtility.HtmlEncode(wfa.ParentContentType.Name) : "";



            WAField.Text = SPHttpUtility.HtmlEncode(wfa.ParentWeb.Site.WebApplication.DisplayName);
            SCField.Text = SPHttpUtility.HtmlEncode((wfa.ParentWeb.Site.Url).Replace("http://", string.Empty));
            WField.Text = string.Format("<a href='{0}'> {1} </a>", SPHttpUtility.HtmlEncode(wfa.ParentWeb.Url), SPHttpUtility.HtmlEncode(wfa.ParentWeb.Title));
            LField.Text = wfa.ParentList != null ? string.Format("<a href='{0}'> {1} </a>",
                SPHttpUtility.HtmlEncode(wfa.ParentSite.Url + wfa.ParentList.DefaultViewUrl), SPHttpUtility.HtmlEncode(wfa.ParentList.Title)) : "";
            DescField.Text = SPHttpUtility.HtmlEncode(wfa.Description);
            // The type label comes from the query string value, not from the association itself.
            wfTypeField.Text = ((WorkflowAssociationType)Int32.Parse(Request.QueryString[5])).ToString();

            // When IsSiteTemplate is true for the base template, the link passes Guid.Empty as
            // WebID instead of the association's web id.
            linkTemplate.Text = string.Format("<a href='/_admin/HarePoint/WFMInformTemplate.aspx"+
                    "?WorkflowTempID={0}"+
                    "&SiteColID={1}"+
                    "&WebID={2}'> {3} </a>", 
                wfa.BaseId.ToString(),
                wfa.SiteId.ToString(),
                WebHelper.IsSiteTemplate(wfa.BaseTemplate) ? Guid.Empty.ToString() : wfa.WebId.ToString(),                
                SPHttpUtility.HtmlEncode(wfa.BaseTemplate.Name));

            string showActions;
            // The action label and field are visible only when TryGetActionsString returns true;
            // the text is assigned either way.
            actionsLabel.Visible = actionsField.Visible = WFMActivity.TryGetActionsString(wfa, out showActions);
            actionsField.Text = showActions;
        }

        /// <summary>
        /// The workflow associations of the page's list, list content type, web or web content type; the list, if any.
        /// </summary>
        private SPWorkflowAssociationCollection GetAssociations(SPWeb web, WorkflowAssociationType wat, out SPList list)
        {
            // For web and web content type associations, list stays null, which makes FillInst
            // enumerate the web's workflows. A type outside the four cases returns null.
            list = null;
            switch (wat)
            {
                case WorkflowAssociationType.List:
                    list = web.Lists[new Guid(Request.QueryString[3])];
                    return list.WorkflowAssociations;
                case WorkflowAssociationType.ListContent:
                    list = web.Lists[new Guid(Request.QueryString[3])];
                    // The Content query value is used as the content type's key in the list or web
                    // collection.
                    return list.ContentTypes[Request.QueryString[4]].WorkflowAssociations;
                case WorkflowAssociationType.Web:
                    return web.WorkflowAssociations;
                case WorkflowAssociationType.WebContent:
                    return web.ContentTypes[Request.QueryString[4]].WorkflowAssociations;
            }

            return null;
        }

        private void UpdateAssociation()
        {
            // The association from Page_Load came from a web disposed at the end of its using
            // block. Here a fresh copy is loaded in a new elevated site and web, and the edited
            // values in wfa are copied onto it.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(new Guid(Request.QueryString[1])))
                {
                    using (SPWeb web = site.OpenWeb(new Guid(Request.QueryString[2])))
                    {
                        SPList list;
                        SPWorkflowAssociationCollection col = GetAssociations(web, (WorkflowAssociationType)Int32.Parse(Request.QueryString[5]), out list);
                        SPWorkflowAssociation fresh = col[wfa.Id];
                        // An auto-start flag is copied only when it differs from the stored one,
                        // and the base template's matching flag is set to true first.
                        if (fresh.AutoStartCreate != wfa.AutoStartCreate)
                        {
                            if (fresh.BaseTemplate != null)
                            {
                                fresh.BaseTemplate.AutoStartCreate = true;
                            }
                            fresh.AutoStartCreate = wfa.AutoStartCreate;
                        }
                        if (fresh.AutoStartChange != wfa.AutoStartChange)
                        {
                            if (fresh.BaseTemplate != null)
                            {
                                fresh.BaseTemplate.AutoStartChange = true;
                            }
                            fresh.AutoStartChange = wfa.AutoStartChange;
                        }
                        // Cleanup days are copied on every call, so every caller saves them as
                        // well.
                        fresh.AutoCleanupDays = wfa.AutoCleanupDays;
                        col.Update(fresh);
                        // Both fields now point at the saved copy, so callers compare their old
                        // value against what was stored.
                        wfaCol = col;
                        wfa = fresh;
                    }
                }
            });
        }

        protected void StartCreateButton_Click(object sender, EventArgs e)
        {
            if (wfa != null)
            {
                // The old value detects whether the save took effect. For example, false before,
                // toggled to true, and true after UpdateAssociation reloads the page; an unchanged
                // value shows the error label instead.
                Boolean startCreate = wfa.AutoStartCreate;

                if (wfa.BaseTemplate != null)
                {
                    wfa.BaseTemplate.AutoStartCreate = true;
                }
                wfa.AutoStartCreate = !wfa.AutoStartCreate;


                UpdateAssociation();

                if (startCreate == wfa.AutoStartCreate)
                {
                    this.startCreateError.Visible = true;
                }
                else
                {
                    // Redirecting to the same URL reloads the page with a GET, so every label
                    // shows the stored values.
                    this.Page.Response.Redirect(this.Page.Request.RawUrl);
                }
            }
        }

        protected void StartChangeButton_Click(object sender, EventArgs e)
        {
            if (wfa != null)
            {
                // Same pattern as StartCreateButton_Click, applied to the auto-start on change
                // flag.
                Boolean startChange = wfa.AutoStartChange;


               if (wfa.BaseTemplate != null)
                {
                    wfa.BaseTemplate.AutoStartChange = true;
                }
                wfa.AutoStartChange = !startChange;

                UpdateAssociation();

                if (startChange == wfa.AutoStartChange)
                {
                    this.startChangeError.Visible = true;
                }
                else
                {
                    this.Page.Response.Redirect(this.Page.Request.RawUrl);
                }
            }
        }


        protected void AutoCleanupButton_Click(object sender, EventArgs e)
        {
            if (wfa != null)
            {
                // The button text drives a two-step edit. The first click shows the text box,
                // fills it and renames the button to Save. The next click saves, but only if both
                // validators passed.
                if (autoCleanupButton.Text == "Change")
                {
                    autoCleanupDays.Visible = true;
                    AutoCleanupValue.Visible = false;
                    autoCleanupDays.Text = wfa.AutoCleanupDays.ToString();
                    autoCleanupButton.Text = "Save";
                }
                else if (autoCleanupButton.Text == "Save" 
                    && RangeValidACD.IsValid 
                    && RequiredFieldValidatorACD.IsValid)
                {
                    // The validators have checked presence and range, so Parse receives a number;
                    // for example, entering 30 stores 30 days before the save and reload.
                    wfa.AutoCleanupDays = Int32.Parse(autoCleanupDays.Text);
                    UpdateAssociation();
                    this.Page.Response.Redirect(this.Page.Request.RawUrl);
                }
            }
        }


    }
}
