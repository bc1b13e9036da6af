using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using HarePoint.MFA.Licensing;
using HarePoint.MFA.Settings;
using HarePoint.MFA.Utils;


namespace HarePoint.MFA.Layouts.JALTEREN
{
    public partial class AppSettings : LayoutsPageBase
    {
        global::HarePoint.MFA.Settings.AppSettings _settings = global::HarePoint.MFA.Settings.AppSettings.Restore();
        private uint? _language;
        
        private bool messageShown = false;
        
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
            if (!Page.IsPostBack)
            {
                var context = SPContext.Current.Web;
                FillLicensingControls(Language);
            }
        }
        private void FillLicensingControls(uint language)
        {
            _settings = global::HarePoint.MFA.Settings.AppSettings.Restore();
            lblVersion.Text = string.Format(Resources.GetLocalizedString("AppVersion", language), Globals.Version);
            lblTrialStatus.Text = String.Empty;
            lblLicenseStatus.Text = String.Empty;
            if (!_settings.LicenseInfo.Licensed || _settings.LicenseInfo.Type == LicenseType.None || _settings.LicenseInfo.Type == LicenseType.Trial)
            {
                lblTrialStatus.Text = (!_settings.LicenseInfo.Licensed && _settings.LicenseInfo.TrialIsExpired) ? Resources.GetLocalizedString("TrialExpired", language) : String.Format(Resources.GetLocalizedString("TrialDaysLeft", language), _settings.LicenseInfo.TrialDaysLeft);
                switch (_settings.LicenseInfo.Type)
                {
                    case LicenseType.None:
                    case LicenseType.Trial:
                        lblLicenseStatus.Text = String.Empty;
                        break;
                    case LicenseType.People:
                        if (DateTime.UtcNow.Subtract(_settings.LicenseInfo.LastCheck) >= TimeSpan.FromDays(7))
                        {
                            lblLicenseStatus.Text = String.Format(Resources.GetLocalizedString("LicensingValidationExpired", language), _settings.LicenseInfo.LastCheck.ToShortDateString());
                            break;
                        }
                        lblLicenseStatus.Text = String.Format(Resources.GetLocalizedString("LicensingValidationExceded", language), _settings.LicenseInfo.Count, _settings.LicenseInfo.LastCount);
                        break;
                    case LicenseType.Server:
                        lblLicenseStatus.Text = String.Format(Resources.GetLocalizedString("LicensingServerExceded", language), _settings.LicenseInfo.Count, _settings.LicenseInfo.DeployedServersCount);
                        break;
                }

            }
            else
            {
                switch (_settings.LicenseInfo.Type)
                {
                    case LicenseType.People:
                        lblLicenseStatus.Text = String.Format(Resources.GetLocalizedString("LicensingUserValid", language), _settings.LicenseInfo.Count);
                        break;
                    case LicenseType.Server:
                        lblLicenseStatus.Text = String.Format(Resources.GetLocalizedString("LicensingServerValid", language), _settings.LicenseInfo.Count);
                        break;
                }
            }
            txtLicenseKeys.Text = String.Join("; ", _settings.LicenseInfo.Keys);
        }
        private void SaveLicenseKeys(global::HarePoint.MFA.Settings.AppSettings settings, uint language)
        {
            var keys = txtLicenseKeys.Text.Split(new[] { ' ', '\n', '\t', '\r', ';', ',', '.' }, StringSplitOptions.RemoveEmptyEntries);
            var newLicenseInfo = new LicenseInfo(keys, settings.LicenseInfo.InstallationTime, settings.LicenseInfo.UsedTrialKeys);
            if (newLicenseInfo.Type == LicenseType.Multiple)
            {
                lblLicenseStatus.Text = Resources.GetLocalizedString("LicensingCanntMixKeys", language);
            }
            var message = newLicenseInfo.Keys.Except(settings.LicenseInfo.Keys).
                Select(key => String.Format(Resources.GetLocalizedString("LicensingKeyAdded", language), key)).
                Concat(settings.LicenseInfo.Keys.Except(newLicenseInfo.Keys).
                Select(key => String.Format(Resources.GetLocalizedString("LicensingKeyRemoved", language), key))).
                Concat(keys.Except(newLicenseInfo.Keys).
                Select(key => String.Format(Resources.GetLocalizedString("LicensingKeyInvalid", language), key)));
            if (message.Any())
            {
                messageShown = true;
                lblChangesOfLicense.Text = (String.Join(", ", message.ToArray()) + ".");


            }
            if (newLicenseInfo.Keys.Union(settings.LicenseInfo.Keys).Except(newLicenseInfo.Keys.Intersect(settings.LicenseInfo.Keys)).Any())
            {
                settings.LicenseInfo = newLicenseInfo;
                if (newLicenseInfo.Type == LicenseType.Trial && !newLicenseInfo.TrialCleared)
                {
                    lblChangesOfLicense.Text += Resources.GetLocalizedString("LicensingTrialKeyAlreadyUsed", language);
                }
            }
        }
        protected void cmdOK_Click(object sender, EventArgs e)
        {
            var context = SPContext.Current.Web;
            SaveLicenseKeys(_settings, Language);
            UpdateSettings(_settings);
            LicenseUtils.CheckLicense();
            FillLicensingControls(Language);
        }
        private void UpdateSettings(global::HarePoint.MFA.Settings.AppSettings settings)
        {
            _settings.Update();
        }
    }
}
