/*
 * Implements a Central Administration page for the workflow monitor's settings. On the first
 * request it loads stored settings into the form, builds a checkbox tree of web applications and
 * site collections, and reads the minute interval from a timer job's schedule. On save it writes
 * the tree, limits, license keys and mail addresses back through UpdateProperty and reschedules
 * that job, then runs ChangeTZ. Page_Load finds the timer job and stores it in the job field, and
 * SpanStartListInit and cmdSave_Click both rely on it. Clearing logs and changing the time zone
 * both act only while GetVsosStatusStarted is false and the license is valid; each sets flags on
 * the Central Administration web application and the Vsos job, then runs that job at once.
 */
#pragma warning disable 1591

namespace HarePoint.WorkflowMonitor.Admin.HarePoint
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Design;
    using System.Data;
    using System.Linq;
    using System.Web;
    using System.Web.Services;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using System.Xml.Linq;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Security;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.WebControls;
    using Microsoft.SharePoint.WebPartPages;
    using global::HarePoint.WorkflowMonitor.LicensingWFM;
    using global::HarePoint.WorkflowMonitor.Actions;
    using PropertyCollection = global::HarePoint.WorkflowMonitor.PropertyCollection;

    /// <summary>
    /// A page to view and adjust the settings for managing and deploying the workflow monitor.
    /// </summary>
    public class wfmsetting : LayoutsPageBase
    {
        /// <summary>
        /// Set in Page_Load on every request by looking up the timer job by name; it stays null
        /// when no such job exists, and both SpanStartListInit and cmdSave_Click then skip the
        /// schedule work.
        /// </summary>
        private SPJobDefinition job;

        /// <summary>
        /// Control fields matched by ID to the controls in the page markup; ASP.NET assigns them
        /// when it builds the control tree, before Page_Load runs.
        /// </summary>
        protected global::System.Web.UI.UserControl statusLicensingControl;
        protected global::System.Web.UI.UserControl actionBar;
        protected global::System.Web.UI.WebControls.Table Table1;
        protected global::System.Web.UI.WebControls.TableRow TableRow1;
        protected global::System.Web.UI.WebControls.TableCell TableCell1;
        protected global::System.Web.UI.WebControls.Table Table2;
        protected global::System.Web.UI.WebControls.TableRow TableRow8;
        protected global::System.Web.UI.WebControls.TableCell TableCell8;
        protected global::System.Web.UI.WebControls.Label Label1;
        protected global::System.Web.UI.WebControls.TableCell TableCell9;
        protected global::System.Web.UI.WebControls.TextBox SpanStartJobValue;
        protected global::System.Web.UI.WebControls.TableCell TableCell10;
        protected global::System.Web.UI.WebControls.TableCell TableCell4;
        protected global::System.Web.UI.WebControls.Label Label2;
        protected global::System.Web.UI.WebControls.Table Table10;
        protected global::System.Web.UI.WebControls.RangeValidator RangeValid1;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator1;
        protected global::System.Web.UI.WebControls.TableRow TableRow2;
        protected global::System.Web.UI.WebControls.TableCell TableCell2;
        protected global::System.Web.UI.WebControls.Table Table3;
        protected global::System.Web.UI.WebControls.TableRow TableRow9;
        protected global::System.Web.UI.WebControls.TableCell TableCell11;
        protected global::System.Web.UI.WebControls.TextBox LogLimitMinutly;
        protected global::System.Web.UI.WebControls.TableCell TableCell12;
        protected global::System.Web.UI.WebControls.Label Label4;
        protected global::System.Web.UI.WebControls.RangeValidator RangeValidator1;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator2;
        protected global::System.Web.UI.WebControls.TableRow TableRow5;
        protected global::System.Web.UI.WebControls.TableCell TableCell13;
        protected global::System.Web.UI.WebControls.TextBox LogLimitHourly;
        protected global::System.Web.UI.WebControls.TableCell TableCell14;
        protected global::System.Web.UI.WebControls.Label Label5;
        protected global::System.Web.UI.WebControls.RangeValidator RangeValidator3;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator4;
        protected global::System.Web.UI.WebControls.TableRow TableRow6;
        protected global::System.Web.UI.WebControls.TableCell TableCell15;
        protected global::System.Web.UI.WebControls.TextBox LogLimitDayly;
        protected global::System.Web.UI.WebControls.TableCell TableCell16;
        protected global::System.Web.UI.WebControls.Label Label6;
        protected global::System.Web.UI.WebControls.RangeValidator RangeValidator4;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator5;
        protected global::System.Web.UI.WebControls.TableRow TableRow3;
        protected global::System.Web.UI.WebControls.TableCell TableCell3;
        protected global::System.Web.UI.WebControls.TreeView TreeView1;
        protected global::System.Web.UI.WebControls.TableRow TableRow12;
        protected global::System.Web.UI.WebControls.TableCell TableCell18;
        protected global::System.Web.UI.UserControl InputFormSection4;
        protected global::System.Web.UI.UserControl InputFormControl4;
        protected global::System.Web.UI.WebControls.Table Table8;
        protected global::System.Web.UI.WebControls.DropDownList ddlTimeZone;
        protected global::System.Web.UI.WebControls.Table Table6;
        protected global::System.Web.UI.WebControls.Label labelTZ;
        protected global::System.Web.UI.WebControls.Label labelTZChange;
        protected global::System.Web.UI.WebControls.TableRow TableRow13;
        protected global::System.Web.UI.WebControls.TableCell TableCell19;
        protected global::System.Web.UI.UserControl InputFormSection5;
        protected global::System.Web.UI.UserControl InputFormControl5;
        protected global::System.Web.UI.WebControls.Table Table11;
        protected global::System.Web.UI.WebControls.LinkButton ClearLogsButton;
        protected global::System.Web.UI.WebControls.Table Table9;
        protected global::System.Web.UI.WebControls.Label labelCL;
        protected global::System.Web.UI.WebControls.Label labelClearRun;
        protected global::System.Web.UI.WebControls.TableRow TableRow4;
        protected global::System.Web.UI.WebControls.TableCell TableCell5;
        protected global::System.Web.UI.UserControl InputFormSection1;
        protected global::System.Web.UI.UserControl InputFormControl1;
        protected global::System.Web.UI.WebControls.TextBox txtSendMail;
        protected global::System.Web.UI.WebControls.Label IsNotConfigured;
        protected global::System.Web.UI.WebControls.CustomValidator txtSendMailValidator;
        protected global::System.Web.UI.WebControls.TableRow TableRow11;
        protected global::System.Web.UI.WebControls.TableCell TableCell17;
        protected global::System.Web.UI.UserControl InputFormSection3;
        protected global::System.Web.UI.UserControl InputFormControl3;
        protected global::System.Web.UI.WebControls.Label lblTrial;
        protected global::System.Web.UI.UserControl InputFormControl6;
        protected global::System.Web.UI.WebControls.Label lblLicenseStatus;
        protected global::System.Web.UI.UserControl InputFormControl7;
        protected global::System.Web.UI.WebControls.TextBox txtLicenseKeys;
        protected global::System.Web.UI.UserControl InputFormControl8;
        protected global::System.Web.UI.WebControls.Label lblChangesOfLicense;
        protected global::System.Web.UI.WebControls.TableRow TableRow7;
        protected global::System.Web.UI.WebControls.TableCell TableCell7;
        protected global::System.Web.UI.WebControls.Button cmdSave;
        protected global::Microsoft.SharePoint.WebControls.EncodedLiteral EncodedLiteral1;
        protected global::Microsoft.SharePoint.WebControls.EncodedLiteral EncodedLiteral2;

        private enum SpanStartJobEnum
        {
            minutes = 0
        }

        private enum SpanStoreJobEnum
        {
            days = 0,

            month = 1
        }

        private TreeNodeCollection nodeCol = new TreeNodeCollection();

        /// <summary>
        /// Load and initialize the page. When the page is in postback we don't need to reinitialize the list of sites.
        /// </summary>
        /// <param name="sender">Object that fires this event.</param>
        /// <param name="e">Event arguments.</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            #region Init version bar
            // Adds one toolbar button to the action bar for each entry in Globals.pages, on every
            // request, because these controls are created in code and are not kept in view state.
            foreach (var page in Globals.pages)
            {
                var btn = (ToolBarButton)Page.LoadControl(@"~/_controltemplates/ToolBarButton.ascx");
                btn.Text = page.Name;
                btn.ImageUrl = page.ImageURL;
                btn.ToolTip = page.Name;
                string url = page.URL;
                // For the link to this page, a Source query parameter is appended that carries the
                // current URL, encoded with Server.UrlEncode so that its own query string survives
                // inside the parameter.
                if (url == @"/_admin/HarePoint/wfmsetting.aspx")
                {
                    url += string.Format("?Source={0}", Server.UrlEncode(Page.Request.Url.ToString()));
                }

                btn.NavigateUrl = url;
                ((ToolBar)actionBar).RightButtons.Controls.Add(btn);
            }
            #endregion Init version bar
            // When the Welcome flag is set, the user is sent to the log manager page;
            // Response.Redirect ends the response here, so none of the setup below runs for that
            // request.
            if ((bool)SPAdministrationWebApplication.Local.Properties["Welcome"])
            {
                this.Page.Response.Redirect("/_admin/HarePoint/WFMLogManager.aspx");
            }
            PropertyCollection AppSettings = new PropertyCollection().GetSaveProperty();
            PropertyCollectionConst AppSettingsConst = new PropertyCollectionConst().GetSaveProperty();
            // The handler is attached on every request, including postbacks, because ASP.NET only
            // raises the Click event if the handler is wired up before events are processed.
            cmdSave.Click += new EventHandler(this.cmdSave_Click);
            // With UseSubmitBehavior off, the button posts back through the __doPostBack script
            // rather than acting as a form submit button.
            cmdSave.UseSubmitBehavior = false;

            // Takes the first job definition with this exact name, or null if there is none; the
            // same reference is read again when the page is saved.
            job = (from j in SPAdministrationWebApplication.Local.JobDefinitions
                   where j.Name == "HarePoint_WorkflowMonitor_Graph_Minutely"
                   select j).FirstOrDefault();

            // The controls are filled only on the first request. On postback, view state and
            // posted values keep what the user typed, and filling them again would overwrite those
            // edits and add the time-zone items a second time.
            if (!IsPostBack)
            {
                SpanStartListInit();
                TimeZoneListInit();
                LogLimitMinutly.Text = AppSettingsConst.LimitMinutly.ToString();
                LogLimitHourly.Text = AppSettingsConst.LimitHourly.ToString();
                LogLimitDayly.Text = AppSettingsConst.LimitDayly.ToString();

                DataSet ds = AppSettings.FilterDataJob;
                TreeView1.EnableViewState = true;
                // Builds the site tree from the stored filter data set; cmdSave_Click later turns
                // the checked nodes back into filter data with FilterData.GetFilterData.
                PopulateTreeView(ds);

                // Keys are shown separated by "; ", which SaveLicenseKeys accepts, because it
                // splits on ';' and on spaces.
                txtLicenseKeys.Text = String.Join("; ", AppSettingsConst.Licensing.Keys);
                txtSendMail.Text = String.Join(", ", AppSettingsConst.NotificationMails.ToArray());
            }

            // Recomputed on every request, so the mail box is disabled and the warning label shown
            // whenever SMTP is not configured for the current web.
            txtSendMail.Enabled = EmailUtils.IsSMTPServerConfigured(SPContext.Current.Web);
            IsNotConfigured.Visible = !txtSendMail.Enabled;

            // Refreshes the license labels on every request; a save later in the same request
            // refreshes them again from inside SaveLicenseKeys.
            UpdateLicensingText(AppSettingsConst);

            // The clear and time-zone controls are usable only while the Vsos job is not running
            // and the product is licensed. ClearLogsButton_Click and ChangeTZ repeat this check on
            // the server side.
            ClearLogsButton.Enabled = ddlTimeZone.Enabled = !WebHelper.GetVsosStatusStarted() && AppSettingsConst.Licensing.Licensed;
            labelCL.Visible = labelTZ.Visible = WebHelper.GetVsosStatusStarted();
        }

        /// <summary>
        /// Fills the time-zone drop-down from the regional settings of the first Central
        /// Administration site collection, using each zone's ID as the item value, and selects the
        /// stored zone.
        /// </summary>
        private void TimeZoneListInit()
        {
            var AppSettings = new PropertyCollectionConst().GetSaveProperty();
            // SPSite objects hold unmanaged resources, so the using block disposes this one as
            // soon as the list has been read.
            using (SPSite site = SPAdministrationWebApplication.Local.Sites[0])
            {
                foreach (SPTimeZone t in site.RootWeb.RegionalSettings.TimeZones)
                {
                    ddlTimeZone.Items.Add(new ListItem(t.Description, t.ID.ToString()));
                }
            }
            // Selection is made by the stored zone's ID as a string, matching the item values
            // added above.
            ddlTimeZone.SelectedValue = AppSettings.TimeZone.ID.ToString();
        }

        /// <summary>
        /// Both labels are cleared first because this runs more than once in a save request, and a
        /// branch that sets only one label must not leave stale text in the other.
        /// </summary>
        private void UpdateLicensingText(PropertyCollectionConst settings)
        {
            lblTrial.Text = "";
            lblLicenseStatus.Text = "";

            // Only a licensed, non-trial state reaches the first branch, and only the Server type
            // there sets any text; other types leave both labels empty.
            if (settings.Licensing.Licensed && settings.Licensing.LicenseType != LicenseType.None && settings.Licensing.LicenseType != LicenseType.Trial)
            {
                switch (settings.Licensing.LicenseType)
                {
                    case LicenseType.Server:
                        // The last argument adds a plural suffix to the resource text: a Count of
                        // 1 gives "", and a Count of 3 gives "s".
                        lblLicenseStatus.Text = string.Format(HttpContext.GetGlobalResourceObject("HPWFMPage", "ServerLicenseGood").ToString(), settings.Licensing.Count, settings.Licensing.Count == 1 ? "" : "s");
                        break;
                }
            }
            else
            {
                switch (settings.Licensing.LicenseType)
                {
                    case LicenseType.None:
                    case LicenseType.Trial:
                        // A trial with 0 days left shows the expired message; otherwise the number
                        // of days left is formatted into the trial text.
                        lblTrial.Text = settings.Licensing.TrialDaysLeft == 0 ? HttpContext.GetGlobalResourceObject("HPWFMPage", "TrialExpiredAdmin").ToString() : string.Format(HttpContext.GetGlobalResourceObject("HPWFMPage", "TrialLeftAdmin").ToString(), settings.Licensing.TrialDaysLeft);
                        lblLicenseStatus.Text = string.Format(HttpContext.GetGlobalResourceObject("HPWFMPage", "HasNotLicense").ToString(), settings.Licensing.DeployedServersCount, settings.Licensing.DeployedServersCount == 1 ? "" : "s");
                        break;
                    case LicenseType.Server:
                        // The unlicensed Server message takes four arguments: the key count with
                        // its suffix, then the deployed server count with its suffix. For example,
                        // Count 2 and DeployedServersCount 1 give 2, "s", 1, "".
                        lblLicenseStatus.Text = string.Format(HttpContext.GetGlobalResourceObject("HPWFMPage", "ServerLicenseBad").ToString(), settings.Licensing.Count, settings.Licensing.Count == 1 ? "" : "s", settings.Licensing.DeployedServersCount, settings.Licensing.DeployedServersCount == 1 ? "" : "s");
                        break;
                }
            }
        }

        /// <summary>
        /// Inicialization list for SpanStartJob.
        /// </summary>
        private void SpanStartListInit()
        {
            // Shows the job's run interval in the text box that cmdSave_Click later parses as a
            // minute interval. Without a job the box shows "0".
            if (job != null)
            {
                SPSchedule schedule = job.Schedule;
                // Only a minute schedule gives its real Interval. Every other schedule type is
                // shown as a fixed value, and the checks run one after another, so a later
                // matching type would overwrite an earlier one.
                if (schedule is SPMinuteSchedule)
                {
                    this.SpanStartJobValue.Text = ((SPMinuteSchedule)schedule).Interval.ToString();
                }

                if (schedule is SPHourlySchedule)
                {
                    this.SpanStartJobValue.Text = "60";
                }

                if (schedule is SPDailySchedule)
                {
                    this.SpanStartJobValue.Text = "1440";
                }

                if (schedule is SPWeeklySchedule)
                {
                    this.SpanStartJobValue.Text = "10080";
                }

                if (schedule is SPMonthlySchedule)
                {
                    this.SpanStartJobValue.Text = "302400";
                }

                if (schedule is SPYearlySchedule)
                {
                    this.SpanStartJobValue.Text = "110376000";
                }
                // A disabled job is only written to the log; the page shows nothing about it.
                if (job.IsDisabled)
                {
                    LoggingService.LogMessage("Info", string.Format(HttpContext.GetGlobalResourceObject("HPWFMPage", "JobNotDisabled").ToString(), job.DisplayName));
                }
            }
            else
            {
                this.SpanStartJobValue.Text = "0";
            }
        }

        #region SaveSettings
        /// <summary>
        /// Saves in this order: site filter, job schedule, log limits, license keys, mail list,
        /// then both property collections, then the time zone. An exception partway through stops
        /// the later steps, but the job.Update call has already stored the new schedule.
        /// </summary>
        private void cmdSave_Click(object sender, EventArgs e)
        {
            try
            {
                // Propertis saving
                PropertyCollection AppSettings = new PropertyCollection().GetSaveProperty();
                var AppSettingsConst = new PropertyCollectionConst().GetSaveProperty();

                // The checked state of the whole tree, as posted back through view state, becomes
                // the new filter data set.
                AppSettings.FilterDataJob = FilterData.GetFilterData(this.TreeView1.Nodes);

                if (job != null)
                {
                    // Every save replaces the job's schedule with a minute schedule, whatever type
                    // it had before, using the interval typed in the box; for example, "15" gives
                    // Interval 15. BeginSecond 0 and EndSecond 59 let the job start at any second
                    // within the minute.
                    SPMinuteSchedule MinuteSchedule = new SPMinuteSchedule
                    {
                        BeginSecond = 0,
                        EndSecond = 59,
                        Interval = Int32.Parse(SpanStartJobValue.Text)
                    };
                    job.Schedule = MinuteSchedule;

                    job.Update();

                    if (job.IsDisabled)
                    {
                        LoggingService.LogMessage("Info", string.Format(HttpContext.GetGlobalResourceObject("HPWFMPage", "JobNotDisabled").ToString(), job.DisplayName));
                    }
                }

                // These limits are set only on the in-memory settings object; nothing is stored
                // until UpdateProperty is called below.
                AppSettingsConst.LimitMinutly = Int32.Parse(LogLimitMinutly.Text);
                AppSettingsConst.LimitHourly = Int32.Parse(LogLimitHourly.Text);
                AppSettingsConst.LimitDayly = Int32.Parse(LogLimitDayly.Text);

                // This call can throw when the typed keys mix license types; the throw skips both
                // UpdateProperty calls, so none of the property changes from this save are stored.
                SaveLicenseKeys(ref AppSettingsConst);

                AppSettingsConst.NotificationMails = new List<string>(txtSendMail.Text.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));

                AppSettings.UpdateProperty();
                AppSettingsConst.UpdateProperty();

                // Runs after both property collections are stored; it loads its settings through
                // GetSaveProperty itself, so it works from that data and not from the objects
                // above.
                ChangeTZ();

                LoggingService.LogMessage("Info", HttpContext.GetGlobalResourceObject("HPWFMPage", "SettingsSave").ToString());
            }
            catch (Exception ex)
            {
                // Walks to the innermost exception only to log its message and stack trace; the
                // bare throw below still rethrows the original exception that was caught.
                while (ex.InnerException != null)
                    ex = ex.InnerException;
                LoggingService.LogError("Error", ex.Message, ex.StackTrace);
                throw;
            }
        }
        #endregion SaveSettings

        #region PopulateTreeView
        /// <summary>
        /// Builds one root node, one child per content web application with its site collections
        /// beneath it, and finally a child for Central Administration. A box is ticked according to
        /// the "All", "Half" and "Exclude" tables of the data set.
        /// </summary>
        private void PopulateTreeView(DataSet ds)
        {
            bool flagActiveWeb, flagAll, flagDisableWeb, flagActiveSite, flagDisableSite, flafShowCAWebApp;
            // Uses the farm's SPWebService to list the web applications; Central Administration is
            // added separately after the loop.
            SPWebService webService = SPFarm.Local.Services.GetValue<SPWebService>();

            String TreeViewAllString = HttpContext.GetGlobalResourceObject("HPWFMPage", "TreeViewAll").ToString();
            // The root node's value is Guid.Empty as a string. SelectAction None on every node
            // stops a click on the text from selecting it or posting back, so only the checkboxes
            // carry meaning.
            TreeNode parentNode = new TreeNode(TreeViewAllString, Guid.Empty.ToString())
            {
                SelectAction = TreeNodeSelectAction.None
            };
            // DataRowCollection.Contains looks up rows by primary key, so each of the three tables
            // needs a primary key for these lookups to work. A Guid.Empty row in "All" ticks the
            // root and lets every node below it be ticked.
            flagAll = ds.Tables["All"].Rows.Contains(Guid.Empty.ToString());
            if (flagAll)
            {
                parentNode.Checked = true;
            }
            
            LoggingService.LogMessage("Info", "Begin populate");
            foreach (SPWebApplication webApp in webService.WebApplications)
            {
                LoggingService.LogMessage("Info", string.Format("{0} - {1} : 1", webApp.Id, webApp.DisplayName));
    
                TreeNode parentNodeWebApp = new TreeNode(webApp.DisplayName, webApp.Id.ToString())
                {
                    SelectAction = TreeNodeSelectAction.None,
                };

                // Make all subsites of the parent (analog method expand all)
                #region Make subsites
                //checked = checkbox true
                flagActiveWeb = !ds.Tables["Half"].Rows.Contains(webApp.Id.ToString());
                // The flags are reassigned for each web application. An application's box is
                // ticked only when it is in neither "Half" nor "Exclude", and either the root or
                // the application itself is in "All".
                flagDisableWeb = !ds.Tables["Exclude"].Rows.Contains(webApp.Id.ToString());
                flafShowCAWebApp = ds.Tables["All"].Rows.Contains(webApp.Id.ToString());
                if (flagActiveWeb && flagDisableWeb)
                {
                    if (flagAll || flafShowCAWebApp)
                    {
                        parentNodeWebApp.Checked = true;
                    }
                }

                foreach (SPSite site in webApp.Sites)
                {
                    LoggingService.LogMessage("Info", string.Format("{0} - {1} : 2", site.ID, site.Url));

                    // A site collection's box is ticked when the root, its web application or the
                    // site itself is in "All", and the site is not in "Exclude". For example, if
                    // the application is in "All" and the site is in "Exclude", the application is
                    // ticked and the site is not.
                    flagActiveSite = ds.Tables["All"].Rows.Contains(site.ID);
                    flagDisableSite = !ds.Tables["Exclude"].Rows.Contains(site.ID.ToString());

                    TreeNode node = new TreeNode(site.Url, site.ID.ToString())
                    {
                        SelectAction = TreeNodeSelectAction.None
                    };

                    if (flagAll || flafShowCAWebApp || flagActiveSite)
                    {
                        if (flagDisableSite)
                        { 
                            node.Checked = true;
                        }
                    }

                    parentNodeWebApp.ChildNodes.Add(node);
                    // Each SPSite returned while enumerating Sites is disposed once its URL and ID
                    // have been read, to release its resources.
                    site.Dispose();
                }
                    #endregion Make subsites
                // The application node is attached after all of its sites, so the root receives
                // complete subtrees.
                parentNode.ChildNodes.Add(parentNodeWebApp);
            }

            #region webapp for CA
            SPWebApplication webAppCA = SPAdministrationWebApplication.Local;
            LoggingService.LogMessage("Info", string.Format("{0} - {1} : 1", webAppCA.Id, webAppCA.DisplayName));

            TreeNode parentNodeWebAppCA = new TreeNode(webAppCA.DisplayName, webAppCA.Id.ToString())
            {
                SelectAction = TreeNodeSelectAction.None,
            };

            // Make all subsites of the parent (analog method expand all)
            #region Make subsites
            //checked = checkbox true
            flafShowCAWebApp = ds.Tables["All"].Rows.Contains(webAppCA.Id.ToString());
            flagActiveWeb = !ds.Tables["Half"].Rows.Contains(webAppCA.Id.ToString());
            flagDisableWeb = !ds.Tables["Exclude"].Rows.Contains(webAppCA.Id.ToString());
            // Uses the same rule as the loop above, with the two checks nested the other way
            // round: ticked when the root or Central Administration is in "All", and it is in
            // neither "Half" nor "Exclude".
            if (flagAll || flafShowCAWebApp)
            {
                if (flagActiveWeb && flagDisableWeb)
                {
                    parentNodeWebAppCA.Checked = true;
                }
            }

            foreach (SPSite site in webAppCA.Sites)
            {
                LoggingService.LogMessage("Info", string.Format("{0} - {1} : 2", site.ID, site.Url));

                flagActiveSite = ds.Tables["All"].Rows.Contains(site.ID);
                flagDisableSite = !ds.Tables["Exclude"].Rows.Contains(site.ID.ToString());

                TreeNode nodeCA = new TreeNode(site.Url, site.ID.ToString())
                {
                    SelectAction = TreeNodeSelectAction.None
                };

                if (flagAll || flafShowCAWebApp || flagActiveSite)
                {
                    if (flagDisableSite)
                    {
                        nodeCA.Checked = true;
                    }
                }
                parentNodeWebAppCA.ChildNodes.Add(nodeCA);
                site.Dispose();
            }
            
            #endregion Make subsites

            LoggingService.LogMessage("Info", "End populate");
            // Central Administration is always the last child of the root, and the root is the
            // only top-level node added to the tree.
            parentNode.ChildNodes.Add(parentNodeWebAppCA);
            this.TreeView1.Nodes.Add(parentNode);
            #endregion webapp for CA
        }
        #endregion PopulateTreeView

        #region Clear logs systemfunction
        /// <summary>
        /// Starts a log clear by running the Vsos job at once. The license and running-state check
        /// from Page_Load is repeated here, because a postback can arrive after the state has
        /// changed.
        /// </summary>
        protected void ClearLogsButton_Click(object sender, EventArgs e)
        {
            PropertyCollectionConst AppSettings = new PropertyCollectionConst().GetSaveProperty();
            if (!WebHelper.GetVsosStatusStarted() && AppSettings.Licensing.Licensed)
            {
                // Runs the timer job and property changes under elevated privileges, with the
                // application pool identity.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    // The job is looked up by name and cast with "as", so a job of another type
                    // gives null and nothing is done.
                    var job = SPAdministrationWebApplication.Local.JobDefinitions.FirstOrDefault(j => j.Name == "HarePoint_WorkflowMonitor_Vsos") as global::HarePoint.WorkflowMonitor.Actions.Vsos;
                    // The running state is checked again just before the job is started, inside
                    // the elevated block.
                    if (job != null && !WebHelper.GetVsosStatusStarted())
                    {
                        // The "clear" flag is set on the Central Administration web application,
                        // and the run flags are set on the job. Local.Update stores the web
                        // application's properties only after RunNow has been called.
                        SPAdministrationWebApplication.Local.Properties["clear"] = true;
                        job.Properties["rewrite"] = true;
                        job.Properties["run"] = true;
                        job.IsDisabled = false;
                        job.RunNow();
                        SPAdministrationWebApplication.Local.Update();
                        // The confirmation label is shown only when the job was actually started.
                        labelClearRun.Visible = true;
                    }
                });
            }
        }
        #endregion Clear logs systemfunction

        /// <summary>
        /// When the selected zone differs from the stored one, it starts the Vsos job to
        /// re-aggregate data, stores the new zone, and moves the hourly and daily graph jobs' run
        /// windows. It does nothing while the Vsos job is running or the product is unlicensed.
        /// </summary>
        protected void ChangeTZ()
        {
            var AppSettings = new PropertyCollectionConst().GetSaveProperty();

            if (!WebHelper.GetVsosStatusStarted() && AppSettings.Licensing.Licensed)
            {
                SPTimeZone zoneOld = AppSettings.TimeZone; // look this zones
                SPTimeZone zoneNew = WebHelper.GetTimeZoneById(ddlTimeZone.SelectedValue); // looked this zones
                // Zones are compared by ID; picking the same zone again does nothing, and the
                // confirmation label stays hidden.
                if (zoneOld.ID != zoneNew.ID)
                {
                    // Daily re-aggregation is always requested. Hourly re-aggregation is requested
                    // only when the old or new zone's Bias, in minutes, is not a whole number of
                    // hours. For example, a Bias of -330 gives -330 % 60 = -30, so the flag is
                    // set; a Bias of 60 gives 0.
                    bool flagDay = true;
                    bool flagHour = false;
                    var biasOld = zoneOld.Information;

                    if (biasOld.Bias % 60 != 0 || zoneNew.Information.Bias % 60 != 0)
                    {
                        flagHour = true;
                    }

                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        global::HarePoint.WorkflowMonitor.Actions.Vsos jobVsos = null;
                        SPJobDefinition jobHour = null;
                        SPJobDefinition jobDay = null;
                        // A single pass over the job definitions picks out the three jobs by exact
                        // name; each one that is not found stays null, and its step below is
                        // skipped.
                        foreach (SPJobDefinition job in SPAdministrationWebApplication.Local.JobDefinitions)
                        {
                            if (job.Name == "HarePoint_WorkflowMonitor_Vsos")
                            {
                                jobVsos = job as global::HarePoint.WorkflowMonitor.Actions.Vsos;
                            }
                            if (job.Name == "HarePoint_WorkflowMonitor_Graph_Hourly")
                            {
                                jobHour = job;
                            }
                            if (job.Name == "HarePoint_WorkflowMonitor_Graph_Daily")
                            {
                                jobDay = job;
                            }
                        }

                        // Nothing below runs without the Vsos job. The new zone is stored only on
                        // this path, so a missing job leaves the old zone in place.
                        if (jobVsos != null && !WebHelper.GetVsosStatusStarted())
                        {
                            // The two re-aggregation flags go on the Central Administration web
                            // application's properties, which Local.Update stores further down.
                            SPAdministrationWebApplication.Local.Properties["hourReagregate"] = flagHour;
                            SPAdministrationWebApplication.Local.Properties["dayReagregate"] = flagDay;
                            jobVsos.Properties["rewrite"] = true;
                            jobVsos.Properties["run"] = true;
                            jobVsos.IsDisabled = false;
                            jobVsos.RunNow(); //call clear is job or button
                            AppSettings.TimeZone = zoneNew;
                            AppSettings.UpdateProperty();
                            SPAdministrationWebApplication.Local.Update();

                            if (jobHour != null)
                            {
                                // Two fixed offsets, 0:02 and 0:07, pass through
                                // WebHelper.ConvertTS with the new zone, and only their minute
                                // parts become the hourly job's BeginMinute and EndMinute.
                                TimeSpan jobHourOldTime = WebHelper.ConvertTS(new TimeSpan(0,2,0), zoneNew);
                                TimeSpan jobHourNewTime = WebHelper.ConvertTS(new TimeSpan(0,7,0), zoneNew);

                                SPHourlySchedule hourSchecule = new SPHourlySchedule()
                                {
                                    BeginMinute = jobHourOldTime.Minutes,
                                    EndMinute = jobHourNewTime.Minutes
                                };
                                jobHour.Schedule = hourSchecule;

                                jobHour.Update();
                            }

                            if (jobDay != null)
                            {
                                // The daily window works the same way with 0:08 and 1:00, using
                                // both the hour and minute parts of each converted value.
                                TimeSpan jobDayOldTime = WebHelper.ConvertTS(new TimeSpan(0,8,0), zoneNew);
                                TimeSpan jobDayNewTime = WebHelper.ConvertTS(new TimeSpan(1, 0, 0), zoneNew);

                                SPDailySchedule daySchecule = new SPDailySchedule()
                                {
                                    BeginHour = jobDayOldTime.Hours,
                                    BeginMinute = jobDayOldTime.Minutes,
                                    EndHour = jobDayNewTime.Hours,
                                    EndMinute = jobDayNewTime.Minutes
                                };
                                jobDay.Schedule = daySchecule;

                                jobDay.Update();
                            }
                            // Shown only after the whole path above has run, including the Vsos
                            // job start and the rescheduling.
                            labelTZChange.Visible = true;
                        }
                    });
                }
            }  
        } // end ChangeTZ


        #region save keys

        /// <summary>
        /// Checks the typed keys, reports what changed compared with the stored license, and
        /// replaces the stored license only when the set of accepted keys differs.
        /// </summary>
        void SaveLicenseKeys(ref PropertyCollectionConst settings)
        {
            // Keys are split on whitespace, ';', ',' and '.', so none of these characters can
            // appear inside a key; empty pieces are dropped, so blank input gives an empty array.
            var keysToCheck = txtLicenseKeys.Text.Split(new[] { ' ', '\n', '\t', '\r', ';', ',', '.' }, StringSplitOptions.RemoveEmptyEntries);
            // The new LicenseInfo reuses the stored installation time and used trial keys, so only
            // the key list comes from the form.
            var existingLicense = new LicenseInfo(keysToCheck, settings.Licensing.InstallationTime, settings.Licensing.UsedTrialKeys);

            // Keys of different types together give LicenseType.Multiple. The error goes to the
            // status label and is also thrown, which makes cmdSave_Click log it and stop before
            // saving.
            if (existingLicense.LicenseType == LicenseType.Multiple)
            {
                lblLicenseStatus.Text = HttpContext.GetGlobalResourceObject("HPWFMPage", "MixKeysDifferentType").ToString();
                throw new Exception(HttpContext.GetGlobalResourceObject("HPWFMPage", "MixKeysDifferentType").ToString());
            }

            List<string> added, removed, kept;
            // Compares the keys LicenseInfo accepted with the stored keys; the added and removed
            // lists drive both the messages and the decision to replace the license.
            LicenseUtils.CompareSets(existingLicense.Keys, settings.Licensing.Keys, out kept, out added, out removed);

            List<string> bad, obtained;
            List<string> invalid;
            // Compares the accepted keys with the typed keys; only the third list of this call is
            // used, and it is reported as invalid.
            LicenseUtils.CompareSets(existingLicense.Keys, keysToCheck, out obtained, out bad, out invalid);

            var changes = new List<string>();
            foreach (string s in added)
                changes.Add(string.Format(HttpContext.GetGlobalResourceObject("HPWFMPage", "KeyAdded").ToString(), s));
            foreach (string s in removed)
                changes.Add(string.Format(HttpContext.GetGlobalResourceObject("HPWFMPage", "KeyRemoved").ToString(), s));
            foreach (string s in invalid)
                changes.Add(string.Format(HttpContext.GetGlobalResourceObject("HPWFMPage", "KeyInvalid").ToString(), s));

            // The messages are joined with ", ", and a period is added only when there is at least
            // one; with no changes the label is cleared.
            lblChangesOfLicense.Text = string.Join(", ", changes.ToArray()) + (changes.Count != 0 ? "." : "");

            // The license is replaced only when keys were added or removed, so input that changes
            // only the invalid keys leaves the stored license as it is.
            if (added.Count + removed.Count != 0)
            {
                settings.Licensing = existingLicense;
            }

            // Redraws the license labels from the possibly replaced license; this overwrites any
            // status text set earlier in the same request.
            UpdateLicensingText(settings);
        } // end saveLicenseKeys()
        #endregion
    } // end wfmsetting class 
} // end HarePoint.WorkflowMonitor.Admin.HarePoint
#pragma warning restore 1591
