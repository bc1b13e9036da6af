/*
 * Hosts the self-service profile form. It shows a TabsControl built from the site's stored tabs
 * and properties and fills it with directory data for the current user or, for admins, for a user
 * chosen in changeUserPicker. Edits are written back to storage. Settings, Properties, Tabs and
 * the admin flag are loaded once per request and kept in fields. The chosen user's login, SID and
 * number, the referring URL and verified credentials live in ViewState across postbacks. Page_Load
 * rebuilds TabsControl on every request before any click handler runs, because the handlers read
 * from it and refill it. Loading and saving go through a User object and are gated by CanWork.
 */
#region using
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using HarePoint.SelfService.PropertyStorages;
using HarePoint.SelfService.PropertyTypes;
using HarePoint.SelfService.UI;
using JetBrains.Annotations;
using Microsoft.SharePoint;
using System.Globalization;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Xml.Serialization;
using System.Xml;
using System.Text;
using System.IO;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using HarePoint.Extensions;
using System.Web.Hosting;
using System.Web.Security;
using System.Security.Principal;
using HarePoint.DirectoryServicesEx;
using HarePoint.Script.Serialization;
using Color = System.Drawing.Color;

#endregion

namespace HarePoint.SelfService
{
    [UsedImplicitly]
    public class UserControl : System.Web.UI.UserControl
    {
        /// <summary>
        /// Per-request caches that back IsAdmin, Properties, Settings and Tabs. A new control
        /// instance is created for each request, so these start empty on every request.
        /// </summary>
        private bool? isAdminCache;
        private PropertyCollection propertiesCache;
        private AppSettings settingsCache;
        private TabCollection tabsCache;

        #region Controls

        protected HyperLink linkTrial;
        protected TableRow rowStatus;
        protected Label lblStatus;
        protected HtmlGenericControl lblCount;
        protected Table tblMain;
        protected TableRow rowTabs;
        protected TableCell cellTabs;
        protected TableRow rowBtns;
        protected Button cmdChangeUser;
        protected Button cmdSave;
        protected Button cmdCancel;
        protected TableRow rowSubmit;
        protected TextBox txtPassword;
        protected Button cmdSubmit;
        protected Button cmdCancelSubmit;
        protected TableRow rowChangeUser;
        protected PeopleEditor changeUserPicker;
        protected HiddenField hiddenFilterResult;

        #endregion Controls

        #region Public methods

