/*
 * Shows one workflow instance in full: a toolbar built from Globals.pages, the visualization
 * control, summary fields, and grids of its task-list and history-list items. Page_Load always
 * sets up both grids. It loads data only when the query string has exactly the keys
 * WorkflowInstanceID, SiteColID and WebID in that order. It then opens the site and web with
 * elevated privileges, resolves the workflow through TryGetWF, and fills the fields and grid
 * sources before binding. CancelWF_Click repeats the same key check, asks CancelWF to stop a
 * running instance, and redirects to the same URL so the page reloads with the new state.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.Administration;

namespace HarePoint.WorkflowMonitor.Layouts.WorkflowMonitor
{
    public partial class WFMInformWF : LayoutsPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // One toolbar button per Globals.pages entry, with the entry's name as text and
            // tooltip.
            foreach (Globals.CustomPage pagef in Globals.pages)
            {
                ToolBarButton toolbarButton = (ToolBarButton)Page.LoadControl("~/_controltemplates/ToolBarButton.ascx");

                toolbarButton.Text = pagef.Name;
                toolbarButton.ImageUrl = pagef.ImageURL;
                toolbarButton.ToolTip = pagef.Name;

                string url = pagef.URL;
                // Only the settings-page entry gets a Source parameter, holding the URL-encoded
                // address of this request.
                if (url == "/_admin/HarePoint/wfmsetting.aspx") url += String.Format("?Source={0}", this.Server.UrlEncode(this.Page.Request.Url.ToString()));

                toolbarButton.NavigateUrl = url;

                ((ToolBar)actionBar).RightButtons.Controls.Add(toolbarButton);

            }

            //set visio web control
            try
            {
                // If the control fails to load, the panel stays empty and the rest of the page
                // still renders; the control reads the query string by position itself.
                panelVisualization.Controls.Add(Page.LoadControl("~/_controltemplates/WorkflowMonitor/WFMVisualization.ascx"));
            }
            catch
            {
            }

            // Grid settings and handlers are applied on every request, before any data source is
            // assigned.
            InitTask();
            InitHistory();

            // The values below are read by index, so this exact key order makes index 0, 1 and 2
            // mean instance, site collection and web.
            if (Request.QueryString.Count == 3 && Request.QueryString.AllKeys[0] == "WorkflowInstanceID" && Request.QueryString.AllKeys[1] == "SiteColID" && Request.QueryString.AllKeys[2] == "WebID")
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(new Guid(Request.QueryString[1])))
                    {
                        using (SPWeb web = site.OpenWeb(new Guid(Request.QueryString[2])))
                        {
                            SPWorkflow wf = null;
                            if (TryGetWF(new Guid(Request.QueryString[0]), web, out wf))
                            {
                                FillInform(wf);

                                FillTask(wf, web);

                                FillHistory(wf, web);

                                // Cancel is offered only while the Running flag is set in the
                                // internal state.
                                CancelPanel.Visible = ((wf.InternalState & SPWorkflowState.Running) > 0);

                                EncodedLiteral1.Text = EncodedLiteral2.Text = wf.ParentAssociation.Name;
                            }
                            else
                                EncodedLiteral1.Text = EncodedLiteral2.Text = @"Workflow does not exist";
                        }
                    }
                });
            }

            // Binding happens even when the key check failed and no data source was assigned.
            dxGridTask.DataBind();
            dxGridHistory.DataBind();
        }

        /// <summary>
        /// Finds history items whose WorkflowInstance text contains the instance ID, in the list
        /// named by HistoryListId. Any failure leaves the history grid without a data source.
        /// </summary>
        private void FillHistory(SPWorkflow wf, SPWeb web)
        {
            string queryString = @"<Where><Contains><FieldRef Name=""WorkflowInstance"" /><Value Type=""Text"">{0}</Value></Contains></Where>";
            string viewFilds = @"<FieldRef Name=""Occurred"" /><FieldRef Name=""Event"" /><FieldRef Name=""User"" /><FieldRef Name=""Description"" /><FieldRef Name=""Outcome""/>";

            SPQuery query = new SPQuery();

            try
            {
                query.Query = string.Format(queryString, wf.InstanceId.ToString());
                query.ViewFields = viewFilds;
                SPList l = web.Lists[wf.HistoryListId];
                SPListItemCollection itemCol = l.GetItems(query);




                dxGridHistory.DataSource = GetDT(itemCol);

            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the five queried fields into a table. Event is cast to
        /// SPWorkflowHistoryEventType, so a number with no matching member is shown as the number
        /// itself.
        /// </summary>
        private System.Data.DataTable GetDT(SPListItemCollection itemCol)
        {
            System.Data.DataTable tbl = new System.Data.DataTable();
            tbl.Columns.Add(new System.Data.DataColumn("Occurred", typeof(DateTime)));
            tbl.Columns.Add(new System.Data.DataColumn("Event"));
            tbl.Columns.Add(new System.Data.DataColumn("User"));
            tbl.Columns.Add(new System.Data.DataColumn("Description"));
            tbl.Columns.Add(new System.Data.DataColumn("Outcome"));

            foreach (SPListItem itm in itemCol)
            {
                System.Data.DataRow row = tbl.NewRow();
                row["Occurred"] = itm["Occurred"];
                row["Event"] = ((SPWorkflowHistoryEventType)int.Parse((itm["Event"]).ToString())).ToString();

                // User holds an "id;#name" value: for "12;#Name", m = 2, id = 12 and the fallback
                // text is "Name".
                int m = itm["User"].ToString().IndexOf(';');

                int id = int.Parse((itm["User"]).ToString().Substring(0, m));
                // Prefers the site user's current name; an SPException from the lookup falls back
                // to the name stored in the item.
                try { row["User"] = itm.Web.SiteUsers.GetByID(id).Name; } catch (SPException) { row["User"] = itm["User"].ToString().Substring(m + 2); }

                row["Description"] = itm["Description"];
                row["Outcome"] = itm["Outcome"];

                tbl.Rows.Add(row);
            }
            return tbl;
        }

        /// <summary>
        /// Same setup as InitTask: 25 rows per page, sorting and drag-drop off, grouping and
        /// sorting kept in cookies, and SharePoint list CSS.
        /// </summary>
        private void InitHistory()
        {
            dxGridHistory.CustomColumnDisplayText += new DevExpress.Web.ASPxGridView.ASPxGridViewColumnDisplayTextEventHandler(grid_CustomColumnDisplayTextMy);
            dxGridHistory.Settings.ShowFooter = false;
            dxGridHistory.SettingsPager.PageSize = 25;
            dxGridHistory.SettingsPager.RenderMode = DevExpress.Web.ASPxClasses.ControlRenderMode.Lightweight;
            dxGridHistory.SettingsPager.Summary.Visible = false;
            dxGridHistory.SettingsCookies.Enabled = true;
            dxGridHistory.SettingsCookies.StoreGroupingAndSorting = true;
            dxGridHistory.SettingsBehavior.AllowSort = false;
            dxGridHistory.SettingsBehavior.AllowDragDrop = false;
            ChangeStyles(dxGridHistory);
        }

        private void InitTask()
        {
            dxGridTask.CustomColumnDisplayText += new DevExpress.Web.ASPxGridView.ASPxGridViewColumnDisplayTextEventHandler(grid_CustomColumnDisplayTextMy);
            dxGridTask.Settings.ShowFooter = false;
            dxGridTask.SettingsPager.PageSize = 25;
            dxGridTask.SettingsPager.RenderMode = DevExpress.Web.ASPxClasses.ControlRenderMode.Lightweight;
            dxGridTask.SettingsPager.Summary.Visible = false;
            dxGridTask.SettingsCookies.Enabled = true;
            dxGridTask.SettingsCookies.StoreGroupingAndSorting = true;
            dxGridTask.SettingsBehavior.AllowSort = false;
            dxGridTask.SettingsBehavior.AllowDragDrop = false;
            ChangeStyles(dxGridTask);
        }

        /// <summary>
        /// Maps grid parts to SharePoint list-view CSS classes so both grids look like standard
        /// list views.
        /// </summary>
        private void ChangeStyles(DevExpress.Web.ASPxGridView.ASPxGridView grid)
        {
            grid.Styles.Table.CssClass = @"ms-listviewtable";
            grid.Styles.Header.CssClass = @"ms-vh2-nofilter ms-vh2-gridview";
            grid.Styles.Cell.CssClass = @"ms-vb2";
            grid.Styles.AlternatingRow.CssClass = @"ms-alternatingstrong";
            grid.Styles.GroupRow.CssClass = @"ms-gb";
            grid.Styles.SelectedRow.CssClass = @"s4-itm-selected";
        }

        /// <summary>
        /// Finds task items whose WorkflowInstanceID equals the instance ID, in the list named by
        /// TaskListId. Any failure leaves the task grid without a data source.
        /// </summary>
        private void FillTask(SPWorkflow wf, SPWeb web)
        {
            string queryString = @"<Where><Eq><FieldRef Name=""WorkflowInstanceID"" /><Value Type=""Text"">{0}</Value></Eq></Where>";
            string viewFilds = @"<FieldRef Name=""AssignedTo"" /><FieldRef Name=""Title"" /><FieldRef Name=""DueDate"" /><FieldRef Name=""Status"" /><FieldRef Name=""WorkflowLink"" /><FieldRef Name=""WorkflowOutcome"" />";

            SPQuery query = new SPQuery();

            try
            {
                query.Query = string.Format(queryString, wf.InstanceId.ToString());
                query.ViewFields = viewFilds;
                SPList l = web.Lists[wf.TaskListId];
                SPListItemCollection itemCol = l.GetItems(query);

                dxGridTask.DataSource = itemCol.GetDataTable();

            }
            catch
            {

            }
        }

        /// <summary>
        /// Shows the creation time in the time zone from the saved settings, treating Created as
        /// UTC. Duration runs from Created to now while running and to Modified otherwise; for
        /// example, created 10:00 and modified 10:30 gives 30 minutes.
        /// </summary>
        private void FillInform(SPWorkflow wf)
        {
            PropertyCollectionConst p = new PropertyCollectionConst();
            var pst = p.GetSaveProperty();

            SPTimeZone tz = pst.TimeZone;

            execUserField.Text = wf.AuthorUser != null ? wf.AuthorUser.Name : "Unknown";
            execTimeField.Text = tz.UTCToLocalTime(DateTime.SpecifyKind(wf.Created, DateTimeKind.Utc)).ToString();
            statusField.Text = WebHelper.GetWorkflowStatusAsText(wf);
            durationField.Text = WebHelper.ToFormatString(((wf.InternalState & SPWorkflowState.Running) > 0 ? DateTime.UtcNow : wf.Modified).Subtract(wf.Created));

            StateField.Text = wf.InternalState.ToString();
            WAField.Text = wf.ParentWeb.Site.WebApplication.DisplayName;
            SCField.Text = wf.ParentWeb.Site.Url.Replace("http://", string.Empty);
            // Titles are HTML-encoded, while the URLs go into href unchanged.
            WField.Text = string.Format("<a href='{0}'> {1} </a>", wf.ParentWeb.Url, HttpUtility.HtmlEncode(wf.ParentWeb.Title));
            LField.Text = wf.ParentList != null ? string.Format("<a href='{0}'> {1} </a>", wf.ParentWeb.Site.Url + wf.ParentList.DefaultViewUrl, HttpUtility.HtmlEncode(wf.ParentList.Title)) : "";
            DescField.Text = HttpUtility.HtmlEncode(wf.ParentAssociation.Description);
            ItemField.Text = WebHelper.GetLinkItem(wf.ParentItem, true);
            AssociationField.Text = WebHelper.GetLinkAssociation(WebHelper.GetAssociation(wf));

            string lastActionValue;
            // The label and field are shown only when TryGetExecActionsString returns true.
            LastActionsLabel.Visible = LastActionsField.Visible = WFMActivity.TryGetExecActionsString(wf, out lastActionValue);
            LastActionsField.Text = lastActionValue;
        }

        private int GetTypeWF(SPWorkflowAssociation wfa)
        {
            if (wfa.ParentList != null)
            {
                if (wfa.ParentContentType != null)
                {
                    return 2;
                }
                return 0;
            }
            if (wfa.ParentContentType != null)
            {
                return 3;
            }
            return 1;
        }

        /// <summary>
        /// The constructor alone does not prove the instance exists; reading ParentAssociation
        /// does, and any exception from it yields false. wf is assigned in both cases.
        /// </summary>
        private bool TryGetWF(Guid wfID, SPWeb web, out SPWorkflow wf)
        {
            wf = new SPWorkflow(web, wfID);

            try
            {
                SPWorkflowAssociation wfa = wf.ParentAssociation;
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Has no elevation of its own; CancelWF elevates inside.
        /// </summary>
        protected void CancelWF_Click(object sender, EventArgs e)
        {
            if (Request.QueryString.Count == 3 && Request.QueryString.AllKeys[0] == "WorkflowInstanceID" && Request.QueryString.AllKeys[1] == "SiteColID" && Request.QueryString.AllKeys[2] == "WebID")
            {

                using (SPSite site = new SPSite(new Guid(Request.QueryString[1])))
                {
                    using (SPWeb web = site.OpenWeb(new Guid(Request.QueryString[2])))
                    {
                        SPWorkflow wf = null;
                        if (TryGetWF(new Guid(Request.QueryString[0]), web, out wf))
                        {
                            // CancelWF runs first in each test, and a false return on pass 1
                            // allows exactly one more call, so it is called at most twice.
                            for (int pass = 1; !CancelWF(wf.InstanceId, site.ID, web.ID, wf.ListId) && pass < 2; pass++) ;

                            // Reloads the same address so the page shows the new state.
                            Response.Redirect(Request.RawUrl);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reopens the site and web with elevated privileges and takes the workflow from the list's
        /// collection when lId is set, or from the web's otherwise. It cancels only when the
        /// Running flag is set. It returns false after a cancel, and true when nothing was
        /// cancelled or an exception was thrown.
        /// </summary>
        private bool CancelWF(Guid instId, Guid scId, Guid wId, Guid lId)
        {
            SPWorkflow wf;
            SPWorkflowCollection wfc = null;
            bool cancelled = false;
            SPSecurity.CodeToRunElevated elev = delegate()
            {
                using (SPSite site = new SPSite(scId))
                {
                    using (SPWeb web = site.OpenWeb(wId))
                    {
                        if (lId != Guid.Empty)
                        {
                            wfc = new SPWorkflowCollection(web.Lists[lId]);
                        }
                        else
                        {
                            wfc = web.Workflows;
                        }

                        wf = wfc[instId];

                        if ((wf.InternalState & SPWorkflowState.Running) == SPWorkflowState.Running)
                        {
                            SPWorkflowManager.CancelWorkflow(wf);
                            cancelled = true;
                        }
                    }
                }
            };
            try
            {
                SPSecurity.RunWithElevatedPrivileges(elev);

                return !cancelled;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Occurred and DueDate values that are DateTime are shown through DateTime.ToString in the
        /// current culture; all other columns keep their default text.
        /// </summary>
        protected void grid_CustomColumnDisplayTextMy(object sender, DevExpress.Web.ASPxGridView.ASPxGridViewColumnDisplayTextEventArgs e)
        {
            if (e.Column.FieldName == @"Occurred" || e.Column.FieldName == @"DueDate")
            {
                if (e.Value is DateTime)
                {
                    e.DisplayText = ((DateTime)e.Value).ToString();
                }
            }
        }
    }
}
