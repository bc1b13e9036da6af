using System;
using System.IO;
using System.Xml.Serialization;
using HarePoint.MFA.Licensing;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace HarePoint.MFA.Settings
{
    /// <summary>
    /// The product's farm-wide settings and licence, kept (as XML) in the farm's property bag.
    /// </summary>
    public class AppSettings
    {
        private const string PropertyName = "jalteren:settings";

        public AppSettings()
        {
            GlobalSettings = new GlobalSettings();
            LicenseInfo = new LicenseInfo();
        }

        public GlobalSettings GlobalSettings { get; set; }

        public LicenseInfo LicenseInfo { get; set; }

        /// <summary>
        /// The stored settings; at the first use, the defaults with a licence without keys, stored at once (its trial starts then).
        /// </summary>
        public static AppSettings Restore()
        {
            AppSettings settings = null;
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                string xml = SPFarm.Local.Properties[PropertyName] as string;
                if (xml != null)
                {
                    using (StringReader reader = new StringReader(xml))
                    {
                        settings = (AppSettings)new XmlSerializer(typeof(AppSettings)).Deserialize(reader);
                    }
                }
            });
            if (settings == null)
            {
                settings = new AppSettings();
                settings.Update();
            }

            return settings;
        }

        public void Update()
        {
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                using (StringWriter writer = new StringWriter())
                {
                    new XmlSerializer(typeof(AppSettings)).Serialize(writer, this);
                    SPFarm farm = SPFarm.Local;
                    farm.Properties[PropertyName] = writer.ToString();
                    farm.Update();
                }
            });
        }
    }

    public enum SMSProvider
    {
        None = 0,
        Twilio,
        Sinch,
        Nexmo,
        aql,
        SMSGlobal,
        SMSMKT
    }

    /// <summary>
    /// Where the sign-in keeps a user's state between requests.
    /// </summary>
    public enum StorageType
    {
        Server = 0,
        Client
    }

    /// <summary>
    /// An SMS provider's account: its API key, secret and sender.
    /// </summary>
    public class SMSProviderSettings
    {
        public string ApiKey { get; set; }

        public string SecretKey { get; set; }

        public string From { get; set; }
    }

    /// <summary>
    /// How codes are sent by SMS: the provider, the message (with %code%), the send timeout and the code's lifetime.
    /// </summary>
    public class SMSSettings
    {
        public SMSSettings()
        {
            MessagePattern = "Your HarePoint MFA code: %code%";
            SendTimeout = 120;
            _updateInterval = 180;
        }

        public SMSProvider Provider { get; set; }

        public SMSProviderSettings TwillioSettings { get; set; }

        public SMSProviderSettings SinchSettings { get; set; }

        public SMSProviderSettings NexmoSettings { get; set; }

        public SMSProviderSettings AqlSettings { get; set; }

        public SMSProviderSettings SMSGlobalSettings { get; set; }

        public SMSProviderSettings SMSMKTSettings { get; set; }

        public string MessagePattern { get; set; }

        /// <summary>
        /// Seconds to wait for the provider.
        /// </summary>
        public int SendTimeout { get; set; }

        /// <summary>
        /// Seconds a sent code stays valid.
        /// </summary>
        public int _updateInterval { get; set; }

        [XmlIgnore]
        public TimeSpan UpdateInterval
        {
            get { return TimeSpan.FromSeconds(_updateInterval); }
        }
    }

    /// <summary>
    /// How codes are sent by e-mail: the subject, the text or HTML body (with %code%), the send timeout and the code's lifetime.
    /// </summary>
    public class EmailSettings
    {
        public EmailSettings()
        {
            Subject = "HarePoint MFA code";
            BodyTextPattern = "Your HarePoint MFA code: %code%";
            SendTimeout = 120;
            _updateInterval = 180;
        }

        public string Subject { get; set; }

        public string BodyTextPattern { get; set; }

        public string BodyHtmlPattern { get; set; }

        public bool IsBodyHtml { get; set; }

        public int SendTimeout { get; set; }

        public int _updateInterval { get; set; }

        [XmlIgnore]
        public TimeSpan UpdateInterval
        {
            get { return TimeSpan.FromSeconds(_updateInterval); }
        }
    }
}