        /// <summary>
        /// Puts an account into the people picker. It does not switch users until
        /// btnChangeUser_Click reads it.
        /// </summary>
        public void SetUserName(string UserName)
        {
            changeUserPicker.CommaSeparatedAccounts = UserName;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Recreated in Page_Load on every request and replaced in btnChangeUser_Click. The click
        /// handlers always use the instance currently held here.
        /// </summary>
        protected UI.TabsControl TabsControl { get; private set; }

        /// <summary>
        /// Asks Settings once for the SharePoint current user and reuses the answer for the rest of
        /// the request.
        /// </summary>
        private bool IsAdmin
        {
            get
            {
                if (isAdminCache == null)
                    isAdminCache = Settings.IsAdmin(SPContext.Current.Web.CurrentUser);
                return isAdminCache.Value;
            }
        }

        /// <summary>
        /// Stored from Request.UrlReferrer only on the first GET. It can be null, and then
        /// btnSubmit_Click registers no redirect.
        /// </summary>
        private Uri PreviousPageUrl
        {
            get { return (Uri) ViewState["previousPageUrl"]; }
            set { ViewState["previousPageUrl"] = value; }
        }

        /// <summary>
        /// Restores the property set for this site URL and Constants.Version. ConfigureForAdmin is
        /// applied once at load, so every later reader sees the admin variant when the user is an
        /// admin.
        /// </summary>
        private PropertyCollection Properties
        {
            get
            {
                if (propertiesCache == null)
                {
                    propertiesCache = PropertyCollection.RestorePropertyCollection(SPContext.Current.Site.Url, Constants.Version);
                    if (IsAdmin)
                        propertiesCache.ConfigureForAdmin();
                }

                return propertiesCache;
            }
        }

        private AppSettings Settings
        {
            get { return settingsCache ?? (settingsCache = AppSettings.Restore(SPContext.Current.Site.Url)); }
        }

        /// <summary>
        /// Depends on Properties. Reading Tabs therefore also loads Properties, IsAdmin and
        /// Settings.
        /// </summary>
        private TabCollection Tabs
        {
            get { return tabsCache ?? (tabsCache = TabCollection.RestoreTabCollection(SPContext.Current.Site.Url, Properties)); }
        }

        private string UserLogin
        {
            // With no stored login, this defaults to the SharePoint current user, which is the
            // normal non-admin case.
            get { return ViewState["UserLogin"] as string ?? SPContext.Current.Web.CurrentUser.LoginName; }
            set { ViewState["UserLogin"] = value; }
        }

        private string UserSid
        {
            // Falls back to the current user's SID only when nothing is stored. An empty string is
            // not null, so after btnChangeUser_Click it returns "" rather than the current user's
            // SID.
            get { return ViewState["UserSid"] as string ?? SPContext.Current.Web.CurrentUser.Sid; }
            set { ViewState["UserSid"] = value; }
        }

        private int UserNumber
        {
            // Returns 0 until btnChangeUser_Click first increments it. It feeds the TabsControl
            // ID.
            get
            {
                if (ViewState["UserNumber"] != null)
                {
                    return (int)ViewState["UserNumber"];
                }
                return 0;
            }
            set
            {
                ViewState["UserNumber"] = value;
            }
        }

        #endregion Properties

        #region Events handlers

        protected void Page_Load(object sender, EventArgs e)
        {
            lblStatus.Text = string.Empty;

            tblMain.Style["margin-left"] = "4px";
            rowSubmit.Style["display"] = rowChangeUser.Style["display"] = "none";
            // A dynamic control must be added again on every request to take part in postback. The
            // ID suffix comes from UserNumber, so it stays stable across postbacks and changes
            // only when another user is selected. For example, it is "tabsControl0" at first and
            // "tabsControl1" after one switch.
            TabsControl = new HarePoint.SelfService.UI.TabsControl(Tabs)
            {
                ID = "tabsControl" + UserNumber.ToString(CultureInfo.InvariantCulture),
                Width = Unit.Pixel(640),
                ValidationGroup = "HarePointSelfService"
            };
            cellTabs.Controls.Add(TabsControl);

            // On a first GET, records the referrer, loads the form and shows the change-user
            // button only to admins. Postbacks keep the state restored from ViewState.
            if (!IsPostBack)
            {
                PreviousPageUrl = Request.UrlReferrer;
                InitializeForm();
                cmdChangeUser.Visible = IsAdmin;
            }

            Control control = null;
            string _ctrlName = String.Empty;

            // Finds which button caused the postback. An image button posts its name with ".x" and
            // ".y" suffixes, so those are removed before calling FindControl. The loop stops at
            // the first Button or ImageButton found.
            foreach (string item in Page.Request.Form)
            {
                if (item.EndsWith(".x") || item.EndsWith(".y"))
                {
                    _ctrlName = item.Substring(0, item.Length - 2);
                    control = Page.FindControl(_ctrlName);
                }
                else
                {
                    control = Page.FindControl(item);
                }
                if (control is Button || control is ImageButton) { break; }
            }

            //Skip js if I got FindControl other HarePoint.SS
            if (control == null || !control.AppRelativeTemplateSourceDirectory.Contains("HarePointSelfService"))
            {
                // IsAdmin is evaluated first, and it fills settingsCache through Settings, so the
                // field is set before ShowSelectionDialogFirst is read. The hiding script is
                // registered only when the postback did not come from this self-service control.
                if (IsAdmin && settingsCache.ShowSelectionDialogFirst)
                {
                    Page.ClientScript.EnsureStartupScriptIsRegistered(this.GetType(), "changeUserHide", "changeUserHide();", true);
                }
            }

            // Wires Save to the submit handler only when a credential from ViewState or from the
            // admin settings authenticates. The client check attributesAreValid() can cancel the
            // postback.
            if (HasSomeCredentials(Settings))
            {
                cmdSave.OnClientClick = "return attributesAreValid();";
                cmdSave.Click += new EventHandler(btnSubmit_Click);
            }
        }

        /// <summary>
        /// Checks the user filter again after rendering, this time for the SharePoint current user
        /// rather than the selected user. On rejection, it registers a client script that marks
        /// access as denied.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);
            using (var user = new User(SPContext.Current.Web.CurrentUser.LoginName, SPContext.Current.Web.CurrentUser.Sid, Settings.AdminCredentials))
            {
                if(Settings.UserFilter.Filter(SPContext.Current.Web.CurrentUser, user) == false)
                    Page.ClientScript.EnsureStartupScriptIsRegistered(this.GetType(), "addAccessDeniedStatus", "addAccessDeniedStatus();", true);
            }
        }

