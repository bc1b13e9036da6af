/*
 * Shows and edits one user's multi-factor settings. The people picker supplies a login name,
 * SettingsManager reads and writes that user's status, self-service flag, phone, e-mail and secret
 * keys, and UpdateUserStatus redraws the status panel and toggles the action buttons from the
 * stored settings. Each click handler reads the first picked account, makes its change only when
 * one is present, and then calls UpdateUserStatus so the page shows the new state.
 * Selector_ContextChange binds the picker to a web application and hides the whole editor unless a
 * given feature is active there and the caller is in Central Administration or is a site
 * collection administrator.
 */
using HarePoint.MFA.Settings;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using PhoneNumbers;

namespace HarePoint.MFA.Layouts.JALTEREN
{
    public class UserEditor : LayoutsPageBase
    {
        /// <summary>
        /// Id of the web application the editor works against; it starts as Guid.Empty and is set
        /// only in Selector_ContextChange, from the selector in Central Administration or from the
        /// current web application elsewhere.
        /// </summary>
        private Guid selectedId = Guid.Empty;
        /// <summary>
        /// Backing cache for Language; it stays null until Language is first read.
        /// </summary>
        private uint? _language;

        /// <summary>
        /// ASP.NET fills these protected control fields from page controls with matching ids, so a
        /// renamed field must match its control id.
        /// </summary>
        protected Table Table1;
        protected TableRow TableRow11;
        protected TableCell TableCell17;
        protected UserControl InputFormSection4;
        protected UserControl InputFormControl7;
        protected WebApplicationSelector Selector;
        protected TableRow TableRow1;
        protected TableCell TableCell1;
        protected UserControl InputFormSection1;
        protected UserControl InputFormControl6;
        protected Label webApplicationStatus;
        protected UserControl InputFormControl1;
        protected PeopleEditor spPeoplePicker;
        protected UserControl InputFormControl2;
        protected Panel userStatus;
        protected Label mfaStatus;
        protected Label selfServiceStatus;
        protected Panel phoneRow;
        protected Label userPhone;
        protected Panel emailRow;
        protected Label userEmail;
        protected Label lastUpdated;
        protected HiddenField changeValue;
        protected HiddenField changeValueType;
        protected Button changeButton;
        protected UserControl InputFormControl3;
        protected Button enableButton;
        protected Button disableButton;
        protected Button allowSSButton;
        protected Button notAllowSSButton;
        protected Button resetButton;
        protected Button Button1;

        /// <summary>
        /// Language is the LCID of the current UI culture, for example 1033 for en-US, read once
        /// per page instance and then reused for every localized string and for phone validation.
        /// </summary>
        private uint Language
        {
            get
            {
                if (!this._language.HasValue)
                    this._language = new uint?((uint)CultureInfo.CurrentUICulture.LCID);
                return this._language.Value;
            }
        }

        /// <summary>
        /// This function checks whether this layout is being opened in Central Administration first, and if so, applies an Admin Master Page.
        /// Please refer to http://msdn.microsoft.com/en-us/library/ms567586.aspx for further information.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPreInit(EventArgs e)
        {
            base.OnPreInit(e);
            // MasterPageFile may only be changed during PreInit, so the admin master page is
            // swapped in here, after the base handler has run.
            if (SPContext.Current.Site.WebApplication.IsAdministrationWebApplication)
                this.Page.MasterPageFile = "~/_admin/admin.master";
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Load runs before postback click events, so the panel is drawn from the picker on
            // every request, and each handler that changes settings calls UpdateUserStatus again
            // afterwards.
            this.UpdateUserStatus();
            // Event handlers are not kept between requests, so this one is attached again on every
            // load; attaching it here, before click events are raised, lets the postback click
            // reach ChangeButton_Click.
            this.changeButton.Click += new EventHandler(this.ChangeButton_Click);
        }

        private void ChangeButton_Click(object sender, EventArgs e)
        {
            string userLoginName = this.spPeoplePicker.Accounts.Cast<string>().FirstOrDefault<string>();
            if (!string.IsNullOrEmpty(userLoginName))
            {
                // changeValueType says what changeValue holds: "0" is a phone number and "1" is an
                // e-mail address, which is saved only when IsValidEmail accepts it; any other
                // type, or a rejected address, changes nothing.
                if (this.changeValueType.Value == "0")
                {
                    try
                    {
                        // The phone number is converted to E.164 form for the page language before
                        // it is saved; any exception from validation or saving is caught and
                        // ignored, so the refresh just shows the previous number.
                        string str = Utils.ContactValidator.ValidateAndConvertToE164(this.changeValue.Value, Language);
                        SettingsManager.ChangeUserPhone(userLoginName, str);
                    }
                    catch
                    {
                        // ignored
                    }
                }
                else  if (this.changeValueType.Value == "1" && Utils.ContactValidator.IsValidEmail(this.changeValue.Value))
                    SettingsManager.ChangeUserEmail(userLoginName, this.changeValue.Value);
            }
            // The panel is refreshed even when nothing was saved.
            this.UpdateUserStatus();
        }

