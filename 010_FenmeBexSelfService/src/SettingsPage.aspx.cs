/*
 * Renders and saves a site collection's self-service settings page. On every request Page_Load
 * restores the stored AppSettings for the current site. On the first request it also sets up the
 * validators, fills the controls from those settings and checks that the helper lists exist. On
 * postback the custom validators record failures in validationFailed, and cmdSave_Click then
 * copies every control back into the same settings object before persisting it with Update.
 * License key changes can keep the user on the page through messageShown, or abort the save by
 * throwing SaveSettingsException.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Security.Permissions;
using System.Web.UI;
using System.Web.UI.WebControls;
using HarePoint.Diagnostics;
using HarePoint.Extensions;
using HarePoint.Licensing;
using HarePoint.Script.Serialization;
using HarePoint.SelfService.PropertyStorages;
using JetBrains.Annotations;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace HarePoint.SelfService.Layouts
{
    [UsedImplicitly]
    public class SettingsPage : LayoutsPageBase
    {
        /// <summary>
        /// Returning true restricts the page to site collection administrators.
        /// </summary>
        protected override bool RequireSiteAdministrator
        {
            [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Shown in the password box in place of the stored password; when the box still holds this
        /// exact value on save, the stored password is left untouched.
        /// </summary>
        private const string EncryptedPasswordPlaceholder = "AC0B0D26";

        /// <summary>
        /// Maps a text box ID to its allowed integer range; PrepareValidators looks validators up
        /// here by their ControlToValidate value, so the keys must match those control IDs exactly.
        /// </summary>
        private static readonly Dictionary<string, Range<int>> Bounds =
            new Dictionary<string, Range<int>>
            {
                { "txtMaxPhotoWidth", new Range<int>(16, 1024) },
                { "txtMaxPhotoHeight", new Range<int>(16, 768) },
                { "txtMaxPhotoSize", new Range<int>(0, SelfService.User.PropertyUpperRange("thumbnailPhoto")) }
            };

        /// <summary>
        /// Set by SaveLicenseKeys when there are license changes to report; cmdSave_Click then
        /// redisplays the page instead of redirecting, so the message stays visible.
        /// </summary>
        private bool messageShown;
        /// <summary>
        /// Shared across requests; used only to turn list URLs into JavaScript string literals.
        /// </summary>
        private static JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
        /// <summary>
        /// Loaded fresh in every Page_Load, so handlers on a postback read and modify the stored
        /// values, not a cached copy.
        /// </summary>
        private AppSettings settings;
        /// <summary>
        /// Set by ValidateCredentials or ValidatePeopleEditor; cmdSave_Click returns early when it
        /// is true, so nothing is saved.
        /// </summary>
        private bool validationFailed;
        #region UI elements

        protected Label adConnectionDesc;

        protected TextBox txtAdminName;
        protected TextBox txtAdminPassword;

        protected CheckBox chkRedirectToPreviousPage;
        protected TextBox txtPageTitle;
        protected TextBox txtPersonalActionTitle;
        protected TextBox txtPersonalActionDescription;
        protected RadioButton radioPersonalActionDefaultUrl;
        protected RadioButton radioPersonalActionRelativeUrl;
        protected TextBox txtPersonalActionRelativeUrl;
        protected RadioButton radioPersonalActionAbsoluteUrl;
        protected TextBox txtPersonalActionAbsoluteUrl;
        protected Button cmdShowHideIcon;
        protected Button cmdEditTabList;
        protected Label lblTabsError;
        protected Button cmdEditPropertyList;
        protected Label lblPropertiesError;
        protected Button cmdUpdateAvailablePropertyList;
        protected Label lblAvailableProperties;

        protected DropDownList lstShowPhotos;
        protected DropDownList lstUpdatePhotos;
        protected CheckBox chkAllowUsersChangePhotoSize;
        protected TextBox txtMaxPhotoWidth;
        protected RequiredFieldValidator maxPhotoWidthRequiredValidator;
        protected RangeValidator maxPhotoWidthRangeValidator;
        protected TextBox txtMaxPhotoHeight;
        protected RequiredFieldValidator maxPhotoHeightRequiredValidator;
        protected RangeValidator maxPhotoHeightRangeValidator;
        protected TextBox txtMaxPhotoSize;
        protected RequiredFieldValidator photoSizeRequiredValidator;
        protected RangeValidator photoSizeRangeValidator;
        protected RadioButton radioIncludeFilter;
        protected RadioButton radioExcludeFilter;
        protected PeopleEditor usersEditor;
        protected PeopleEditor adminsEditor;

        protected TableRow rowWorkflowSettings;
        protected DropDownList lstWorkflow;

        protected CheckBox chkEnableLogs;
        protected TextBox txtLogEntryMaxAge;
        protected TextBox txtLogEntryMaxCount;
        protected RadioButton radioLogSummaryNever;
        protected RadioButton radioLogSummaryImmediately;
        protected RadioButton radioLogSummaryDaily;
        protected RadioButton radioLogSummaryWeekly;
        protected RadioButton radioLogSummaryMonthly;
        protected Label lblLogSummaryMail;
        protected TextBox txtLogSummaryMail;
        protected CustomValidator txtLogSummaryMailValidator;
        protected Button cmdViewLogs;
        protected Label lblLogsError;

        protected Label lblVersion;
        protected Label lblTrial;
        protected Label lblLicenseStatus;
        protected TextBox txtLicenseKeys;
        protected Label lblChangesOfLicense;
        
        protected Button cmdSave;
        protected Button cmdCancel;
        #endregion

        #region Events

        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs on postbacks too, because the validators and save handlers compare the posted
            // values against the stored settings.
            settings = AppSettings.Restore(SPContext.Current.Site.Url);

            if (!IsPostBack)
            {
                PrepareValidators();

                // Starts at index 1, so the first item is never disabled; every other item stays
                // enabled only if its value converts to a storage type that PropertyStorageManager
                // currently offers.
                for (int i = 1; i < lstUpdatePhotos.Items.Count; i++)
                {
                    ListItem item = lstUpdatePhotos.Items[i];
                    // The lambda reads Items[i] while Any runs, which happens before i changes, so
                    // it looks at the same item as item.
                    item.Enabled =
                        PropertyStorageManager.AvailableStorageTypes.Any(
                            storageType => storageType == StorageConverter.ToStorageType(lstUpdatePhotos.Items[i].Value));
                }

                InitWorkflowControls();
                FillControls();
                CheckEnvironmentErrorsAndSetListUrls();
            }
        }

        protected void ShowOrHideIconInMenu(object sender, EventArgs e)
        {
            var site = SPContext.Current.Site;
            // The previous flag is kept so the feature change can be made under unsafe updates and
            // the site returned to its earlier state afterwards.
            var oldUnsafeUpdates = site.AllowUnsafeUpdates;

            site.AllowUnsafeUpdates = true;

            try
            {
                // Toggles the menu icon feature: removes it when active, adds it otherwise;
                // FillPersonalActionSettings labels the button to match.
                if (SPContext.Current.SiteFeatures.Contains(Constants.MenuIconFeatureId))
                {
                    site.Features.Remove(Constants.MenuIconFeatureId);
                }
                else
                {
                    site.Features.Add(Constants.MenuIconFeatureId);
                }
            }
            catch (Exception ex)
            {
                using (var log = Globals.CreateLogWriter())
                {
                    log.WriteError("Can't activate/deactivate menu icon feature.", ex);
                }
            }

            // The catch absorbs and logs the failure, so this restore runs after either branch or
            // after a logged error.
            site.AllowUnsafeUpdates = oldUnsafeUpdates;

            // Redirects back to this page so the button text is recomputed from the new feature
            // state.
            Response.Redirect(Globals.CombineUrls(SPContext.Current.Site.Url, "_layouts", "HarePointSelfService/SettingsPage.aspx"));
        }

        protected void ValidateAdmins(object sender, ServerValidateEventArgs args)
        {
            ValidatePeopleEditor(sender, args, adminsEditor);
        }

        protected void ValidateCredentials(object sender, ServerValidateEventArgs args)
        {
            // An empty login means no admin account is configured, which is accepted without
            // checking Active Directory.
            if (String.IsNullOrEmpty(txtAdminName.Text))
            {
                args.IsValid = true;
                return;
            }

            // An unchanged login with the untouched placeholder means the stored credentials are
            // being kept, so they are not authenticated again.
            if (txtAdminName.Text == settings.AdminCredentials.Login && txtAdminPassword.Text == EncryptedPasswordPlaceholder)
            {
                args.IsValid = true;
                return;
            }

            var validator = sender as CustomValidator;
            var credentails = new Credentials(txtAdminName.Text, txtAdminPassword.Text);

            // New credentials pass only if the account can reach Active Directory and
            // authenticates; otherwise the validator shows a localized error and validationFailed
            // blocks the save.
            using (var admin = new User(credentails.Login, credentails.Password, credentails.SID))
            {
                if (!admin.HasAccessToActiveDirectory() || !admin.IsAuthenticated())
                {
                    validator.Text = Globals.GetLocalizedString("InvalidUsernameOrPasswordErrorMessage");
                    validationFailed = true;
                    args.IsValid = false;
                }
                else
                {
                    args.IsValid = true;
                }
            }
        }

        protected void ValidateFilter(object sender, ServerValidateEventArgs args) 
        {
            ValidatePeopleEditor(sender, args, usersEditor);
        }

        protected void cmdCancel_Click(object sender, EventArgs e)
        {
            Response.Redirect(Globals.CombineUrls(SPContext.Current.Site.Url, "_layouts", "settings.aspx"));
        }

        protected void cmdSave_Click(object sender, EventArgs args)
        {
            if (validationFailed)
            {
                return;
            }

            try
            {
                // With no admin login, the value attribute is cleared so FillControls on a
                // redisplay cannot leave the placeholder rendered in the password box.
                if (String.IsNullOrEmpty(txtAdminName.Text))
                {
                    txtAdminPassword.Attributes.Add("value", String.Empty);
                }

                // Credentials are replaced when either the login or the password box changed. For
                // example, same login with a newly typed password gives new Credentials; same
                // login with the placeholder keeps the stored ones.
                if (txtAdminName.Text != settings.AdminCredentials.Login || txtAdminPassword.Text != EncryptedPasswordPlaceholder)
                {
                    settings.AdminCredentials = new Credentials(txtAdminName.Text, txtAdminPassword.Text);
                }
                
                SavePersonalActionSettings();

                settings.ShowAllPhotos = lstShowPhotos.SelectedValue == "all";
                settings.UpdateAllPhotos = lstUpdatePhotos.SelectedValue == "all";
                // The list is rebuilt on every save; it holds one storage type when a single
                // target is chosen and stays empty when all are updated.
                settings.UpdatePhotos = new List<StorageType>();

                if (!settings.UpdateAllPhotos)
                {
                    settings.UpdatePhotos.Add(StorageConverter.ToStorageType(lstUpdatePhotos.SelectedValue));
                }

                settings.AllowUsersChangePhotoSize = chkAllowUsersChangePhotoSize.Checked;
                // Int32.Parse throws FormatException on empty or non-numeric text, and only
                // SaveSettingsException is caught below.
                settings.MaxPhotoSize = new Size(
                    Int32.Parse(txtMaxPhotoWidth.Text, CultureInfo.CurrentCulture),
                    Int32.Parse(txtMaxPhotoHeight.Text, CultureInfo.CurrentCulture));
                settings.MaxPhotoLength = Int32.Parse(txtMaxPhotoSize.Text, CultureInfo.CurrentCulture);
                settings.UserFilter = new UserFilter(usersEditor.ResolvedEntities.Cast<PickerEntity>(),
                                                     radioIncludeFilter.Checked
                                                         ? UserFilterType.Include
                                                         : UserFilterType.Exclude);
                // Built without a filter type, unlike UserFilter above, from whatever accounts the
                // admins editor resolved.
                settings.AdminFilter = new UserFilter(adminsEditor.ResolvedEntities.Cast<PickerEntity>());

                // Index 0 is treated as the no-workflow choice and stored as null; FillControls
                // maps a missing value back to "None".
                settings.OnChangeWorkflowName = lstWorkflow.SelectedIndex == 0 ? null : lstWorkflow.SelectedValue;

                SaveLogsSettings();
                // Runs before Update and may throw SaveSettingsException, in which case nothing is
                // persisted and the page shows the license error.
                SaveLicenseKeys();
                settings.Update(SPContext.Current.Site);

                // When license messages were produced, the controls are refilled from the
                // just-saved settings so the page shows the stored result with the message.
                if (messageShown)
                {
                    FillControls();
                    CheckEnvironmentErrorsAndSetListUrls();
                }
                else
                {
                    Response.Redirect(Globals.CombineUrls(SPContext.Current.Site.Url, "_layouts", "settings.aspx"));
                }
            }
            catch (SaveSettingsException)
            {
            }
        }
        
        /// <summary>
        /// Copies the personal action fields into settings. The URL comes from the text box that
        /// matches the checked radio button; Default stores an empty URL, and Absolute is used
        /// whenever neither of the other two is checked.
        /// </summary>
        private void SavePersonalActionSettings()
        {
            settings.RedirectToPreviousPage = chkRedirectToPreviousPage.Checked;
            settings.PageTitle = txtPageTitle.Text;
            settings.PersonalActionTitle = txtPersonalActionTitle.Text;
            settings.PersonalActionDescription = txtPersonalActionDescription.Text;

            if (radioPersonalActionDefaultUrl.Checked)
            {
                settings.PersonalActionUrlKind = PersonalActionUrlKind.Default;
                settings.PersonalActionUrl = String.Empty;
            }
            else if (radioPersonalActionRelativeUrl.Checked)
            {
                settings.PersonalActionUrlKind = PersonalActionUrlKind.Relative;
                settings.PersonalActionUrl = txtPersonalActionRelativeUrl.Text;
            }
            else
            {
                settings.PersonalActionUrlKind = PersonalActionUrlKind.Absolute;
                settings.PersonalActionUrl = txtPersonalActionAbsoluteUrl.Text;
            }
        }

        /// <summary>
        /// Refreshes the cached list of Active Directory properties and reports success in green or
        /// failure in red, logging the exception with the site URL.
        /// </summary>
        protected void cmdUpdateAvailableProperties_Click(object sender, EventArgs e)
        {
            try
            {
                PropertyStorageManager.CacheAvailableProperties(StorageType.ActiveDirectory);
                lblAvailableProperties.ForeColor = Color.Green;
                lblAvailableProperties.Text = Globals.GetLocalizedString("AvailablePropertyListUpdated");
            }
            catch (Exception ex)
            {
                using (var log = Globals.CreateLogWriter())
                {
                    log.WriteError(String.Format(CultureInfo.InvariantCulture, "{0} Can't update available property list.", SPContext.Current.Site.Url), ex);
                }

                lblAvailableProperties.ForeColor = Color.Red;
                lblAvailableProperties.Text = Globals.GetLocalizedString("AvailablePropertyListCannotUpdateErrorMessage");
            }
        }
        #endregion

        #region Initialization

        /// <summary>
        /// Looks up four helper lists in the root web by title. For each missing list it disables
        /// the matching button and shows an error; for each list found it wires the button to a
        /// client script call with the list's default view URL.
        /// </summary>
        private void CheckEnvironmentErrorsAndSetListUrls()
        {
            var web = SPContext.Current.Site.RootWeb;
            var tabList = web.Lists.TryGetList("HarePoint Active Directory Self Service Tab List");

            if (tabList == null)
            {
                cmdEditTabList.Enabled = false;
                lblTabsError.Text = Globals.GetLocalizedString("TabListDoesNotExistErrorMessage");
            }
            else
            {
                // Serializing the URL yields a quoted, escaped JavaScript string, so the URL can
                // be embedded directly as the call's argument.
                cmdEditTabList.OnClientClick = String.Format(CultureInfo.InvariantCulture, "return viewTabList({0})", jsSerializer.Serialize(tabList.DefaultViewUrl));
            }

            var propertyList = web.Lists.TryGetList("HarePoint Active Directory Self Service Property List");

            if (propertyList == null)
            {
                cmdEditPropertyList.Enabled = false;
                lblPropertiesError.Text = Globals.GetLocalizedString("PropertyListDoesNotExistErrorMessage");
            }
            else
            {
                cmdEditPropertyList.OnClientClick = String.Format(CultureInfo.InvariantCulture, "return viewPropertyList({0})", jsSerializer.Serialize(propertyList.DefaultViewUrl));
            }


            var availablePropertyList = web.Lists.TryGetList("HarePoint Active Directory Self Service Available Property List");

            if (availablePropertyList == null)
            {
                cmdUpdateAvailablePropertyList.Enabled = false;
                lblAvailableProperties.ForeColor = Color.Red;
                lblAvailableProperties.Text = Globals.GetLocalizedString("AvailablePropertyListDoesNotExistErrorMessage");
            }
            else if (Credentials.IsNullOrEmpty(settings.AdminCredentials))
            {
                cmdUpdateAvailablePropertyList.Enabled = false;
                lblAvailableProperties.ForeColor = Color.Red;
                lblAvailableProperties.Text = Globals.GetLocalizedString("CannotUpdateAvailablePropertyListErrorMessage");
            }
            else
            {
                lblAvailableProperties.Text = String.Empty;
            }

            var logList = web.Lists.TryGetList("HarePoint Active Directory Self Service Log List");

            if (logList == null)
            {
                cmdViewLogs.Enabled = false;
                lblLogsError.Text = Globals.GetLocalizedString("LogListDoesNotExistErrorMessage");
            }
            else
            {
                cmdViewLogs.OnClientClick = String.Format(CultureInfo.InvariantCulture, "return viewLogList({0})", jsSerializer.Serialize(logList.DefaultViewUrl));
            }

            // Adds a red notice to the connection description when this server is not joined to a
            // domain; nothing else on the page is disabled here.
            if (!SelfService.User.IsCurrentComputerInDomain())
            {
                adConnectionDesc.ForeColor = Color.Red;
                adConnectionDesc.Text =
                    String.Format(CultureInfo.CurrentCulture, "{0} {1}",
                        Globals.GetLocalizedString("ServerIsNotInADErrorMessage"),
                        Globals.GetLocalizedString("SelfServiceDisabled"));
            }
        }

        /// <summary>
        /// Fills every section of the form from settings. It is used on the first request and again
        /// after a save that produced license messages.
        /// </summary>
        private void FillControls()
        {
            txtAdminName.Text = settings.AdminCredentials.Login;

            if (!Credentials.IsNullOrEmpty(settings.AdminCredentials))
            {
                // Written as the value attribute rather than Text, because a password-mode TextBox
                // does not render its Text; only the placeholder is rendered, never the stored
                // password.
                txtAdminPassword.Attributes.Add("value", EncryptedPasswordPlaceholder);
            }

            FillPersonalActionSettings();
            FillPhotoControls();
            FillUserFilterControls();

            adminsEditor.CommaSeparatedAccounts = settings.AdminFilter.CommaSeparatedAccounts;

            // Falls back to "None" when the stored workflow name matches no list item, so
            // SelectedValue is set only to an existing value.
            lstWorkflow.SelectedValue = lstWorkflow.Items.FindByValue(settings.OnChangeWorkflowName) == null
                                            ? "None"
                                            : settings.OnChangeWorkflowName;

            FillLogsControls();
            FillLicenseControls();
        }
        
        private void FillLicenseControls()
        {
            lblVersion.Text = String.Format(CultureInfo.CurrentCulture, "{0} {1}", Globals.GetLocalizedString("Version"), Constants.Version);

            // A licensed installation shows remaining trial days only for None or Trial license
            // types, using singular text for exactly one day; an unlicensed one shows the expired
            // message.
            if (settings.LicenseInfo.Licensed)
            {
                if (settings.LicenseInfo.LicenseType == LicenseType.None || settings.LicenseInfo.LicenseType == LicenseType.Trial)
                {
                    lblTrial.Text = settings.LicenseInfo.TrialDaysLeft == 1
                                        ? Globals.GetLocalizedString("TrialModeOneDay")
                                        : String.Format(CultureInfo.CurrentCulture, Globals.GetLocalizedString("TrialModeManyDays"), settings.LicenseInfo.TrialDaysLeft);
                }
                else
                {
                    lblTrial.Text = String.Empty;
                }
                
            }
            else
            {
                lblTrial.Text = Globals.GetLocalizedString("TrialHasExpired");
            }

            // DeployedServersCount is static and reported for the whole deployment, not for the
            // current site's license.
            lblLicenseStatus.Text = LicenseInfo.DeployedServersCount == 1
                                        ? Globals.GetLocalizedString("DeployedOneServer")
                                        : String.Format(CultureInfo.CurrentCulture, Globals.GetLocalizedString("DeployedManyServers"), LicenseInfo.DeployedServersCount);

            // Joined with "; ", which SaveLicenseKeys splits on, so unchanged keys round-trip
            // through the text box.
            txtLicenseKeys.Text = String.Join("; ", settings.LicenseInfo.Keys);
        }

        private void FillLogsControls()
        {
            chkEnableLogs.Checked = settings.EnableLogs;
            
            // A value matching none of the cases leaves every radio button unchecked.
            switch (settings.SendLogSummary)
            {
                case SendLogSummaryPeriod.Immediately:
                    radioLogSummaryImmediately.Checked = true;
                    break;

                case SendLogSummaryPeriod.Daily:
                    radioLogSummaryDaily.Checked = true;
                    break;

                case SendLogSummaryPeriod.Weekly:
                    radioLogSummaryWeekly.Checked = true;
                    break;

                case SendLogSummaryPeriod.Monthly:
                    radioLogSummaryMonthly.Checked = true;
                    break;

                case SendLogSummaryPeriod.Never:
                    radioLogSummaryNever.Checked = true;
                    break;
            }

            // Joined with ", ", which SaveLogsSettings splits on comma and space, so the list
            // round-trips.
            txtLogSummaryMail.Text = String.Join(", ", settings.LogSummaryReceivers.ToArray());

            txtLogEntryMaxAge.Text = settings.LogEntryMaxAge.ToString(CultureInfo.CurrentCulture);
            txtLogEntryMaxCount.Text = settings.LogEntryMaxCount.ToString(CultureInfo.CurrentCulture);
        }

        private void FillPersonalActionSettings()
        {
            chkRedirectToPreviousPage.Checked = settings.RedirectToPreviousPage;
            txtPageTitle.Text = settings.PageTitle;
            txtPersonalActionTitle.Text = settings.PersonalActionTitle;
            txtPersonalActionDescription.Text = settings.PersonalActionDescription;

            // Checks the radio button for the stored URL kind and hides, via display:none, each
            // URL box that does not belong to it; Default hides both, and only the visible box is
            // filled.
            switch (settings.PersonalActionUrlKind)
            {
                case PersonalActionUrlKind.Default:
                    radioPersonalActionDefaultUrl.Checked = true;
                    txtPersonalActionRelativeUrl.Style.Add(HtmlTextWriterStyle.Display, "none");
                    txtPersonalActionAbsoluteUrl.Style.Add(HtmlTextWriterStyle.Display, "none");
                    break;

                case PersonalActionUrlKind.Relative:
                    radioPersonalActionRelativeUrl.Checked = true;
                    txtPersonalActionAbsoluteUrl.Style.Add(HtmlTextWriterStyle.Display, "none");
                    txtPersonalActionRelativeUrl.Text = settings.PersonalActionUrl;
                    break;

                case PersonalActionUrlKind.Absolute:
                    radioPersonalActionAbsoluteUrl.Checked = true;
                    txtPersonalActionRelativeUrl.Style.Add(HtmlTextWriterStyle.Display, "none");
                    txtPersonalActionAbsoluteUrl.Text = settings.PersonalActionUrl;
                    break;
            }
            
            cmdShowHideIcon.Text = Globals.GetLocalizedString(SPContext.Current.SiteFeatures.Contains(Constants.MenuIconFeatureId)
                                                                  ? "Deactivate"
                                                                  : "Activate");
        }

        private void FillPhotoControls()
        {
            // When all photos are shown, the update list is disabled and its selection is left as
            // rendered.
            lstShowPhotos.SelectedValue = settings.ShowAllPhotos ? "all" : "one";

            if (settings.ShowAllPhotos)
            {
                lstUpdatePhotos.Enabled = false;
            }
            else
            {
                // Otherwise it shows "all" or the friendly name of the first stored storage type;
                // the list item values are those names, and FirstOrDefault yields the enum's
                // default value when the list is empty.
                lstUpdatePhotos.SelectedValue = settings.UpdateAllPhotos ? "all" : StorageConverter.ToFriendlyName(settings.UpdatePhotos.FirstOrDefault());
            }

            chkAllowUsersChangePhotoSize.Checked = settings.AllowUsersChangePhotoSize;
            txtMaxPhotoWidth.Text = settings.MaxPhotoSize.Width.ToString(CultureInfo.CurrentCulture);
            txtMaxPhotoHeight.Text = settings.MaxPhotoSize.Height.ToString(CultureInfo.CurrentCulture);
            txtMaxPhotoSize.Text = settings.MaxPhotoLength.ToString(CultureInfo.CurrentCulture);
        }

        private void FillUserFilterControls()
        {
            // A filter type matching neither case leaves both radio buttons unchecked.
            switch (settings.UserFilter.FilterType)
            {
                case UserFilterType.Include:
                    radioIncludeFilter.Checked = true;
                    break;

                case UserFilterType.Exclude:
                    radioExcludeFilter.Checked = true;
                    break;
            }

            usersEditor.CommaSeparatedAccounts = settings.UserFilter.CommaSeparatedAccounts;
        }

        private void InitWorkflowControls()
        {
        }

        /// <summary>
        /// Gives each size validator the localized out-of-range message with its bounds, and copies
        /// the bounds into range validators. For example, txtMaxPhotoWidth gets a range of 16 to
        /// 1024.
        /// </summary>
        private void PrepareValidators()
        {
            foreach (var validator in new BaseValidator[]
                {
                    maxPhotoWidthRequiredValidator, maxPhotoWidthRangeValidator,
                    maxPhotoHeightRequiredValidator, maxPhotoHeightRangeValidator,
                    photoSizeRequiredValidator, photoSizeRangeValidator
                })
            {
                // Null validators and validators whose target has no entry in Bounds are skipped;
                // required validators receive the same out-of-range message as the range
                // validators.
                if (validator != null && Bounds.ContainsKey(validator.ControlToValidate))
                {
                    var bounds = Bounds[validator.ControlToValidate];
                    validator.ErrorMessage = String.Format(CultureInfo.CurrentCulture, Globals.GetLocalizedString("OutOfRangeErrorMessage"), bounds.Min, bounds.Max);

                    var rangeValidator = validator as RangeValidator;

                    if (rangeValidator != null)
                    {
                        // Bounds are written with the current culture, matching the Int32.Parse
                        // calls that read these boxes on save.
                        rangeValidator.MinimumValue = bounds.Min.ToString(CultureInfo.CurrentCulture);
                        rangeValidator.MaximumValue = bounds.Max.ToString(CultureInfo.CurrentCulture);
                    }
                }
            }
        }

        /// <summary>
        /// Parses the typed keys, builds a candidate license that keeps the stored installation
        /// time and used trial keys, reports added, removed and rejected keys, and replaces the
        /// stored license only when the accepted key set changed.
        /// </summary>
        private void SaveLicenseKeys()
        {
            // Whitespace, semicolons, commas and periods all separate keys, and empty pieces are
            // dropped, so "A; B,C" gives three keys.
            var keys = txtLicenseKeys.Text.Split(new[] { ' ', '\n', '\t', '\r', ';', ',', '.' }, StringSplitOptions.RemoveEmptyEntries);
            var newLicense = new LicenseInfo(keys, settings.LicenseInfo.InstallationTime, settings.LicenseInfo.UsedTrialKeys);

            // Keys of differing types give LicenseType.Multiple; the exception aborts the whole
            // save in cmdSave_Click, and the status label keeps the error.
            if (newLicense.LicenseType == LicenseType.Multiple)
            {
                lblLicenseStatus.Text = Globals.GetLocalizedString("LicensesDifferentKeyTypesErrorMessage");
                throw new SaveSettingsException(lblLicenseStatus.Text);
            }

            // Added keys are in the new license but not the old one, removed keys the reverse, and
            // invalid keys are typed ones that the new license did not keep. For example, with old
            // {A} and typed "A B X" where the license keeps {A, B}, the result is "B added" and "X
            // invalid".
            var changes =
                newLicense.Keys.Except(settings.LicenseInfo.Keys)
                          .Select(key => String.Format(CultureInfo.CurrentCulture, Globals.GetLocalizedString("LicensesKeyAdded"), key))
                          .Concat(settings.LicenseInfo.Keys
                                          .Except(newLicense.Keys)
                                          .Select(key => String.Format(CultureInfo.CurrentCulture, Globals.GetLocalizedString("LicensesKeyRemoved"), key)))
                          .Concat(keys
                                          .Except(newLicense.Keys)
                                          .Select(key => String.Format(CultureInfo.CurrentCulture, Globals.GetLocalizedString("LicensesKeyInvalid"), key)));
            if (changes.Any())
            {
                messageShown = true;
                lblChangesOfLicense.Text = String.Join(", ", changes.ToArray()) + ".";
            }

            // Union minus intersection is the symmetric difference, so the license is replaced
            // only when an accepted key was added or removed; a typed key that was only rejected
            // changes nothing.
            if (newLicense.Keys.Union(settings.LicenseInfo.Keys).Except(newLicense.Keys.Intersect(settings.LicenseInfo.Keys)).Any())
            {
                settings.LicenseInfo = newLicense;

                // A trial license that was not cleared gets a bold warning appended after the
                // change list.
                if (newLicense.LicenseType == LicenseType.Trial && !newLicense.TrialCleared)
                {
                    lblChangesOfLicense.Text +=
                        String.Format(CultureInfo.CurrentCulture, "<br /><b>{0}</b>",
                                      Globals.GetLocalizedString("LicensesTrialKeyAlreadyUsedErrorMessage"));
                }
            }
        }

        /// <summary>
        /// All log settings are read only when logging is enabled; disabling logging leaves the
        /// stored period, receivers and limits unchanged.
        /// </summary>
        private void SaveLogsSettings()
        {
            settings.EnableLogs = chkEnableLogs.Checked;

            if (settings.EnableLogs)
            {
                if (radioLogSummaryImmediately.Checked)
                {
                    settings.SendLogSummary = SendLogSummaryPeriod.Immediately;
                }
                else if (radioLogSummaryDaily.Checked)
                {
                    // Switching to a new period resets the last-sent date to the start of the
                    // current period, while keeping the same period preserves it.
                    if (settings.SendLogSummary != SendLogSummaryPeriod.Daily)
                    {
                        settings.LastLogSummarySend = DateTime.Today;
                    }

                    settings.SendLogSummary = SendLogSummaryPeriod.Daily;
                }
                else if (radioLogSummaryWeekly.Checked)
                {
                    if (settings.SendLogSummary != SendLogSummaryPeriod.Weekly)
                    {
                        // Steps back one day at a time until Monday. For example, Thursday moves
                        // back three days; on a Monday the loop does not run.
                        var beginningOfWeek = DateTime.Today;

                        while (beginningOfWeek.DayOfWeek != DayOfWeek.Monday)
                        {
                            beginningOfWeek = beginningOfWeek.AddDays(-1);
                        }

                        settings.LastLogSummarySend = beginningOfWeek.Date;
                    }

                    settings.SendLogSummary = SendLogSummaryPeriod.Weekly;
                }
                else if (radioLogSummaryMonthly.Checked)
                {
                    if (settings.SendLogSummary != SendLogSummaryPeriod.Monthly)
                    {
                        // The start of a monthly period is the first day of the current month.
                        settings.LastLogSummarySend = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                    }

                    settings.SendLogSummary = SendLogSummaryPeriod.Monthly;
                }
                else if (radioLogSummaryNever.Checked)
                {
                    settings.SendLogSummary = SendLogSummaryPeriod.Never;
                }

                // Receivers are replaced only when summaries are sent, so choosing Never keeps the
                // previous list; addresses are split on commas and spaces.
                if (settings.SendLogSummary != SendLogSummaryPeriod.Never)
                {
                    settings.LogSummaryReceivers = new List<string>(
                        txtLogSummaryMail.Text.Split(new[]{',',' '},StringSplitOptions.RemoveEmptyEntries));
                }

                settings.LogEntryMaxAge = Int32.Parse(txtLogEntryMaxAge.Text, CultureInfo.CurrentCulture);
                settings.LogEntryMaxCount = Int32.Parse(txtLogEntryMaxCount.Text, CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Shared by the admin and user filter validators. When an admin login is set, the editor
        /// is accepted as is; otherwise any resolved distribution list or security group fails
        /// validation and sets validationFailed.
        /// </summary>
        private void ValidatePeopleEditor(object sender, ServerValidateEventArgs args, EntityEditor editor)
        {
            if (!String.IsNullOrEmpty(txtAdminName.Text))
            {
                args.IsValid = true;
                return;
            }

            foreach (PickerEntity entity in editor.ResolvedEntities.Cast<object>())
            {
                if (entity.IsDistributionList() || entity.IsSecurityGroup())
                {
                    validationFailed = true;
                    args.IsValid = false;
                    return;
                }
            }

            args.IsValid = true;
        }
        #endregion
    }
}