        /// <summary>
        /// Discards unsaved edits by refilling the tables from the directory. If the user's own
        /// credentials verify, they replace AdminCredentials in this request's Settings first.
        /// </summary>
        protected void btnCancel_Click(object sender, EventArgs e)
        {
            var cred = GetUserCredentials();
            if (cred != null)
                Settings.AdminCredentials = cred;
            using (var adUser = new User(UserLogin, UserSid, Settings.AdminCredentials))
            {
                TabsControl.FillTables(adUser);
            }
        }

        /// <summary>
        /// The account typed in the picker becomes the target user. The picker is then emptied so
        /// it does not carry over into the next postback.
        /// </summary>
        protected void btnChangeUser_Click(object sender, EventArgs e)
        {
            UserLogin = changeUserPicker.CommaSeparatedAccounts;
            UserSid = ""; // дабы инициилизация была согласно UserLogin
            changeUserPicker.CommaSeparatedAccounts = null;
            changeUserPicker.Accounts.Clear();
            changeUserPicker.Entities.Clear();
            changeUserPicker.ResolvedEntities.Clear();
            // Bumping the number gives the rebuilt TabsControl a new ID. The old control is
            // cleared from the cell and a fresh one is added before InitializeForm fills it.
            UserNumber++;

            cellTabs.Controls.Clear();
            TabsControl =
                new HarePoint.SelfService.UI.TabsControl(Tabs)
                {
                    ID =
                        "tabsControl" +
                        UserNumber.ToString(
                            CultureInfo.InvariantCulture),
                    Width = Unit.Pixel(640),
                    ValidationGroup = "HarePointSelfService"
                };
            cellTabs.Controls.Add(TabsControl);

            InitializeForm();

        }


        /// <summary>
        /// If the configured admin account does not authenticate, the user's own password is tried
        /// instead. With no valid password, the save stops and shows the invalid-password message.
        /// </summary>
        protected void btnSubmit_Click(object sender, EventArgs e)
        {
            using (var adminUser = new User(Settings.AdminCredentials.Login, Settings.AdminCredentials.Password,
                                             Settings.AdminCredentials.SID))
            {
                if (!adminUser.IsAuthenticated())
                {
                    var cred = GetUserCredentials();
                    if (cred == null)
                    {
                        lblStatus.ForeColor = Color.Red;
                        lblStatus.Text = Globals.GetLocalizedString("InvalidPasswordErrorMessage");
                        return;
                    }
                    Settings.AdminCredentials = cred;
                    cmdSave.OnClientClick = "return attributesAreValid();";
                    cmdSave.Click += new EventHandler(btnSubmit_Click);
                }
            }

            // The redirect is registered only when every store succeeded, redirection is enabled
            // and a referrer was recorded. JavaScriptSerializer turns the URL into a quoted
            // JavaScript string literal for the redirect(...) call.
            if (SavePropertyChanges())
                if (Settings.RedirectToPreviousPage && PreviousPageUrl != null)
                {
                    var serializer = new JavaScriptSerializer();
                    var jsRedirect = serializer.Serialize(PreviousPageUrl.AbsoluteUri);
                    Page.ClientScript.RegisterStartupScript(GetType(), "redirect", String.Format("redirect({0});", jsRedirect), true);
                }

            // Runs whether or not the save succeeded, so the form shows what the directory now
            // holds.
            using (var adUser = new User(UserLogin, UserSid, Settings.AdminCredentials))
            {
                TabsControl.FillTables(adUser);
            }
        }

