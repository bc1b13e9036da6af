using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Serialization;
using HarePoint.Licensing;
using HarePoint.SelfService.PropertyStorages;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace HarePoint.SelfService
{
    /// <summary>
    /// The product's settings of one site collection, kept XML-serialized in the property bag of its root web.
    /// </summary>
    public class AppSettings
    {
        /// <summary>The root web's property that holds the settings.</summary>
        private const string SettingsKey = "harepoint_selfservice_settings";

        /// <summary>The page the personal action opens by default: the self service form of the web.</summary>
        private const string DefaultPersonalActionPage = "HarePointSelfService/ChangeProperties.aspx";

        /// <summary>
        /// Initializes the settings with the product's defaults (the serializer starts from these).
        /// </summary>
        public AppSettings()
        {
            Version = Constants.Version.ToString();
            LicenseInfo = new LicenseInfo();
            AdminCredentials = new Credentials(string.Empty, string.Empty);
            UserFilter = new UserFilter(Enumerable.Empty<PickerEntity>(), UserFilterType.Exclude);
            AdminFilter = new UserFilter(Enumerable.Empty<PickerEntity>());

            PageTitle = string.Empty;
            PersonalActionTitle = string.Empty;
            PersonalActionDescription = string.Empty;
            PersonalActionUrlKind = PersonalActionUrlKind.Default;
            PersonalActionUrl = string.Empty;

            EnableLogs = true;
            SendLogSummary = SendLogSummaryPeriod.Never;
            LogSummaryReceivers = new List<string>();
            LogEntryMaxAge = 30;
            LogEntryMaxCount = 1000;
            LastLogSummarySend = DateTime.Today;

            MaxPhotoLength = 10 * 1024;
            MaxPhotoSize = new Size(96, 96);
            AllowUsersChangePhotoSize = true;
            ShowAllPhotos = false;
            UpdateAllPhotos = true;
            UpdatePhotos = new List<StorageType>();
        }

        /// <summary>
        /// Initializes the default settings of a site collection, with the texts in the language of its root web.
        /// </summary>
        public AppSettings(SPSite site)
            : this()
        {
            uint language = site.RootWeb.Language;
            PageTitle = DefaultText("ChangePropertiesPageTitle", language);
            PersonalActionTitle = DefaultText("PersonalActionTitle", language);
            PersonalActionDescription = DefaultText("PersonalActionDescription", language);
        }

        /// <summary>The product version that wrote the settings.</summary>
        public string Version { get; set; }

        public LicenseInfo LicenseInfo { get; set; }

        /// <summary>The account the product reads and writes Active Directory with.</summary>
        public Credentials AdminCredentials { get; set; }

        /// <summary>The users who may use the self service form.</summary>
        public UserFilter UserFilter { get; set; }

        /// <summary>The users who may change the properties of other users.</summary>
        public UserFilter AdminFilter { get; set; }

        /// <summary>Whether an administrator is asked for the user to edit before the form shows.</summary>
        public bool ShowSelectionDialogFirst { get; set; }

        /// <summary>Whether the form goes back to the page it was opened from once the changes are saved.</summary>
        public bool RedirectToPreviousPage { get; set; }

        /// <summary>The title of the self service page.</summary>
        public string PageTitle { get; set; }

        /// <summary>Whether changes are written to the log list.</summary>
        public bool EnableLogs { get; set; }

        /// <summary>When the log is mailed to <see cref="LogSummaryReceivers" />.</summary>
        public SendLogSummaryPeriod SendLogSummary { get; set; }

        /// <summary>The e-mail addresses the log summaries go to.</summary>
        public List<string> LogSummaryReceivers { get; set; }

        /// <summary>The days a log entry is kept.</summary>
        public int LogEntryMaxAge { get; set; }

        /// <summary>The most log entries kept.</summary>
        public int LogEntryMaxCount { get; set; }

        /// <summary>The start of the first period whose summary has not been sent.</summary>
        public DateTime LastLogSummarySend { get; set; }

        /// <summary>The most bytes of a photo.</summary>
        public int MaxPhotoLength { get; set; }

        /// <summary>The largest width and height of a photo, in pixels.</summary>
        public Size MaxPhotoSize { get; set; }

        /// <summary>Whether users may make their photo smaller than <see cref="MaxPhotoSize" />.</summary>
        public bool AllowUsersChangePhotoSize { get; set; }

        /// <summary>Whether the photo dialog shows the Active Directory and the SharePoint photo side by side.</summary>
        public bool ShowAllPhotos { get; set; }

        /// <summary>Whether one photo goes to every storage; otherwise to <see cref="UpdatePhotos" />.</summary>
        public bool UpdateAllPhotos { get; set; }

        /// <summary>The storages one photo goes to.</summary>
        public List<StorageType> UpdatePhotos { get; set; }

        /// <summary>The text of the personal actions menu item.</summary>
        public string PersonalActionTitle { get; set; }

        /// <summary>The description of the personal actions menu item.</summary>
        public string PersonalActionDescription { get; set; }

        /// <summary>The URL the personal actions menu item opens, as <see cref="PersonalActionUrlKind" /> says.</summary>
        public string PersonalActionUrl { get; set; }

        public PersonalActionUrlKind PersonalActionUrlKind { get; set; }

        /// <summary>The workflow started when a user's properties change; null for none.</summary>
        public string OnChangeWorkflowName { get; set; }

        /// <summary>Whether the user is a Self Service administrator: one the AdminFilter takes.</summary>
        public bool IsAdmin(SPUser user)
        {
            using (var adUser = new User(user.LoginName, user.Sid, AdminCredentials))
                return AdminFilter.Filter(user, adUser);
        }

        /// <summary>
        /// The settings of the site collection; null where none are stored.
        /// </summary>
        public static AppSettings Restore(string siteUrl)
        {
            string xml = null;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                using (var site = new SPSite(siteUrl))
                {
                    xml = site.RootWeb.Properties[SettingsKey];
                }
            });

            if (string.IsNullOrEmpty(xml))
                return null;

            var serializer = new XmlSerializer(typeof(AppSettings));
            using (var reader = new StringReader(xml))
                return (AppSettings)serializer.Deserialize(reader);
        }

        /// <summary>
        /// Stores the settings in the site collection.
        /// </summary>
        public void Update(SPSite site)
        {
            var serializer = new XmlSerializer(typeof(AppSettings));
            string xml;
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, this);
                xml = writer.ToString();
            }

            Guid siteId = site.ID;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                using (var elevatedSite = new SPSite(siteId))
                {
                    SPWeb rootWeb = elevatedSite.RootWeb;
                    bool allowUnsafeUpdates = rootWeb.AllowUnsafeUpdates;
                    rootWeb.AllowUnsafeUpdates = true;
                    rootWeb.Properties[SettingsKey] = xml;
                    rootWeb.Properties.Update();
                    rootWeb.AllowUnsafeUpdates = allowUnsafeUpdates;
                }
            });
        }

        /// <summary>
        /// The URL the personal actions menu item opens on the web.
        /// </summary>
        public string GetPersonalActionUrl(SPWeb web)
        {
            switch (PersonalActionUrlKind)
            {
                case PersonalActionUrlKind.Relative:
                    return Globals.CombineUrls(web.Url, PersonalActionUrl);
                case PersonalActionUrlKind.Absolute:
                    return PersonalActionUrl;
                default:
                    return Globals.CombineUrls(web.Url, "_layouts", DefaultPersonalActionPage);
            }
        }

        /// <summary>
        /// A default text: from the application's resources in a request, else from the product's resources in the language.
        /// </summary>
        private static string DefaultText(string key, uint language)
        {
            string text = null;
            try
            {
                if (HttpContext.Current != null)
                    text = Globals.GetLocalizedString(key);
            }
            catch (Exception)
            {
            }
            return text ?? Globals.GetLocalizedString(key, language);
        }
    }
}
