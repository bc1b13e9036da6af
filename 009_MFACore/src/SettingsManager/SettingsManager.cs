using Microsoft.Office.Server.UserProfiles;
using Microsoft.SharePoint;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace HarePoint.MFA.Settings {
    public class SettingsManager {
        private const string SECTION_NAME = "JALTEREN";
        private const string SECRET_PROPERTY_NAME = "JALTERENSecret";
        private const string FORCE_PROPERTY_NAME = "JALTERENForce";
        private const string SELFSERVICE_ALLOWED_PROPERTY_NAME = "JALTERENSelfServiceAllowed";
        private const string SELFSERVICE_MFASTATE_PROPERTY_NAME = "JALTERENSelfServiceMFAState";
        private const string SETTINGS_LASTUPDATE_PROPERTY_NAME = "JALTERENSettingsLastUpdate";
        private const string MFA_EMAIL_PROPERTY_NAME = "JALTERENEmail";
        private const string MFA_PHONE_PROPERTY_NAME = "JALTERENPhone";

        public static void InitUPSettingsContainer(SPSite site) {
            var language = site.RootWeb.Language;
            string udsInfolog = "";
            HarePoint.MFA.Globals.LogULS.WriteInformation("Initializing UPS properties.");
            SPServiceContext context = SPServiceContext.GetContext(site);
            UserProfileConfigManager config = new UserProfileConfigManager(context);
            try {
                ProfilePropertyManager propManager = config.ProfilePropertyManager;
                CorePropertyManager corePropertyManger = propManager.GetCoreProperties();
                ProfileTypePropertyManager profileTypePropertyManager = propManager.GetProfileTypeProperties(ProfileType.User);
                ProfileSubtypePropertyManager profileSubTypePropertyManager =
                    ProfileSubtypeManager.Get(context).GetProfileSubtype
                        (ProfileSubtypeManager.GetDefaultProfileName(ProfileType.User)).Properties;

                HarePoint.MFA.Globals.LogULS.WriteInformation("Initializing section.");
                PropertyCollection pc = config.GetPropertiesWithSection();
                try {
                    if (pc.GetSectionByName(SECTION_NAME) == null) {
                        var newSection = pc.Create(true);
                        newSection.Name = SECTION_NAME;
                        newSection.DisplayName = HarePoint.MFA.Utils.Resources.GetLocalizedString("UPSSectionName", language);
                        newSection.Commit();
                    }
                }
                catch (Exception) {
                }

                HarePoint.MFA.Globals.LogULS.WriteInformation("Initializing JALTERENSecret.");
                var coreSecret = corePropertyManger.Create(false);
                coreSecret.Name = SECRET_PROPERTY_NAME;
                coreSecret.DisplayName = HarePoint.MFA.Utils.Resources.GetLocalizedString("UPSSecretPropertyName", language);
                coreSecret.Type = "string";
                coreSecret.Length = 1000;
                if (corePropertyManger.GetPropertyByName(SECRET_PROPERTY_NAME) == null) {
                    udsInfolog += "A";
                    corePropertyManger.Add(coreSecret);
                }
                var profileSecret = profileTypePropertyManager.Create(coreSecret);
                profileSecret.IsVisibleOnEditor = false;
                profileSecret.IsVisibleOnViewer = false;
                if (profileTypePropertyManager.GetPropertyByName(SECRET_PROPERTY_NAME) == null) {
                    udsInfolog += "B";
                    profileTypePropertyManager.Add(profileSecret);
                }

                var propSecret = profileSubTypePropertyManager.Create(profileSecret);
                propSecret.PrivacyPolicy = PrivacyPolicy.OptIn;
                propSecret.DefaultPrivacy = Privacy.Private;
                propSecret.IsUserEditable = false;

                if (profileSubTypePropertyManager.GetPropertyByName(SECRET_PROPERTY_NAME) == null) {
                    profileSubTypePropertyManager.Add(propSecret);
                }

                HarePoint.MFA.Globals.LogULS.WriteInformation("JALTERENSecret initialized.");
                HarePoint.MFA.Globals.LogULS.WriteInformation("Initializing JALTERENForce");
                coreSecret = corePropertyManger.Create(false);
                coreSecret.Name = FORCE_PROPERTY_NAME;
                coreSecret.DisplayName = HarePoint.MFA.Utils.Resources.GetLocalizedString("UPSForcePropertyName", language);
                coreSecret.Type = "boolean";
                coreSecret.Description = HarePoint.MFA.Utils.Resources.GetLocalizedString("UPSForcePropertyDescription", language);
                if (corePropertyManger.GetPropertyByName(FORCE_PROPERTY_NAME) == null) {
                    corePropertyManger.Add(coreSecret);
                }
                profileSecret = profileTypePropertyManager.Create(coreSecret);
                profileSecret.IsVisibleOnEditor = false;
                profileSecret.IsVisibleOnViewer = false;
                if (profileTypePropertyManager.GetPropertyByName(FORCE_PROPERTY_NAME) == null) {
                    profileTypePropertyManager.Add(profileSecret);
                }

                propSecret = profileSubTypePropertyManager.Create(profileSecret);
                propSecret.PrivacyPolicy = PrivacyPolicy.OptIn;
                propSecret.DefaultPrivacy = Privacy.Private;
                propSecret.IsUserEditable = false;

                if (profileSubTypePropertyManager.GetPropertyByName(FORCE_PROPERTY_NAME) == null) {
                    profileSubTypePropertyManager.Add(propSecret);
                }

                HarePoint.MFA.Globals.LogULS.WriteInformation("JALTERENForce initialized.");

                HarePoint.MFA.Globals.LogULS.WriteInformation("Initializing JALTERENSelfServiceAllowed");
                coreSecret = corePropertyManger.Create(false);
                coreSecret.Name = SELFSERVICE_ALLOWED_PROPERTY_NAME;
                coreSecret.DisplayName = HarePoint.MFA.Utils.Resources.GetLocalizedString("UPSAllowedSSPropertyName", language);
                coreSecret.Type = "boolean";
                coreSecret.Description = HarePoint.MFA.Utils.Resources.GetLocalizedString("UPSAllowedSSPropertyDescription", language);
                if (corePropertyManger.GetPropertyByName(SELFSERVICE_ALLOWED_PROPERTY_NAME) == null) {
                    corePropertyManger.Add(coreSecret);
                }
                profileSecret = profileTypePropertyManager.Create(coreSecret);
                profileSecret.IsVisibleOnEditor = false;
                profileSecret.IsVisibleOnViewer = false;
                if (profileTypePropertyManager.GetPropertyByName(SELFSERVICE_ALLOWED_PROPERTY_NAME) == null) {
                    profileTypePropertyManager.Add(profileSecret);
                }
                propSecret = profileSubTypePropertyManager.Create(profileSecret);
                propSecret.PrivacyPolicy = PrivacyPolicy.OptIn;
                propSecret.DefaultPrivacy = Privacy.Private;
                propSecret.IsUserEditable = false;

                if (profileSubTypePropertyManager.GetPropertyByName(SELFSERVICE_ALLOWED_PROPERTY_NAME) == null) {
                    profileSubTypePropertyManager.Add(propSecret);
                }
                HarePoint.MFA.Globals.LogULS.WriteInformation("JALTERENSelfServiceAllowed initialized.");


                HarePoint.MFA.Globals.LogULS.WriteInformation("Initializing JALTERENSelfServiceMFAState");
                coreSecret = corePropertyManger.Create(false);
                coreSecret.Name = SELFSERVICE_MFASTATE_PROPERTY_NAME;
                coreSecret.DisplayName = HarePoint.MFA.Utils.Resources.GetLocalizedString("UPSSSStatePropertyName", language);
                coreSecret.Type = "boolean";
                coreSecret.Description = HarePoint.MFA.Utils.Resources.GetLocalizedString("UPSSSStatePropertyDescription", language);
                if (corePropertyManger.GetPropertyByName(SELFSERVICE_MFASTATE_PROPERTY_NAME) == null) {
                    corePropertyManger.Add(coreSecret);
                }
                profileSecret = profileTypePropertyManager.Create(coreSecret);
                profileSecret.IsVisibleOnEditor = true;
                profileSecret.IsVisibleOnViewer = false;
                if (profileTypePropertyManager.GetPropertyByName(SELFSERVICE_MFASTATE_PROPERTY_NAME) == null) {
                    profileTypePropertyManager.Add(profileSecret);
                }
                propSecret = profileSubTypePropertyManager.Create(profileSecret);
                propSecret.PrivacyPolicy = PrivacyPolicy.OptIn;
                propSecret.DefaultPrivacy = Privacy.Private;
                propSecret.IsUserEditable = true;

                if (profileSubTypePropertyManager.GetPropertyByName(SELFSERVICE_MFASTATE_PROPERTY_NAME) == null) {
                    profileSubTypePropertyManager.Add(propSecret);
                }
                HarePoint.MFA.Globals.LogULS.WriteInformation("JALTERENSelfServiceMFAState initialized.");

                HarePoint.MFA.Globals.LogULS.WriteInformation("Initializing JALTERENSettingsLastUpdate");
                coreSecret = corePropertyManger.Create(false);
                coreSecret.Name = SETTINGS_LASTUPDATE_PROPERTY_NAME;
                coreSecret.DisplayName = HarePoint.MFA.Utils.Resources.GetLocalizedString("UPSLastUpdatePropertyName", language);
                coreSecret.Type = "date time";
                coreSecret.Description = HarePoint.MFA.Utils.Resources.GetLocalizedString("UPSLastUpdatePropertyDescription", language);
                if (corePropertyManger.GetPropertyByName(SETTINGS_LASTUPDATE_PROPERTY_NAME) == null) {
                    corePropertyManger.Add(coreSecret);
                }
                profileSecret = profileTypePropertyManager.Create(coreSecret);
                profileSecret.IsVisibleOnEditor = false;
                profileSecret.IsVisibleOnViewer = false;
                if (profileTypePropertyManager.GetPropertyByName(SETTINGS_LASTUPDATE_PROPERTY_NAME) == null) {
                    profileTypePropertyManager.Add(profileSecret);
                }
                propSecret = profileSubTypePropertyManager.Create(profileSecret);
                propSecret.PrivacyPolicy = PrivacyPolicy.OptIn;
                propSecret.DefaultPrivacy = Privacy.Private;
                propSecret.IsUserEditable = false;

                if (profileSubTypePropertyManager.GetPropertyByName(SETTINGS_LASTUPDATE_PROPERTY_NAME) == null) {
                    profileSubTypePropertyManager.Add(propSecret);
                }
                HarePoint.MFA.Globals.LogULS.WriteInformation("JALTERENSettingsLastUpdate initialized.");

                HarePoint.MFA.Globals.LogULS.WriteInformation("Initializing JALTERENEmail");
                coreSecret = corePropertyManger.Create(false);
                coreSecret.Name = MFA_EMAIL_PROPERTY_NAME;
                coreSecret.DisplayName = HarePoint.MFA.Utils.Resources.GetLocalizedString("UPSMFAEmailPropertyName", language);
                coreSecret.Type = "string";
                coreSecret.Description = HarePoint.MFA.Utils.Resources.GetLocalizedString("UPSMFAEmailPropertyDescription", language);
                coreSecret.Length = 1000;
                if (corePropertyManger.GetPropertyByName(MFA_EMAIL_PROPERTY_NAME) == null) {
                    corePropertyManger.Add(coreSecret);
                }
                profileSecret = profileTypePropertyManager.Create(coreSecret);
                profileSecret.IsVisibleOnEditor = false;
                profileSecret.IsVisibleOnViewer = false;
                if (profileTypePropertyManager.GetPropertyByName(MFA_EMAIL_PROPERTY_NAME) == null) {
                    profileTypePropertyManager.Add(profileSecret);
                }
                propSecret = profileSubTypePropertyManager.Create(profileSecret);
                propSecret.PrivacyPolicy = PrivacyPolicy.OptIn;
                propSecret.DefaultPrivacy = Privacy.Private;
                propSecret.IsUserEditable = false;

                if (profileSubTypePropertyManager.GetPropertyByName(MFA_EMAIL_PROPERTY_NAME) == null) {
                    profileSubTypePropertyManager.Add(propSecret);
                }
                HarePoint.MFA.Globals.LogULS.WriteInformation("JALTERENEmail initialized.");


                HarePoint.MFA.Globals.LogULS.WriteInformation("Initializing JALTERENPhone");
                coreSecret = corePropertyManger.Create(false);
                coreSecret.Name = MFA_PHONE_PROPERTY_NAME;
                coreSecret.DisplayName = HarePoint.MFA.Utils.Resources.GetLocalizedString("UPSMFAPhonePropertyName", language);
                coreSecret.Type = "string";
                coreSecret.Description = HarePoint.MFA.Utils.Resources.GetLocalizedString("UPSMFAPhonePropertyDescription", language);
                coreSecret.Length = 1000;
                if (corePropertyManger.GetPropertyByName(MFA_PHONE_PROPERTY_NAME) == null) {
                    corePropertyManger.Add(coreSecret);
                }
                profileSecret = profileTypePropertyManager.Create(coreSecret);
                profileSecret.IsVisibleOnEditor = false;
                profileSecret.IsVisibleOnViewer = false;
                if (profileTypePropertyManager.GetPropertyByName(MFA_PHONE_PROPERTY_NAME) == null) {
                    profileTypePropertyManager.Add(profileSecret);
                }
                propSecret = profileSubTypePropertyManager.Create(profileSecret);
                propSecret.PrivacyPolicy = PrivacyPolicy.OptIn;
                propSecret.DefaultPrivacy = Privacy.Private;
                propSecret.IsUserEditable = false;

                if (profileSubTypePropertyManager.GetPropertyByName(MFA_PHONE_PROPERTY_NAME) == null) {
                    profileSubTypePropertyManager.Add(propSecret);
                }
                HarePoint.MFA.Globals.LogULS.WriteInformation("JALTERENPhone initialized.");

            }
            catch (Exception ex) {
                HarePoint.MFA.Globals.LogULS.WriteError("Initialize UPS properties error. " + ex.Message);
                throw;
            }
        }

        private static UserProfileSettings GetUPSettings(SPSite site, string accountName) {
            var globalSettings = GetGlobalSettings();
            var settings = new UserProfileSettings();
            SPSecurity.RunWithElevatedPrivileges(() => {
                var thisContext = System.Web.HttpContext.Current;
                System.Web.HttpContext.Current = null;
                try {
                    SPServiceContext context = SPServiceContext.GetContext(site);
                    UserProfileConfigManager config = new UserProfileConfigManager(context);
                    try {
                        UserProfileManager prof = new UserProfileManager(context);
                        UserProfile usrProf = null;
                        if (prof.UserExists(accountName)) {
                            usrProf = prof.GetUserProfile(accountName);
                        }
                        else {
                            usrProf = prof.CreateUserProfile(accountName);
                        }
                        InitUPSettingsContainer(site);
                        settings.SecretKeysJSON = usrProf[SECRET_PROPERTY_NAME].Value as string;
                        settings.Enabled = ReadNullableBoolean(usrProf[FORCE_PROPERTY_NAME]);
                        settings.SS_Allowed = ReadNullableBoolean(usrProf[SELFSERVICE_ALLOWED_PROPERTY_NAME]);
                        settings.SS_Enabled = ReadNullableBoolean(usrProf[SELFSERVICE_MFASTATE_PROPERTY_NAME]);
                        settings.LastUpdated = (DateTime?)usrProf[SETTINGS_LASTUPDATE_PROPERTY_NAME].Value ?? DateTime.MinValue;
                        settings.Email = usrProf[globalSettings.EmailUPSPropertyNames.First()].Value as string;
                        settings.PhoneNumber = usrProf[globalSettings.PhoneUPSPropertyNames.First()].Value as string;
                        return;
                    }
                    catch (Exception ex) {
                        HarePoint.MFA.Globals.LogULS.WriteError("Reading UPS properties error. " + ex.Message);
                        throw;
                    }
                }
                finally {
                    System.Web.HttpContext.Current = thisContext;
                }
            });
            return settings;
        }

        private static bool? ReadNullableBoolean(ProfileValueCollectionBase value) {
            bool? result = null;
            if (value.Cast<bool>().ToList().Any()) {
                result = value.Cast<bool>().ToList().FirstOrDefault();
            }
            return result;
        }

        public static GlobalSettings GetGlobalSettings() {
            var appSettings = AppSettings.Restore();
            if (appSettings != null) {
                return appSettings.GlobalSettings;
            }
            return null;
        }

        public static UserSettings Get(SPSite site, string accountName) {
            var globalSettings = GetGlobalSettings();
            var upSettings = GetUPSettings(site, accountName);
            var secretSettings = Extract(upSettings);

            //Migration of secret key V1 => V2
            if (secretSettings.Version == 1) {
                if (secretSettings.OTP != null) {
                    upSettings.PhoneNumber = secretSettings.OTP.PhoneNumber.Trim();
                }
                if (secretSettings.Email != null) {
                    upSettings.Email = secretSettings.Email.Email.ToLower().Trim();
                }
                secretSettings.Version = 2;
                upSettings.SecretKeysJSON = SerializeToBase64Json(secretSettings);
                Set(accountName, upSettings);
            }
            //end of migration

            var result = new UserSettings {
                SecretSettings = secretSettings,
                SS_Allowed = upSettings.SS_Allowed ?? globalSettings.SS_Allowed,
                Enabled = (upSettings.SS_Allowed ?? globalSettings.SS_Allowed) && upSettings.SS_Enabled != null ?
                        (upSettings.SS_Enabled ?? false) : (upSettings.Enabled ?? globalSettings.Enabled),
                LastUpdated = upSettings.LastUpdated,
                UserEmail = upSettings.Email,
                UserPhone = upSettings.PhoneNumber,
                Factors = globalSettings.Factors,
                SMSSettings = globalSettings.SMSSettings,
                EmailSettings = globalSettings.EmailSettings
            };

            if (result.Factors.Contains("sms") && result.SMSSettings.Provider == 0) {
                result.Factors.Remove("sms");
            }
            result.Enabled = result.Enabled && globalSettings.Factors.Any();
            var needUpdate = false;
            if (secretSettings != null) {
                foreach (var factor in result.Factors) {
                    if (factor == "totp" && secretSettings.TOTP != null) needUpdate = true;
                    if (factor == "sms" && secretSettings.OTP != null) {
                        if (secretSettings.OTP.PhoneNumber == result.UserPhone?.Trim()) {
                            needUpdate = true;
                        }
                    }
                    if (factor == "email" && secretSettings.Email != null) {
                        if (secretSettings.Email.Email.ToLower() == result.UserEmail?.Trim()?.ToLower()) {
                            needUpdate = true;
                        }
                    }
                }
            }
            result.NeedUpdate = !needUpdate;
            return result;
        }

        private static void Set(string accountName, UserProfileSettings settings) {
            SPSecurity.RunWithElevatedPrivileges(() => {
                var globalSettings = GetGlobalSettings();
                var thisContext = System.Web.HttpContext.Current;
                try {
                    var site = SPContext.Current.Site;
                    System.Web.HttpContext.Current = null;
                    SPServiceContext context = SPServiceContext.GetContext(site);
                    UserProfileConfigManager config = new UserProfileConfigManager(context);
                    try {
                        UserProfileManager prof = new UserProfileManager(context);
                        UserProfile usrProf = prof.GetUserProfile(accountName);


                        usrProf[SECRET_PROPERTY_NAME].Value = settings.SecretKeysJSON;
                        if (settings.Enabled != null) usrProf[FORCE_PROPERTY_NAME].Value = settings.Enabled;
                        if (settings.SS_Allowed != null) usrProf[SELFSERVICE_ALLOWED_PROPERTY_NAME].Value = settings.SS_Allowed;
                        if (settings.SS_Enabled != null) usrProf[SELFSERVICE_MFASTATE_PROPERTY_NAME].Value = settings.SS_Enabled;
                        usrProf[SETTINGS_LASTUPDATE_PROPERTY_NAME].Value = DateTime.UtcNow;
                        foreach (var item in globalSettings.EmailUPSPropertyNames) {
                            usrProf[item].Value = settings.Email;
                        }
                        foreach (var item in globalSettings.PhoneUPSPropertyNames) {
                            usrProf[item].Value = settings.PhoneNumber;
                        }

                        usrProf.Commit();
                        return;
                    }
                    catch (Exception ex) {
                        HarePoint.MFA.Globals.LogULS.WriteError("Error updaging user settings. " + ex.Message);
                        throw;
                    }
                }
                finally {
                    System.Web.HttpContext.Current = thisContext;
                }
            });
        }

        public static void ChangeUserStatus(string accountName, bool status) {
            var settings = GetUPSettings(SPContext.Current.Site, accountName);
            settings.Enabled = status;
            settings.SS_Enabled = status;
            Set(accountName, settings);
        }

        public static void ChangeUserSSStatus(string accountName, bool status) {
            var settings = GetUPSettings(SPContext.Current.Site, accountName);
            settings.SS_Allowed = status;
            Set(accountName, settings);
        }

        public static void ChangeTotpSecretKey(string accountName, string key) {
            var settings = GetUPSettings(SPContext.Current.Site, accountName);
            var globalSettigns = GetGlobalSettings();
            var secrets = Extract(settings);
            SecretKey secretNew;

            if (string.IsNullOrEmpty(key)) {
                secretNew = null;
            }
            else {
                var ssKey = GetSSSecretKey();
                secretNew = new SecretKey {
                    Secret = key,
                    IsEncrypted = false,
                    HashOfKey = string.Empty
                };
                if (!string.IsNullOrEmpty(ssKey) && !string.IsNullOrEmpty(key)) {
                    if (globalSettigns.Crypto) {
                        secretNew = new SecretKey {
                            Secret = HarePoint.MFA.Utils.RijndaelCrypto.EncryptString(ssKey, key),
                            IsEncrypted = true,
                            HashOfKey = HarePoint.MFA.Utils.MD5.GetHash(ssKey)
                        };
                    }
                }
            }
            secrets.TOTP = secretNew;
            settings.SecretKeysJSON = SerializeToBase64Json(secrets);
            Set(accountName, settings);
        }

        public static void ChangeOtpSecretKey(string accountName, string key, string number) {
            var settings = GetUPSettings(SPContext.Current.Site, accountName);
            var globalSettigns = GetGlobalSettings();
            var secrets = Extract(settings);
            SecretKeyWithPhone secretNew;

            if (string.IsNullOrEmpty(key)) {
                secretNew = null;
            }
            else {
                var ssKey = GetSSSecretKey();
                secretNew = new SecretKeyWithPhone {
                    Secret = key,
                    IsEncrypted = false,
                    PhoneNumber = number
                };
                if (!string.IsNullOrEmpty(ssKey) && !string.IsNullOrEmpty(key)) {
                    if (globalSettigns.Crypto) {
                        secretNew = new SecretKeyWithPhone {
                            Secret = HarePoint.MFA.Utils.RijndaelCrypto.EncryptString(ssKey, key),
                            IsEncrypted = true,
                            PhoneNumber = number,
                            HashOfKey = HarePoint.MFA.Utils.MD5.GetHash(ssKey)
                        };
                    }
                }
            }
            secrets.OTP = secretNew;
            settings.SecretKeysJSON = SerializeToBase64Json(secrets);
            Set(accountName, settings);
        }

        public static void ChangeEmailSecretKey(string accountName, string key, string email) {
            var settings = GetUPSettings(SPContext.Current.Site, accountName);
            var globalSettigns = GetGlobalSettings();
            var secrets = Extract(settings);
            SecretKeyWithEmail secretNew;

            if (string.IsNullOrEmpty(key)) {
                secretNew = null;
            }
            else {
                var ssKey = GetSSSecretKey();
                secretNew = new SecretKeyWithEmail {
                    Secret = key,
                    IsEncrypted = false,
                    Email = email
                };
                if (!string.IsNullOrEmpty(ssKey) && !string.IsNullOrEmpty(key)) {
                    if (globalSettigns.Crypto) {
                        secretNew = new SecretKeyWithEmail {
                            Secret = HarePoint.MFA.Utils.RijndaelCrypto.EncryptString(ssKey, key),
                            IsEncrypted = true,
                            Email = email,
                            HashOfKey = HarePoint.MFA.Utils.MD5.GetHash(ssKey)
                        };
                    }
                }
            }
            secrets.Email = secretNew;
            settings.SecretKeysJSON = SerializeToBase64Json(secrets);
            Set(accountName, settings);
        }

        private static string SerializeToBase64Json(object data) {
            var jsonText = JsonConvert.SerializeObject(data);
            return Convert.ToBase64String(Encoding.Default.GetBytes(jsonText));
        }

        public static void ChangeUserEmail(string accountName, string email) {
            var settings = GetUPSettings(SPContext.Current.Site, accountName);
            settings.Email = email;
            Set(accountName, settings);
        }

        public static void ChangeUserPhone(string accountName, string phone) {
            var settings = GetUPSettings(SPContext.Current.Site, accountName);
            settings.PhoneNumber = phone;
            Set(accountName, settings);
        }

        private static string GetSSSecretKey() {
            string key = string.Empty;
            try {
                SPSecurity.RunWithElevatedPrivileges(() => {
                    key = HarePoint.MFA.Utils.SecureStore.GetKey(SPContext.Current.Site, "jalteren");
                });
            }
            catch (Exception) {

            }
            return key;
        }

        private static SecretSettings Extract(UserProfileSettings upSettings) {
            var result = new SecretSettings();
            try {
                result = JsonConvert.DeserializeObject<SecretSettings>(Encoding.Default.GetString(Convert.FromBase64String(upSettings.SecretKeysJSON ?? ""))) ?? new SecretSettings();
            }
            catch (Exception) {

            }
            return result ?? new SecretSettings();
        }

        public static string DecryptSecretSettings(SecretKey secretkey, uint language) {
            string secretKeyCrypto = GetSSSecretKey();
            if (secretkey != null && secretkey.IsEncrypted) {
                if (!string.IsNullOrEmpty(secretKeyCrypto)) {
                    if (HarePoint.MFA.Utils.MD5.GetHash(secretKeyCrypto) != secretkey.HashOfKey) {
                        throw new Exception(HarePoint.MFA.Utils.Resources.GetLocalizedString("SecretKeyChangedError", language));
                    }
                    return HarePoint.MFA.Utils.RijndaelCrypto.DescryptString(secretKeyCrypto, secretkey.Secret);
                }
                else {
                    throw new Exception(HarePoint.MFA.Utils.Resources.GetLocalizedString("SecretKeyUnableRetrive", language));
                }
            }
            return secretkey?.Secret;
        }

        public static void UpdateVisibleSSProperty(SPSite site, bool isVisible) {
            SPSecurity.RunWithElevatedPrivileges(() => {
                var thisContext = System.Web.HttpContext.Current;
                try {
                    System.Web.HttpContext.Current = null;
                    var context = SPServiceContext.GetContext(site);
                    var config = new UserProfileConfigManager(context);
                    var propTypes = config.ProfilePropertyManager.GetProfileTypeProperties(ProfileType.User);
                    var propSSMode = propTypes.GetPropertyByName(SELFSERVICE_MFASTATE_PROPERTY_NAME);
                    if (propSSMode != null) {
                        propSSMode.IsVisibleOnEditor = isVisible;
                        propSSMode.Commit();
                    }
                }
                finally {
                    System.Web.HttpContext.Current = thisContext;
                }
                return;
            });
        }

        public static int CountUsers(SPSite site) {
            int result = 0;
            var accountList = new List<string>();
            SPSecurity.RunWithElevatedPrivileges(() => {
                var thisContext = System.Web.HttpContext.Current;
                try {
                    System.Web.HttpContext.Current = null;
                    SPServiceContext context = SPServiceContext.GetContext(site);
                    UserProfileConfigManager config = new UserProfileConfigManager(context);
                    try {
                        UserProfileManager prof = new UserProfileManager(context);
                        foreach (UserProfile user in prof) {
                            if (!string.IsNullOrEmpty((user[SECRET_PROPERTY_NAME]).Value as string)) {
                                var accountName = user.GetProfileValueCollection("AccountName").Value as string;
                                if (accountName != null) {
                                    accountList.Add(accountName);
                                }
                            }
                        }
                        return;
                    }
                    catch (Exception ex) {
                        HarePoint.MFA.Globals.LogULS.WriteError("Error enumerating users from User Profile service. " + ex.Message);
                        return;
                    }
                }
                finally {
                    System.Web.HttpContext.Current = thisContext;
                }
            });
            foreach (var accountName in accountList) {
                if (Get(site, accountName).Enabled) {
                    result++;
                }
            }
            return result;
        }
    }
}