        #endregion Events handlers

        #region Private methods

        /// <summary>
        /// Returns on the first failing check, in this order: user filter, license, server domain,
        /// user domain, directory access. The hidden field reports the filter result to the client.
        /// A failing license returns false with only linkTrial set, before any status text is
        /// written.
        /// </summary>
        private bool CanWork(AppSettings settings, User adUser)
        {
            if (!settings.UserFilter.Filter(SPContext.Current.Web.CurrentUser, adUser))
            {
                hiddenFilterResult.Value = "Fail";
                return false;
            }
            hiddenFilterResult.Value = "Success";

            if (settings.LicenseInfo.Licensed == false)
            {
                linkTrial.Text = Globals.GetLocalizedString("TrialHasExpiredRich");
                return false;
            }
            if (settings.LicenseInfo.LicenseType == HarePoint.Licensing.LicenseType.None || settings.LicenseInfo.LicenseType == HarePoint.Licensing.LicenseType.Trial)
            {
                // A trial with exactly one day left uses the singular text. Any other count is
                // formatted into the plural template in the web's locale, for example 5 gives the
                // "many days" text with {0} = 5.
                linkTrial.Text = settings.LicenseInfo.TrialDaysLeft == 1
                                     ? Globals.GetLocalizedString("TrialModeOneDayRich")
                                     : string.Format(SPContext.Current.Web.Locale, Globals.GetLocalizedString("TrialModeManyDaysRich"),
                                                     settings.LicenseInfo.TrialDaysLeft);
            }
            else
            {
                linkTrial.Text = String.Empty;
            }

            if (User.IsCurrentComputerInDomain() == false)
            {
                lblStatus.Text = string.Format(SPContext.Current.Web.Locale, "{0} {1}",
                    Globals.GetLocalizedString("ServerIsNotInADErrorMessage"),
                    Globals.GetLocalizedString("SelfServiceDisabled"));
                return false;
            }

            if (string.IsNullOrEmpty(adUser.Domain) || User.IsCurrentUserInDomain() == false)
            {
                lblStatus.Text = string.Format(SPContext.Current.Web.Locale, "{0} {1}",
                    Globals.GetLocalizedString("UserIsNotInADErrorMessage"),
                    Globals.GetLocalizedString("SelfServiceDisabled"));
                return false;
            }

            if (adUser.HasAccessToActiveDirectory() == false)
            {
                // The message depends on whether admin credentials are configured. With none, the
                // data simply cannot be loaded; with some, access is denied.
                lblStatus.Text =
                    Globals.GetLocalizedString(Credentials.IsNullOrEmpty(settings.AdminCredentials)
                                                   ? "CannotLoadUserInformationErrorMessage"
                                                   : "ADAccessDeniedErrorMessage");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns credentials cached in ViewState if there are any. Otherwise it checks the
        /// SharePoint current user's login with the password typed in txtPassword, and only on
        /// success saves those credentials in ViewState. It returns null when neither works.
        /// </summary>
        private Credentials GetUserCredentials()
        {
            var cred = RestoreCredentials();
            if (cred == null)
            {
                using (var user = new User(SPContext.Current.Web.CurrentUser.LoginName, txtPassword.Text,
                                           SPContext.Current.Web.CurrentUser.Sid))
                {
                    if (user.IsAuthenticated())
                    {
                        cred = new Credentials(SPContext.Current.Web.CurrentUser.LoginName, txtPassword.Text);
                        StoreCredentials(cred);
                    }
                }
            }
            return cred;
        }

        /// <summary>
        /// Accepts either a cached user credential or the configured admin credential, whichever
        /// authenticates first. Both are checked live with IsAuthenticated.
        /// </summary>
        private bool HasSomeCredentials(AppSettings settings)
        {
            var cred = RestoreCredentials();
            if (cred != null)
            {
                using (var user = new User(cred.Login, cred.Password, cred.SID))
                {
                    if (user.IsAuthenticated())
                        return true;
                }
            }
            using (var user = new User(settings.AdminCredentials.Login, settings.AdminCredentials.Password,
                                       settings.AdminCredentials.SID))
            {
                if (user.IsAuthenticated())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// When the User reports neither NTLM nor supplied credentials, the load runs inside
        /// HostingEnvironment.Impersonate, which acts as the worker process identity.
        /// </summary>
        private void InitializeForm()
        {
            using (var adUser = new User(UserLogin, UserSid, Settings.AdminCredentials))
            {
                bool ntlmMixAccess = adUser.isNTLMorCredentialsSupplied;
                
                if (ntlmMixAccess)
                    LoadData(adUser);
                else
                {
                    using (HostingEnvironment.Impersonate())
                    {
                        LoadData(adUser);
                    }
                }
            }

        }
        /// <summary>
        /// On success, the tables are filled and the controls enabled. On failure, the tables are
        /// cleared, the controls disabled and the status is shown in red with the text CanWork set.
        /// </summary>
        private void LoadData(User adUser)
        {
            SPContext.Current.Web.SafeEnsureUser(UserLogin);
            if (CanWork(Settings, adUser))
            {
                TabsControl.FillTables(adUser);
                TabsControl.Enabled = true;
                cmdSave.Enabled = true;
                cmdCancel.Enabled = true;
                cmdChangeUser.Enabled = true;
            }
            else
            {
                TabsControl.ClearTables();
                lblStatus.ForeColor = Color.Red;
                TabsControl.Enabled = false;
                cmdSave.Enabled = false;
                cmdCancel.Enabled = false;
                cmdChangeUser.Enabled = false;
            }
 
        }

        private Credentials RestoreCredentials()
        {
            if (ViewState["credentials"] == null) return null;
            // Asks ASP.NET to encrypt view state for this page, because the credentials are being
            // carried in it.
            Page.RegisterRequiresViewStateEncryption();

            // The stored value is the XML string written by StoreCredentials, read back through
            // XmlSerializer.
            var xmlCred = ViewState["credentials"].ToString();

            var serializer = new XmlSerializer(typeof(Credentials));
            using (var stream = new StringReader(xmlCred))
            using (var reader = XmlReader.Create(stream))
                return serializer.Deserialize(reader) as Credentials;
        }

        /// <summary>
        /// Chooses the identity for SaveData by the same rule InitializeForm uses for loading.
        /// </summary>
        private bool SavePropertyChanges()
        {
            using (var adUser = new User(UserLogin, UserSid, Settings.AdminCredentials))
            {
                Boolean ntlmMixAccess = adUser.isNTLMorCredentialsSupplied;

                if (ntlmMixAccess) return SaveData(adUser);
                using (HostingEnvironment.Impersonate())
                    return SaveData(adUser);

            }
        }

        /// <summary>
        /// Compares each editable, non-photo property with its stored value and stores the ones
        /// that differ. Every attempted change is recorded, even when the store fails. The method
        /// returns true only if no store threw.
        /// </summary>
        private bool SaveData(User user)
        {
            List<Change> changes = new List<Change>();
            bool errors = false;
            foreach (var tab in Tabs)
            {
                foreach (var property in tab.Properties)
                    if (!property.IsReadOnly && (property.Syntax != PropertySyntax.Photo))
                    {
                        var oldPropertyValue = PropertyStorageManager.GetPropertyValue(user, property);
                        var newPropertyValue = TabsControl.GetValue(tab, property, user);
                        // The comparison is null-safe in both directions. For example, an old
                        // value of null and a new value of "" count as a change, because
                        // "".Equals(null) is false. Two nulls do not count.
                        if ((oldPropertyValue != null && !oldPropertyValue.Equals(newPropertyValue)) || (newPropertyValue != null && !newPropertyValue.Equals(oldPropertyValue)))
                        {
                            // Null values are recorded as empty strings in the change entry.
                            Change change = new Change(property.DisplayName, property.Storage, property.PropertyName, oldPropertyValue == null ? string.Empty : oldPropertyValue.ToString(), newPropertyValue == null ? string.Empty : newPropertyValue.ToString());
                            try
                            {
                                PropertyStorageManager.StorePropertyValue(user, property, newPropertyValue);
                            }
                            catch (Exception ex)
                            {
                                change.Fail(ex);
                                errors = true;
                            }
                            finally
                            {
                                changes.Add(change);
                            }
                        }

                        if (property.AdditionalProperty != null)
                        {
                            // The additional multi-valued property is compared in order with
                            // SequenceEqual, so the same values in a different order also count as
                            // a change.
                            var oldAdditionalPropertyValue = user.GetMultiPropertyValue(property).Cast<string>();
                            var newAdditionalPropertyValue = TabsControl.GetMultiValue(tab, property);

                            if (!newAdditionalPropertyValue.SequenceEqual(oldAdditionalPropertyValue))
                            {
                                // The display name gets the localized prefix, and both value lists
                                // are joined with "; " for the log.
                                Change change = new Change(
                                    string.Format(SPContext.Current.Web.Locale, "{0} {1}", Globals.GetLocalizedString("AdditionalPropertyDisplayNamePrefix"), property.DisplayName)
                                    , property.Storage, property.AdditionalProperty, string.Join("; ", oldAdditionalPropertyValue.ToArray()), string.Join("; ", newAdditionalPropertyValue.ToArray()));

                                try
                                {
                                    user.SetADMultiPropertyValue(property.AdditionalProperty, newAdditionalPropertyValue);
                                }
                                catch (Exception ex)
                                {
                                    change.Fail(ex);
                                    errors = true;
                                }
                                finally
                                {
                                    changes.Add(change);
                                }
                            }
                        }
                    }
            }

            if (errors)
            {
                lblStatus.ForeColor = Color.Red;
                lblStatus.Text = Globals.GetLocalizedString("CannotSaveChangesErrorMessage");
            }
            else
            {
                lblStatus.ForeColor = Color.Green;
                lblStatus.Text = Globals.GetLocalizedString("SaveChangesSuccessMessage");
            }
            // A log entry is written only when something was attempted and logging is enabled. An
            // individual email summary is sent only when the summary mode is Individual.
            if (changes.Any())
            {
                var log = new ChangeCollection(SPContext.Current.Site.Url, SPContext.Current.Web.SafeEnsureUser(UserLogin), SPContext.Current.Web.CurrentUser, changes);
                if (Settings.EnableLogs)
                {
                    AppLog.Write(log);
                    if (Settings.SendLogSummary == LogSummary.Individual)
                        AppLog.SendEmail(log);
                }
            }
            return errors == false;
        }

        /// <summary>
        /// Serializes the credentials to XML and keeps them in ViewState under "credentials", where
        /// RestoreCredentials reads them back. View-state encryption is requested for this page.
        /// </summary>
        private void StoreCredentials(Credentials cred)
        {
            var sb = new StringBuilder();
            var serializer = new XmlSerializer(typeof(Credentials));
            using (var writer = XmlWriter.Create(sb))
                serializer.Serialize(writer, cred);
            Page.RegisterRequiresViewStateEncryption();
            ViewState["credentials"] = sb.ToString();
        }

        #endregion Private methods
    }
}