        /// <summary>
        /// Hides the status panel first, so no old data stays on screen when no account is picked.
        /// For a picked account it stores the login name in the query string, writes empty strings
        /// over the user's TOTP, OTP and e-mail secret keys, and redraws the panel.
        /// </summary>
        protected void resolveButton_Click(object sender, EventArgs e)
        {
            string userLoginName = this.spPeoplePicker.Accounts.Cast<string>().FirstOrDefault<string>();
            this.userStatus.Visible = false;
            if (string.IsNullOrEmpty(userLoginName))
                return;
            this.UpdateQueryString("user", userLoginName);
            SettingsManager.ChangeTotpSecretKey(userLoginName, string.Empty);
            SettingsManager.ChangeOtpSecretKey(userLoginName, string.Empty, string.Empty);
            SettingsManager.ChangeEmailSecretKey(userLoginName, string.Empty, string.Empty);
            this.UpdateUserStatus();
        }

        private void UpdateQueryString(string queryString, string value)
        {
            // Request.QueryString is read-only, so its non-public IsReadOnly flag is cleared
            // through reflection, the key is set, and the flag is set back. Set replaces any
            // existing value, so user=a becomes user=b. This relies on that non-public property
            // keeping its name.
            PropertyInfo property = typeof(NameValueCollection).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic);
            property.SetValue(this.Request.QueryString, (object)false, (object[])null);
            this.Request.QueryString.Set(queryString, value);
            property.SetValue(this.Request.QueryString, (object)true, (object[])null);
        }

        /// <summary>
        /// This function updates User Information section with the real data.
        /// </summary>
        private void UpdateUserStatus()
        {
            // With an account picked, the panel and the two reset buttons are shown. For status
            // and self-service, only the button that switches to the opposite state is visible, so
            // an enabled user sees Disable and not Enable.
            string userLoginName = this.spPeoplePicker.Accounts.Cast<string>().FirstOrDefault<string>();
            if (!string.IsNullOrEmpty(userLoginName))
            {
                this.userStatus.Visible = true;
                var settings = SettingsManager.Get(SPContext.Current.Site, userLoginName);
                this.Button1.Visible = true;
                this.resetButton.Visible = true;
                if (settings.Enabled)
                {
                    this.mfaStatus.Text = Utils.Resources.GetLocalizedString("EnabledText", Language);
                    this.enableButton.Visible = false;
                    this.disableButton.Visible = true;
                }
                else
                {
                    this.mfaStatus.Text = Utils.Resources.GetLocalizedString("DisabledText", Language);
                    this.enableButton.Visible = true;
                    this.disableButton.Visible = false;
                }
                if (settings.SS_Allowed)
                {
                    this.selfServiceStatus.Text = Utils.Resources.GetLocalizedString("EnabledText", Language);
                    this.allowSSButton.Visible = false;
                    this.notAllowSSButton.Visible = true;
                }
                else
                {
                    this.selfServiceStatus.Text = Utils.Resources.GetLocalizedString("DisabledText", Language);
                    this.allowSSButton.Visible = true;
                    this.notAllowSSButton.Visible = false;
                }
                // DateTime.MinValue marks settings that were never updated; then lastUpdated keeps
                // its current text. Any other value is treated as UTC and shown in the web's
                // regional time zone.
                if (settings.LastUpdated != DateTime.MinValue)
                    this.lastUpdated.Text = SPContext.Current.Web.RegionalSettings.TimeZone.UTCToLocalTime(settings.LastUpdated).ToString();
                // A contact row appears only when the user has the matching factor ("email" or
                // "sms"); a null address or number shows the localized undefined text instead.
                if (settings.Factors.Contains("email"))
                {
                    this.emailRow.Visible = true;
                    this.userEmail.Text = settings.UserEmail ?? Utils.Resources.GetLocalizedString("UndefinedText", Language);
                }
                else
                    this.emailRow.Visible = false;
                if (settings.Factors.Contains("sms"))
                {
                    this.phoneRow.Visible = true;
                    this.userPhone.Text = settings.UserPhone ?? Utils.Resources.GetLocalizedString("UndefinedText", Language);
                }
                else
                    this.phoneRow.Visible = false;
            }
            else
            {
                // With no account picked, the panel and every action button are hidden, so no
                // handler is offered without a user.
                this.userStatus.Visible = false;
                this.enableButton.Visible = false;
                this.disableButton.Visible = false;
                this.allowSSButton.Visible = false;
                this.notAllowSSButton.Visible = false;
                this.Button1.Visible = false;
                this.resetButton.Visible = false;
            }
        }

