using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using HarePoint.MFA.Settings;
using HarePoint.MFA.Utils;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebControls;

namespace HarePoint.MFA.Layouts.JALTEREN
{
    public partial class MFASettings : LayoutsPageBase
    {
        private Settings.AppSettings _settings = Settings.AppSettings.Restore();
        private uint? _language = null;
        private bool messageShown;
        private uint Language
        {
            get
            {
                if (!_language.HasValue)
                {
                    _language = (uint?)System.Globalization.CultureInfo.CurrentUICulture.LCID;
                }
                return _language.Value;
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            
            if (!IsPostBack)
            {
                providersDDL.DataSource = Enum.GetNames(typeof(SMSProvider));
                providersDDL.DataBind();

                providersDDL.SelectedValue = Enum.GetName(typeof(SMSProvider), _settings.GlobalSettings.SMSSettings?.Provider ?? SMSProvider.None);
                twillioApiKeyTB.Text = _settings.GlobalSettings.SMSSettings?.TwillioSettings?.ApiKey;
                twillioSecretKeyTB.Text = _settings.GlobalSettings.SMSSettings?.TwillioSettings?.SecretKey;
                twillioFromNumberTB.Text = _settings.GlobalSettings.SMSSettings?.TwillioSettings?.From;
                sinchApiKeyTB.Text = _settings.GlobalSettings.SMSSettings?.SinchSettings?.ApiKey;
                sinchSecretKeyTB.Text = _settings.GlobalSettings.SMSSettings?.SinchSettings?.SecretKey;
                sinchFromNumberTB.Text = _settings.GlobalSettings.SMSSettings?.SinchSettings?.From;
                nexmoApiKeyTB.Text = _settings.GlobalSettings.SMSSettings?.NexmoSettings?.ApiKey;
                nexmoSecretKeyTB.Text = _settings.GlobalSettings.SMSSettings?.NexmoSettings?.SecretKey;
                nexmoFromNumberTB.Text = _settings.GlobalSettings.SMSSettings?.NexmoSettings?.From;
                aqlApiKeyTB.Text = _settings.GlobalSettings.SMSSettings?.AqlSettings?.ApiKey;
                aqlOriginatorTB.Text = _settings.GlobalSettings.SMSSettings?.AqlSettings?.From;
                smsglobalApiKeyTB.Text = _settings.GlobalSettings.SMSSettings?.SMSGlobalSettings?.ApiKey;
                smsglobalApiKeySecretTB.Text = _settings.GlobalSettings.SMSSettings?.SMSGlobalSettings?.SecretKey;
                smsglobalOriginatorTB.Text = _settings.GlobalSettings.SMSSettings?.SMSGlobalSettings?.From;
                smsmktApiKeyTB.Text = _settings.GlobalSettings.SMSSettings?.SMSMKTSettings?.ApiKey;
                smsmktSecretKeyTB.Text = _settings.GlobalSettings.SMSSettings?.SMSMKTSettings?.SecretKey;
                smsmktSenderNameTB.Text = _settings.GlobalSettings.SMSSettings?.SMSMKTSettings?.From;
                chkEnabled.Checked = _settings.GlobalSettings.Enabled;
                chkSSAllowed.Checked = _settings.GlobalSettings.SS_Allowed;

                messagePattern.Text = _settings.GlobalSettings.SMSSettings?.MessagePattern;
                smsSendTimeout.Text = (_settings.GlobalSettings.SMSSettings?.SendTimeout ?? 120).ToString();
                smsCodeInterval.Text = ((int)(_settings.GlobalSettings.SMSSettings?.UpdateInterval.TotalMinutes ?? 3)).ToString();


                emailSubject.Text = _settings.GlobalSettings.EmailSettings?.Subject;
                emailBodyTextPattern.Text = _settings.GlobalSettings.EmailSettings?.BodyTextPattern;
                emailBodyHtmlPattern.Text = _settings.GlobalSettings.EmailSettings?.BodyHtmlPattern;
                emailBodyPatternType.SelectedValue = (_settings.GlobalSettings.EmailSettings?.IsBodyHtml ?? false) ? "html" : "text";
                emailSendTimeout.Text = (_settings.GlobalSettings.EmailSettings?.SendTimeout ?? 120).ToString();
                emailCodeInterval.Text = ((int)(_settings.GlobalSettings.EmailSettings?.UpdateInterval.TotalMinutes ?? 3)).ToString();

                InitFactors();
            }
        }

        private void InitFactors()
        {
            var factors = _settings.GlobalSettings.Factors;
            var dictionary = new Dictionary<string, string>
            {
                {"totp", Resources.GetLocalizedString("FactorAppName", Language)},
                {"sms", Resources.GetLocalizedString("FactorSMSName", Language)},
                {"email", Resources.GetLocalizedString("FactorEmailName", Language)},
            };

            foreach (var factor in factors)
            {
                if (dictionary.ContainsKey(factor))
                {
                    var row = new TableRow();
                    var cell1 = new TableCell();

                    var chbx = new CheckBox { ID = factor, Checked = true };
                    chbx.Attributes.Add("hpid", factor);
                    cell1.Controls.Add(chbx);

                    var cell2 = new TableCell();
                    cell2.Text = dictionary[factor];
                    dictionary.Remove(factor);

                    row.Cells.Add(cell1);
                    row.Cells.Add(cell2);
                    factorSettings.Rows.Add(row);
                }
            }

            foreach (var factor in dictionary.Keys)
            {
                var row = new TableRow();
                var cell1 = new TableCell();

                var chbx = new CheckBox { ID = factor, Checked = false };
                chbx.Attributes.Add("hpid", factor);
                cell1.Controls.Add(chbx);

                var cell2 = new TableCell();
                cell2.Text = dictionary[factor];
                row.Cells.Add(cell1);
                row.Cells.Add(cell2);
                factorSettings.Rows.Add(row);
            }

            factorSettingsState.Value = Newtonsoft.Json.JsonConvert.SerializeObject(factors);
        }

        private bool ValidateAqlOriginator(string originator, out string originatorError)
        {
            originatorError = "";
            var alphabeth = "1234567890".ToArray();
            string runStr = originator;
            foreach (var ch in alphabeth)
                runStr = runStr.Replace(ch, ' ');

            runStr = runStr.TrimEnd();
            if (runStr == "+")
                return true;

            runStr = runStr.Trim();
            if (runStr.Length > 0)
            {
                if (originator.Length > 11)
                {
                    originatorError = Resources.GetLocalizedString("AqlOriginatorValidationMessage", Language);
                    return false;
                }
            }
            else
            {
                if (originator.Length > 16)
                {
                    originatorError = Resources.GetLocalizedString("AqlOriginatorValidationMessage", Language);
                    return false;
                }
            }
            return true;
        }

        protected void cmdSave_Click(object sender, EventArgs e)
        {
            var factors = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(factorSettingsState.Value);

            var providerSettings = new SMSProviderSettings();
            var twilioProviderSettings = new SMSProviderSettings
            {
                ApiKey = twillioApiKeyTB.Text?.Trim(),
                SecretKey = twillioSecretKeyTB.Text?.Trim(),
                From = twillioFromNumberTB.Text?.Trim()
            };

            var sinchProviderSettings = new SMSProviderSettings
            {
                ApiKey = sinchApiKeyTB.Text?.Trim(),
                SecretKey = sinchSecretKeyTB.Text?.Trim(),
                From = sinchFromNumberTB.Text?.Trim()
            };

            var nexmoProviderSettings = new SMSProviderSettings
            {
                ApiKey = nexmoApiKeyTB.Text?.Trim(),
                SecretKey = nexmoSecretKeyTB.Text?.Trim(),
                From = nexmoFromNumberTB.Text?.Trim()
            };

            var aqlProviderSettings = new SMSProviderSettings
            {
                ApiKey = aqlApiKeyTB.Text?.Trim(),
                SecretKey = "empty",
                From = aqlOriginatorTB.Text?.Trim()
            };

            var smsglobalProviderSettings = new SMSProviderSettings
            {
                ApiKey = smsglobalApiKeyTB.Text?.Trim(),
                SecretKey = smsglobalApiKeySecretTB.Text?.Trim(),
                From = smsglobalOriginatorTB.Text?.Trim()
            };

            var smsmktProviderSettings = new SMSProviderSettings
            {
                ApiKey = smsmktApiKeyTB.Text?.Trim(),
                SecretKey = smsmktSecretKeyTB.Text?.Trim(),
                From = smsmktSenderNameTB.Text?.Trim()
            };

            var provider = (SMSProvider)Enum.Parse(typeof(SMSProvider), providersDDL.SelectedValue);
            switch (provider)
            {
                case SMSProvider.Twilio:
                    providerSettings = twilioProviderSettings;
                    break;

                case SMSProvider.Sinch:
                    providerSettings = sinchProviderSettings;
                    break;

                case SMSProvider.Nexmo:
                    providerSettings = nexmoProviderSettings;
                    break;

                case SMSProvider.aql:
                    providerSettings = aqlProviderSettings;
                    break;

                case SMSProvider.SMSGlobal:
                    providerSettings = smsglobalProviderSettings;
                    break;

                case SMSProvider.SMSMKT:
                    providerSettings = smsmktProviderSettings;
                    break;
            }


            if (!factors.Any())
            {
                lblFactorsError.Text = Resources.GetLocalizedString("LeastOneFactorMustBeEnabled", Language);
                goto exit;
            }

            if (factors.Contains("sms"))
            {
                if (provider == SMSProvider.None ||
                    string.IsNullOrEmpty(providerSettings.ApiKey) ||
                    string.IsNullOrEmpty(providerSettings.SecretKey) ||
                    string.IsNullOrEmpty(providerSettings.From))
                {
                    lblFactorsError.Text = Resources.GetLocalizedString("SMSProviderNotConfigured", Language);
                    goto exit;
                }
            }
            string originatorError;
            if (provider == SMSProvider.aql && !ValidateAqlOriginator(aqlProviderSettings.From, out originatorError))
            {
                providerError.Text = string.Format(Resources.GetLocalizedString("AqlOriginatorErrorPattern", Language), originatorError);
                goto exit;
            }

            string originatorErrorGlobal;
            if (provider == SMSProvider.SMSGlobal && !ValidateAqlOriginator(smsglobalProviderSettings.From, out originatorErrorGlobal))
            {
                providerError.Text = string.Format(Resources.GetLocalizedString("SMSGlobalOriginatorErrorPattern", Language), originatorErrorGlobal);
                goto exit;
            }

            if (!messagePattern.Text.Contains("%code%"))
            {
                messagePatternError.Text = Resources.GetLocalizedString("MessageTemplateMustContainsMacro", Language);
                goto exit;
            }

            if (!string.IsNullOrEmpty(emailBodyHtmlPattern.Text?.Trim()) && !emailBodyHtmlPattern.Text.Contains("%code%"))
            {
                emailBodyPatternType.SelectedValue = "html";
                emailBodyPatternError.Text = Resources.GetLocalizedString("MessageTemplateMustContainsMacro", Language);
                goto exit;
            }

            if (!emailBodyTextPattern.Text.Contains("%code%"))
            {
                emailBodyPatternType.SelectedValue = "text";
                emailBodyPatternError.Text = Resources.GetLocalizedString("MessageTemplateMustContainsMacro", Language);
                goto exit;
            }

            if (string.IsNullOrEmpty(emailSubject.Text))
            {
                emailSubjectError.Text = Resources.GetLocalizedString("EmailSubjectCanntBeEmpty", Language);
                goto exit;
            }

            int el;
            if (string.IsNullOrEmpty(smsSendTimeout.Text) || !int.TryParse(smsSendTimeout.Text, out el) || el < 3)
            {
                smsSendTimeoutError.Text = Resources.GetLocalizedString("TimeoutMustBeLeastSeconds", Language);
                goto exit;
            }

            int e2;
            if (string.IsNullOrEmpty(emailSendTimeout.Text) || !int.TryParse(emailSendTimeout.Text, out e2) || e2 < 3)
            {
                emailSendTimeoutError.Text = Resources.GetLocalizedString("TimeoutMustBeLeastSeconds", Language);
                goto exit;
            }

            int e3;
            if (string.IsNullOrEmpty(smsCodeInterval.Text) || !int.TryParse(smsCodeInterval.Text, out e3) || e3 < 1)
            {
                smsCodeIntervalError.Text = Resources.GetLocalizedString("CodeIntervalMustBeLeastOne", Language);
                goto exit;
            }

            int e4;
            if (string.IsNullOrEmpty(emailCodeInterval.Text) || !int.TryParse(emailCodeInterval.Text, out e4) || e4 < 1)
            {
                emailCodeIntervalError.Text = Resources.GetLocalizedString("CodeIntervalMustBeLeastOne", Language);
                goto exit;
            }

            lblFactorsError.Text = string.Empty;
            messagePatternError.Text = string.Empty;
            emailBodyPatternError.Text = string.Empty;
            emailSubjectError.Text = string.Empty;
            providerError.Text = string.Empty;
            smsSendTimeoutError.Text = string.Empty;
            emailSendTimeoutError.Text = string.Empty;
            smsCodeIntervalError.Text = string.Empty;
            emailCodeIntervalError.Text = string.Empty;

            _settings.GlobalSettings.Enabled = chkEnabled.Checked;
            _settings.GlobalSettings.SS_Allowed = chkSSAllowed.Checked;
            _settings.GlobalSettings.SMSSettings = new SMSSettings
            {
                Provider = provider,
                TwillioSettings = twilioProviderSettings,
                SinchSettings = sinchProviderSettings,
                NexmoSettings = nexmoProviderSettings,
                AqlSettings = aqlProviderSettings,
                SMSGlobalSettings = smsglobalProviderSettings,
                SMSMKTSettings = smsmktProviderSettings,
                MessagePattern = messagePattern.Text,
                SendTimeout = int.Parse(smsSendTimeout.Text),
                _updateInterval = int.Parse(smsCodeInterval.Text) * 60
            };

            _settings.GlobalSettings.EmailSettings = new EmailSettings
            {
                Subject = emailSubject.Text,
                BodyTextPattern = emailBodyTextPattern.Text,
                BodyHtmlPattern = emailBodyHtmlPattern.Text,
                IsBodyHtml = emailBodyPatternType.SelectedValue == "html",
                SendTimeout = int.Parse(emailSendTimeout.Text),
                _updateInterval = int.Parse(emailCodeInterval.Text) * 60
            };

            _settings.GlobalSettings.Factors = factors;

            UpdateSettings(_settings);
            SettingsManager.UpdateVisibleSSProperty(SPContext.Current.Site, chkSSAllowed.Checked);
        exit:;

            InitFactors();
        }

        private void UpdateSettings(Settings.AppSettings settings)
        {
            _settings.Update();
        }

        protected void sendButton_Click(object sender, EventArgs e)
        {
            var providerSettings = new SMSProviderSettings();
            var twilioProviderSettings = new SMSProviderSettings
            {
                ApiKey = twillioApiKeyTB.Text?.Trim(),
                SecretKey = twillioSecretKeyTB.Text?.Trim(),
                From = twillioFromNumberTB.Text?.Trim()
            };

            var sinchProviderSettings = new SMSProviderSettings
            {
                ApiKey = sinchApiKeyTB.Text?.Trim(),
                SecretKey = sinchSecretKeyTB.Text?.Trim(),
                From = sinchFromNumberTB.Text?.Trim()
            };

            var nexmoProviderSettings = new SMSProviderSettings
            {
                ApiKey = nexmoApiKeyTB.Text?.Trim(),
                SecretKey = nexmoSecretKeyTB.Text?.Trim(),
                From = nexmoFromNumberTB.Text?.Trim()
            };

            var aqlProviderSettings = new SMSProviderSettings
            {
                ApiKey = aqlApiKeyTB.Text?.Trim(),
                SecretKey = "empty",
                From = aqlOriginatorTB.Text?.Trim()
            };

            var smsglobalProviderSettings = new SMSProviderSettings
            {
                ApiKey = smsglobalApiKeyTB.Text?.Trim(),
                SecretKey = smsglobalApiKeySecretTB.Text?.Trim(),
                From = smsglobalOriginatorTB.Text?.Trim()
            };

            var smsmktProviderSettings = new SMSProviderSettings
            {
                ApiKey = smsmktApiKeyTB.Text?.Trim(),
                SecretKey = smsmktSecretKeyTB.Text?.Trim(),
                From = smsmktSenderNameTB.Text?.Trim()
            };

            var provider = (SMSProvider)Enum.Parse(typeof(SMSProvider), providersDDL.SelectedValue);
            switch (provider)
            {
                case SMSProvider.Twilio:
                    providerSettings = twilioProviderSettings;
                    break;

                case SMSProvider.Sinch:
                    providerSettings = sinchProviderSettings;
                    break;

                case SMSProvider.Nexmo:
                    providerSettings = nexmoProviderSettings;
                    break;

                case SMSProvider.aql:
                    providerSettings = aqlProviderSettings;
                    break;

                case SMSProvider.SMSGlobal:
                    providerSettings = smsglobalProviderSettings;
                    break;

                case SMSProvider.SMSMKT:
                    providerSettings = smsmktProviderSettings;
                    break;
            }

            if (provider == SMSProvider.None ||
            string.IsNullOrEmpty(providerSettings.ApiKey) ||
            string.IsNullOrEmpty(providerSettings.SecretKey) ||
            string.IsNullOrEmpty(providerSettings.From))
            {
                sendSMSStatus.Text = Resources.GetLocalizedString("SMSProviderNotConfiguredForSend", Language);
                goto exit;
            }

            if (string.IsNullOrEmpty(smsNumber.Text))
            {
                sendSMSStatus.Text = Resources.GetLocalizedString("MobileNumberEmpty", Language);
                goto exit;
            }

            string originatorError;
            if (provider == SMSProvider.aql && !ValidateAqlOriginator(aqlProviderSettings.From, out originatorError))
            {
                sendSMSStatus.Text = string.Format(Resources.GetLocalizedString("AqlOriginatorErrorPattern", Language), originatorError);
                goto exit;
            }

            string originatorErrorGlobal;
            if (provider == SMSProvider.SMSGlobal && !ValidateAqlOriginator(smsglobalProviderSettings.From, out originatorErrorGlobal))
            {
                sendSMSStatus.Text = string.Format(Resources.GetLocalizedString("SMSGlobalOriginatorErrorPattern", Language), originatorErrorGlobal);
                goto exit;
            }

            try
            {
                var tester = new SmsSender(Language);
                if (tester.SendSMS(smsNumber.Text, "000000", new SMSSettings
                {
                    Provider = provider,
                    NexmoSettings = nexmoProviderSettings,
                    TwillioSettings = twilioProviderSettings,
                    SinchSettings = sinchProviderSettings,
                    AqlSettings = aqlProviderSettings,
                    SMSGlobalSettings = smsglobalProviderSettings,
                    SMSMKTSettings = smsmktProviderSettings,
                    MessagePattern = messagePattern.Text ?? ""
                }))
                {
                    sendSMSStatus.Text = Resources.GetLocalizedString("MessageSent", Language);
                }
                else
                {
                    sendSMSStatus.Text = Resources.GetLocalizedString("MessageSendError", Language);
                }
            }
            catch (Exception ex)
            {
                sendSMSStatus.Text = ex.Message;
            }

        exit:
            panelState.Value = "showed";
            InitFactors();
        }
    }
}
