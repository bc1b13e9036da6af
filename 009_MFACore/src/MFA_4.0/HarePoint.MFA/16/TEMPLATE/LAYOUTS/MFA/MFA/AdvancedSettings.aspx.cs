using Microsoft.Office.SecureStoreService.Server;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.AccessControl;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using HarePoint.MFA.Licensing;
using HarePoint.MFA.Settings;
using HarePoint.MFA.Utils;


namespace HarePoint.MFA.Layouts.MFA
{
    public partial class AdvancedSettings : LayoutsPageBase
    {
        AppSettings _settings = AppSettings.Restore();

        private uint? _language;
        private uint Language
        {
            get
            {
                if (!_language.HasValue)
                    _language = (uint)CultureInfo.CurrentUICulture.LCID;
                return _language.Value;
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            CheckEncryptionStatus();
            if (!Page.IsPostBack)
            {
                enableCrypto.Checked = _settings.GlobalSettings.Crypto;
                enableCrypto.Enabled = enableCrypto.Enabled || _settings.GlobalSettings.Crypto;
                phoneNumberProperties.Text = _settings.GlobalSettings.PhoneUPSPropertyNamesValues;
                emailProperies.Text = _settings.GlobalSettings.EmailUPSPropertyNamesValues;
                enableRememberLogin.Checked = _settings.GlobalSettings.RememberLogin?.Enabled ?? false;
                remeberLoginNumberDays.Text = _settings.GlobalSettings.RememberLogin?.DaysCount.ToString();
                hideRememberLogin.Checked = _settings.GlobalSettings.RememberLogin?.Hide ?? false;
            }

            remeberLoginNumberDaysHidden.Value = _settings.GlobalSettings.RememberLogin?.DaysCount.ToString();
        }

        private void CheckEncryptionStatus()
        {
            SPSecurity.RunWithElevatedPrivileges(
                () =>
                    {
                        try
                        {
                            SecureStore.GetKey(SPContext.Current.Site, "jalteren");
                        }
                        catch (SecureStoreServiceTargetApplicationNotFoundException)
                        {
                            enableCrypto.Enabled = false;
                            enableEncryptionStatus.Text = Resources.GetLocalizedString("EncryptionStatusNotConfigured", Language);
                        }
                        catch (Exception ex)
                        {
                            enableCrypto.Enabled = false;
                            enableEncryptionStatus.Text = ex.Message;
                        }
                    });
        }

        protected void cmdOK_Click(object sender, EventArgs e)
        {
            if (String.IsNullOrEmpty(phoneNumberProperties.Text))
            {
                phoneNumberPropertiesError.Text = Resources.GetLocalizedString("UPPhoneCanntBeEmpty", Language);
                return;
            }

            string phoneNumberPropertyMessage;
            if (!IsPropertysExist(phoneNumberProperties.Text, out phoneNumberPropertyMessage))
            {
                phoneNumberPropertiesError.Text = phoneNumberPropertyMessage;
                return;
            }

            if (String.IsNullOrEmpty(emailProperies.Text))
            {
                emailProperiesError.Text = Resources.GetLocalizedString("UPEmailCanntBeEmpty", Language);
                return;
            }

            string emailPropertyMessage;
            if (!IsPropertysExist(emailProperies.Text, out emailPropertyMessage))
            {
                emailProperiesError.Text = emailPropertyMessage;
                return;
            }

            int numberOfDays;
            if (enableRememberLogin.Checked && (String.IsNullOrEmpty(remeberLoginNumberDays.Text) || !int.TryParse(remeberLoginNumberDays.Text, out numberOfDays) || numberOfDays < 1))
            {
                remeberLoginNumberDaysError.Text = Resources.GetLocalizedString("RememberLoginDaysLeast1", Language);
                return;
            }

            phoneNumberPropertiesError.Text = String.Empty;
            emailProperiesError.Text = String.Empty;
            remeberLoginNumberDaysError.Text = String.Empty;

            _settings.GlobalSettings.Crypto = enableCrypto.Checked;
            _settings.GlobalSettings.PhoneUPSPropertyNamesValues = FormatPropertiesField(phoneNumberProperties.Text);
            _settings.GlobalSettings.EmailUPSPropertyNamesValues = FormatPropertiesField(emailProperies.Text);
            
            var _rememberLogin = new RememberLogin();
            _rememberLogin.Enabled = enableRememberLogin.Checked; ;
            if (enableRememberLogin.Checked)
            {
                _rememberLogin.DaysCount = int.Parse(remeberLoginNumberDays.Text);
            }
            _rememberLogin.Hide = hideRememberLogin.Checked;
                
                _settings.GlobalSettings.RememberLogin = _rememberLogin;

             UpdateSettings(_settings);
        }
        
        /// <summary>
        /// Checks if properties exist in the feild in manage profile.
        /// </summary>
        /// <param name="properties">List of Properties</param>
        /// <param name="message">String Message</param>
        /// <returns></returns>
        private bool IsPropertysExist(string properties, out string message)
        {
            message = "";
            var cpm = (new Microsoft.Office.Server.UserProfiles.UserProfileConfigManager(
                SPServiceContext.GetContext(SPContext.Current.Site)))
                .ProfilePropertyManager.GetCoreProperties();
            var props = properties.Split(new[] { ';', ' ' }).Select(pr => pr.Trim()).Where(pr => !String.IsNullOrEmpty(pr));
            var distinctProps = props.Distinct();

            var denyProperties = new List<string>();
            foreach (var p in distinctProps)
            {
                if (cpm.GetPropertyByName(p) == null)
                    denyProperties.Add(p);
            }

            if (denyProperties.Any())
            {
                message = String.Format(Resources.GetLocalizedString("PropertiesNotFound", Language), String.Join(", ", denyProperties.ToArray()));
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Formats the properties fiels.
        /// </summary>
        /// <param name="properties">List of properties</param>
        /// <returns></returns>
        private string FormatPropertiesField(string properties)
        {
            var props = properties.Split(new[] { ';', ' ' }).Select(pr => pr.Trim()).Where(pr => !String.IsNullOrEmpty(pr));
            var distinctProps = props.Distinct();
            return String.Join("; ", distinctProps.ToArray());
        }

        private void UpdateSettings(AppSettings settings)
        {
            _settings.Update();
        }
    }
}
