using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace HarePoint.MFA.Settings
{
    public class UserSettings
    {
        public SecretSettings SecretSettings { get; set; }
        public bool Enabled { get; set; }
        public bool SS_Allowed { get; set; }
        public bool NeedUpdate { get; set; }
        public List<string> Factors { get; set; }

        public SMSSettings SMSSettings { get; set; }
        public EmailSettings EmailSettings { get; set; }

        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// User email values from UPS
        /// </summary>
        public string UserEmail { get; set; }


        /// <summary>
        /// User phone values from UPS
        /// </summary>
        public string UserPhone { get; set; }


        public bool IsTOTPEnabled()
        {
            return this.Factors.Contains("totp") && this.SecretSettings.TOTP != null;
        }

        public bool IsSMSEnabled()
        {
            if (this.Factors.Contains("sms") && this.SecretSettings.OTP != null)
            {
                return this.SecretSettings.OTP.PhoneNumber?.Trim() == UserPhone?.Trim();
            }

            return false;
        }

        public bool IsEmailEnabled()
        {
            if (this.Factors.Contains("email") && this.SecretSettings.Email != null)
            {
                return this.SecretSettings.Email.Email.ToLower() == UserEmail?.Trim()?.ToLower();

            }

            return false;
        }
    }


    public class SecretKey
    {
        public string Secret { get; set; }
        public bool IsEncrypted { get; set; }
        public string HashOfKey { get; set; }
    }

    public class SecretKeyWithPhone : SecretKey
    {
        public string PhoneNumber { get; set; }
    }

    public class SecretKeyWithEmail : SecretKey
    {
        public string Email { get; set; }
    }

    public class SecretSettings
    {
        public SecretKey TOTP { get; set; }
        public SecretKeyWithPhone OTP { get; set; }
        public SecretKeyWithEmail Email { get; set; }
        public int Version { get; set; }

        public SecretSettings()
        {
            this.Version = 1;
        }
    }

    public class UserProfileSettings
    {
        public string SecretKeysJSON { get; set; }
        public bool? Enabled { get; set; }
        public bool? SS_Enabled { get; set; }
        public bool? SS_Allowed { get; set; }
        public DateTime LastUpdated { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
    }

    public class RememberLogin
    {
        public bool Enabled { get; set; }
        public bool Hide { get; set; }
        public int DaysCount { get; set; }

        public RememberLogin()
        {
            this.Enabled = false;
            this.DaysCount = 14;
            this.Hide = false;
        }
    }

    public class GlobalSettings
    {
        public bool Enabled { get; set; }
        public bool SS_Allowed { get; set; }
        public bool Crypto { get; set; }
        public StorageType StorageType { get; set; }
        public List<string> Factors { get; set; }

        public SMSSettings SMSSettings { get; set; }
        public EmailSettings EmailSettings { get; set; }

        public string EmailUPSPropertyNamesValues { get; set; }
        public List<string> EmailUPSPropertyNames
        {
            get => EmailUPSPropertyNamesValues.Split(';').Select(pr => pr.Trim()).ToList();
        }

        public string PhoneUPSPropertyNamesValues { get; set; }
        public List<string> PhoneUPSPropertyNames
        {
            get => PhoneUPSPropertyNamesValues.Split(';').Select(pr => pr.Trim()).ToList();
        }

        public RememberLogin RememberLogin { get; set; }

        public GlobalSettings()
        {
            this.Factors = new List<string>();
            this.SMSSettings = new SMSSettings();
            this.EmailSettings = new EmailSettings();
            EmailUPSPropertyNamesValues = "JALTERENEmail";
            PhoneUPSPropertyNamesValues = "JALTERENPhone";
            this.RememberLogin = new RememberLogin();
        }
    }

    /// <summary>
    /// Local user authentication data.
    /// </summary>
    public class UserData
    {
        public string Login { get; set; }
        public string Password { get; set; }
        public bool RememberMe { get; set; }
        public string AccountName { get; set; }
        public byte[] TotpSecretKey { get; set; }
        public byte[] OtpSecretKey { get; set; }
        public byte[] EmailSecretKey { get; set; }
        public string PhoneNumber { get; set; }
        public string Email { get; set; }
        public bool Approved { get; set; }
        public System.IdentityModel.Tokens.SecurityToken Token { get; set; }
    }
}
