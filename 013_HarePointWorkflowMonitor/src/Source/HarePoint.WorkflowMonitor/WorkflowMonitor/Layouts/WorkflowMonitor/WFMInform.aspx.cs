/*
 * Shows the details of one workflow template, picked by the query string, together with a grid of
 * its associations. Page_Load adds toolbar buttons and then, under elevated privileges, looks up
 * the template, fills the labels, configures the grid and binds it. The association data set is
 * saved as XML in ViewState["bd"], so grid callbacks rebind from that string instead of querying
 * again. GridDataBind only reads ViewState["bd"], so that value must be set before it is called.
 * The activity-details button changes the template, then rebuilds the labels and the saved data.
 */
using System;
using System.Web.UI.WebControls;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Collections.Generic;
using DevExpress.Web.ASPxGridView;
using DevExpress.Web.ASPxDataView;
using DevExpress.Web.ASPxEditors;
using Microsoft.SharePoint.WebPartPages;
using System.Data;
using System.Xml;
using System.Text;
using System.IO;

namespace HarePoint.WorkflowMonitor.Layouts.WorkflowMonitor
{
    public class WFMInformTemplate : LayoutsPageBase
    {
        protected UserControl statusLicensingControl;
        protected UserControl actionBar;
        protected Panel informPanel;
        protected Label Label1;
        protected Label Label2;
        protected Label authorField;
        protected Label Label3;
        protected Label createdField;
        protected Label Label4;
        protected Label modifiedByField;
        protected Label Label5;
        protected Label modifiedField;
        protected Label Label6;
        protected Label descField;
        protected Label Label7;
        protected Label WAField;
        protected Label Label8;
        protected Label SCField;
        protected Label Label9;
        protected Label WField;
        protected Label Label10;
        protected Label LField;
        protected Label Label11;
        protected Label isPublishField;
        protected Label Label12;
        protected Label wfTypeField;
        protected Label Label14;
        protected Label activityDetalsField;
        protected LinkButton activityDetalsButton;
        protected Label activityDetalsError;
        protected Label Label13;
        protected ASPxGridView grid;
        protected EncodedLiteral EncodedLiteral1;
        protected EncodedLiteral EncodedLiteral2;