        /// <summary>
        /// This function is the handler for the click event of the  Enable button.
        /// It changes user's status to True and then calls the UpdateUserStatus function.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void enableButton_Click(object sender, EventArgs e)
        {
            string userLoginName = this.spPeoplePicker.Accounts.Cast<string>().FirstOrDefault<string>();
            if (!string.IsNullOrEmpty(userLoginName))
                SettingsManager.ChangeUserStatus(userLoginName, true);
            this.UpdateUserStatus();
        }

        /// <summary>
        /// This function is the handler for the click event of the Disable button.
        /// It changes user's status to False and then calls the UpdateUserStatus function.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void disableButton_Click(object sender, EventArgs e)
        {
            string userLoginName = this.spPeoplePicker.Accounts.Cast<string>().FirstOrDefault<string>();
            if (!string.IsNullOrEmpty(userLoginName))
                SettingsManager.ChangeUserStatus(userLoginName, false);
            this.UpdateUserStatus();
        }

        /// <summary>
        /// This function is the handler for the click event of the Allow SS button.
        /// It allows self-service to user and then calls the UpdateUserStatus function.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void allowSSButton_Click(object sender, EventArgs e)
        {
            string userLoginName = this.spPeoplePicker.Accounts.Cast<string>().FirstOrDefault<string>();
            if (!string.IsNullOrEmpty(userLoginName))
                SettingsManager.ChangeUserSSStatus(userLoginName, true);
            this.UpdateUserStatus();
        }

        /// <summary>
        /// This function is the handler for the click event of the Not Allow SS button.
        /// It disallows self-service to user and then calls the UpdateUserStatus function.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void notAllowSSButton_Click(object sender, EventArgs e)
        {
            string userLoginName = this.spPeoplePicker.Accounts.Cast<string>().FirstOrDefault<string>();
            if (!string.IsNullOrEmpty(userLoginName))
                SettingsManager.ChangeUserSSStatus(userLoginName, false);
            this.UpdateUserStatus();
        }

        protected void Selector_ContextChange(object sender, EventArgs e)
        {
            var webApplication = SPContext.Current.Site.WebApplication;
            var isCentralAdmin = webApplication.IsAdministrationWebApplication;
            if (isCentralAdmin)
            {
                // In Central Administration the target comes from the selector: CurrentId is
                // parsed as a Guid, given to the picker, and looked up in the local farm as a web
                // application.
                this.selectedId = new Guid(this.Selector.CurrentId);
                this.spPeoplePicker.WebApplicationId = this.selectedId;
                webApplication = SPFarm.Local.GetObject(selectedId) as SPWebApplication;
            }
            else
            {
                // Outside Central Administration the current web application is the target and the
                // selector row is hidden, since there is nothing to choose.
                this.selectedId = webApplication.Id;
                this.spPeoplePicker.WebApplicationId = this.selectedId;
                this.TableRow11.Visible = false;
            }
            // isUserAdmin is used below only to choose the message shown when the editor is
            // hidden.
            var isUserAdmin = SPContext.Current.Web.UserIsSiteAdmin;
            // The editor stays visible only when the web application has a feature with this
            // definition id and the caller is in Central Administration or is a site collection
            // admin; the early return keeps the picker and the current button states.
            if (webApplication.Features.Any(f => f.DefinitionId == new Guid("a1fc4226-e088-418f-8141-62c27447bced")))
                if (isCentralAdmin || SPContext.Current.Web.UserIsSiteAdmin)
                {
                    this.spPeoplePicker.Visible = true;
                    this.webApplicationStatus.Visible = false;
                    return;
                }
            // In every other case the picker, the panel and all action buttons are hidden, and the
            // status label takes their place.
            this.spPeoplePicker.Visible = false;
            this.userStatus.Visible = false;
            this.enableButton.Visible = false;
            this.disableButton.Visible = false;
            this.allowSSButton.Visible = false;
            this.notAllowSSButton.Visible = false;
            this.Button1.Visible = false;
            this.resetButton.Visible = false;
            this.webApplicationStatus.Visible = true;
            // Site collection admins are told the solution is not activated on this web
            // application; other users are told the page is only for site collection admins.
            this.webApplicationStatus.Text = isUserAdmin ? Utils.Resources.GetLocalizedString("SolutionNotActivatedOnWebApp", Language) : Utils.Resources.GetLocalizedString("PageOnlyForSCAdmins", Language);
        }
    }
}