        protected void Page_Load(object sender, EventArgs e)
        {
            // The handler is attached on every request because event wiring is not kept across
            // postbacks; ASP.NET raises the click after Load, so attaching it here is early
            // enough.
            activityDetalsButton.Click += new EventHandler(activityDetalsButton_Click);
            foreach (Globals.CustomPage c in Globals.pages)
            {
                ToolBarButton button = (ToolBarButton)Page.LoadControl("~/_controltemplates/ToolBarButton.ascx");
                button.Text = c.Name;
                button.ImageUrl = c.ImageURL;
                button.ToolTip = c.Name;
                String s = c.URL;
                // Only the settings page gets the current page address, URL-encoded, as its Source
                // parameter.
                if (s == "/_admin/HarePoint/wfmsetting.aspx")
                {
                    s += String.Format("?Source={0}", Server.UrlEncode(Page.Request.Url.ToString()));
                }
                button.NavigateUrl = s;
                ((ToolBar)actionBar).RightButtons.Controls.Add(button);
            }
            // RunWithElevatedPrivileges runs the delegate as the system account, so reading the
            // site, web and template does not depend on the caller's rights.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                WFMWorkflowTemplate template = RestoreTemplate();
                // When no template is found, nothing is filled or bound and the panel's visibility
                // is left as it is.
                if (template != null)
                {
                    FillInform(template);
                    InitGrid();
                    informPanel.Visible = true;
                    EncodedLiteral1.Text = EncodedLiteral2.Text = template.Name;
                    // A first load or an ordinary postback always rebuilds the data from
                    // SharePoint. A grid callback (paging, sorting, filtering) reuses the saved
                    // XML, unless none was saved.
                    if (!IsCallback || ViewState["bd"] == null)
                    {
                        WFMAssociationCollection wfmcol = new WFMAssociationCollection(template);
                        ViewState["bd"] = SaveData(wfmcol.GetDataSet());
                    }
                    GridDataBind();
                }
            });
        }

        private void activityDetalsButton_Click(object sender, EventArgs e)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                try
                {
                    // ChangeActivitiesDetails gets its own template instance, and the template is
                    // then loaded again so the labels show the updated ActivityDetails. Any
                    // exception from these steps ends the refresh, and only its message is shown
                    // in activityDetalsError.
                    WFMActivity.ChangeActivitiesDetails(RestoreTemplate());
                    WFMWorkflowTemplate temp = RestoreTemplate();
                    FillInform(temp);
                    WFMAssociationCollection wfmcol = new WFMAssociationCollection(temp);
                    ViewState["bd"] = SaveData(wfmcol.GetDataSet());
                    GridDataBind();
                }
                catch (Exception ex)
                {
                    activityDetalsError.Visible = true;
                    activityDetalsError.Text = ex.Message;
                }
            });
        }

        private WFMWorkflowTemplate RestoreTemplate()
        {
            WFMWorkflowTemplate template = null;

            // The query string must have exactly three keys in this order, and the values are then
            // read by position. Any other shape returns null. A value that is not a GUID makes the
            // Guid constructor throw a FormatException.
            if (Request.QueryString.Count == 3 && Request.QueryString.AllKeys[0] == "WorkflowTempID" && Request.QueryString.AllKeys[1] == "SiteColID" && Request.QueryString.AllKeys[2] == "WebID")
            {
                // The using blocks dispose the SPSite and SPWeb once the template has been read.
                using (SPSite siteColl = new SPSite(new Guid(Request.QueryString[1])))
                {
                    Guid id = new Guid(Request.QueryString[2]);
                    // A WebID equal to Guid.Empty selects the site-collection-level template
                    // rather than one on a specific web.
                    if (id != Guid.Empty)
                    {
                        using (SPWeb web = siteColl.OpenWeb(id))
                        {
                            template = WFMWorkflowTemplateCollection.GetWebTemplate(web, new Guid(Request.QueryString[0]));
                        }
                    }
                    else
                    {
                        template = WFMWorkflowTemplateCollection.GetSiteTemplate(siteColl, new Guid(Request.QueryString[0]));
                    }
                }
            }
            return template;
        }

        private void GridDataBind()
        {
            // The "Main" table fills the rows. The other tables supply the items for the combo box
            // columns, which turn stored values into display text. Each column name must exist in
            // the grid markup, or the cast or lookup fails.
            DataSet ds = RestoreData(ViewState["bd"]);
            grid.DataSource = ds.Tables["Main"];
            ((GridViewDataComboBoxColumn)grid.Columns["Id"]).PropertiesComboBox.DataSource = ds.Tables["Ids"];
            ((GridViewDataComboBoxColumn)grid.Columns["Web"]).PropertiesComboBox.DataSource = ds.Tables["Webs"];
            ((GridViewDataComboBoxColumn)grid.Columns["List"]).PropertiesComboBox.DataSource = ds.Tables["Lists"];
            ((GridViewDataComboBoxColumn)grid.Columns["Author"]).PropertiesComboBox.DataSource = ds.Tables["Authors"];
            ((GridViewDataComboBoxColumn)grid.Columns["Type"]).PropertiesComboBox.DataSource = ds.Tables["Types"];
            ((GridViewDataComboBoxColumn)grid.Columns["ContentType"]).PropertiesComboBox.DataSource = ds.Tables["ContentTypes"];
            grid.DataBind();
        }

        /// <summary>
        /// The DataSet is written as XML text into a StringBuilder so it can be kept in ViewState
        /// as a plain string. WriteXml without a mode leaves out the schema.
        /// </summary>
        private String SaveData(DataSet ds)
        {
            StringBuilder builder = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(builder))
            {
                ds.WriteXml(writer);
            }
            return builder.ToString();
        }

        private DataSet RestoreData(object obj)
        {
            string data = (string)obj;
            using (XmlReader reader = XmlReader.Create(new StringReader(data.ToString())))
            {
                // Because SaveData stores no schema, the table structure is recreated from
                // CreateDataBase before ReadXml fills it. Without this, the columns would be
                // inferred as strings and the named tables might be missing.
                DataSet ds = WFMAssociationCollection.CreateDataBase();
                ds.ReadXml(reader);
                return ds;
            }
        }

        private void FillInform(WFMWorkflowTemplate template)
        {
            // Label renders Text without encoding, so these text values are HTML-encoded first.
            authorField.Text = SPHttpUtility.HtmlEncode(template.UserCreated);
            createdField.Text = template.TimeCreated.ToString();
            modifiedByField.Text = SPHttpUtility.HtmlEncode(template.UserModified);
            modifiedField.Text = template.TimeModified.ToString();
            descField.Text = SPHttpUtility.HtmlEncode(template.Description);
            WAField.Text = template.WebAppName;
            SCField.Text = template.SiteCollName;
            WField.Text = SPHttpUtility.HtmlEncode(template.WebName);
            LField.Text = SPHttpUtility.HtmlEncode(template.ListName);
            isPublishField.Text = template.IsPublish.ToString();
            wfTypeField.Text = template.TemplateType.ToString();
            activityDetalsField.Text = template.ActivityDetails.ToString();
            // The button appears only for published templates whose type is not Feature.
            activityDetalsButton.Visible = (template.TemplateType != WFMWorkflowTemplateType.Feature && template.IsPublish);

        }

        private void InitGrid()
        {
            // InitGrid runs on every request, so the display-text handler is attached again each
            // time, just like the click handler.
            grid.CustomColumnDisplayText += new ASPxGridViewColumnDisplayTextEventHandler(grid_CustomColumnDisplayTextMy);
            grid.Settings.ShowFooter = false;
            grid.FilterEnabled = true;
            grid.Settings.ShowHeaderFilterButton = true;
            // Shows 50 rows per page. Cookies are off, so the grid's paging and sorting state is
            // not restored from the browser.
            grid.SettingsPager.PageSize = 50;
            grid.SettingsPager.RenderMode = DevExpress.Web.ASPxClasses.ControlRenderMode.Lightweight;
            grid.SettingsPager.Summary.Visible = false;
            grid.SettingsCookies.Enabled = false;
            grid.SettingsBehavior.AllowSort = true;
            grid.SettingsBehavior.AllowDragDrop = false;
            ChangeStyles(grid);
        }

        /// <summary>
        /// Applies SharePoint list-view CSS classes so the grid matches the look of the surrounding
        /// SharePoint lists.
        /// </summary>
        private void ChangeStyles(ASPxGridView grid)
        {
            grid.Styles.Table.CssClass = "ms-listviewtable";
            grid.Styles.Header.CssClass = "ms-vh2-nofilter ms-vh2-gridview";
            grid.Styles.Cell.CssClass = "ms-vb2";
            grid.Styles.AlternatingRow.CssClass = "ms-alternatingstrong";
            grid.Styles.GroupRow.CssClass = "ms-gb";
            grid.Styles.SelectedRow.CssClass = "s4-itm-selected";
        }

        protected void grid_CustomColumnDisplayTextMy(object sender, ASPxGridViewColumnDisplayTextEventArgs e)
        {
            // Created and Modified values that are DateTime are shown with DateTime.ToString(),
            // that is, the current culture's default date and time format. Any other value keeps
            // the grid's own display text.
            if (e.Column.FieldName == "Created" || e.Column.FieldName == "Modified")
            {
                if (e.Value is DateTime)
                {
                    e.DisplayText = ((DateTime)e.Value).ToString();
                }
            }
        }
    }
}
