using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Web;
using HarePoint.MFA.Settings;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using SmsGateways;
using SPHost;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// Part 009, HarePoint MFA: its sign-in through the forms membership store, its features and job, and its
    /// administration and self-service pages, through the host as users and administrators would.
    /// </summary>
    public class MfaTests
    {
        private const string Main = "ctl00$PlaceHolderMain$";
        private const string SignIn = Main + "signInControl$";
        private const string Enable = Main + "enableControl$";
        private const string Verify = Main + "verifyControl$";
        private const string SignInPage = "/_forms/default.aspx";
        private const string PersonalSettings = "/_layouts/JALTEREN/PersonalSettings.aspx";
        private const string Settings = "/_layouts/JALTEREN/MFASettings.aspx";
        private const string Users = "/_layouts/JALTEREN/UserEditor.aspx";
        private const string Alice = "i:0#.f|fbamembers|alice";
        private static readonly string[] Activate = { "stsadm", "-o", "activatefeature", "-name", "HarePoint.MFA_Activation", "-url", "http://localhost/" };

        [Fact]
        public void SignInWithoutMfaEstablishesTheSessionAndRefusesAWrongPassword()
        {
            Host host = Installed();
            host.Execute("user");
            Assert.Contains("Location: /_forms/default.aspx?ReturnUrl=", host.Execute("post", Settings, Main + "chkEnabled=on", Main + "factorSettingsState=[\"totp\"]", Main + "cmdSave=OK"));
            Assert.Equal(string.Empty, host.Run(Factors));

            // A browser of the web application started after the activation, where ASP.NET maps the sign-in page itself;
            // it posts to the page's form action, as a browser does.
            Host browser = Browser();
            string signInUrl = System.Text.RegularExpressions.Regex.Match(browser.Execute("get", PersonalSettings), "Location: (\\S+)").Groups[1].Value;
            Assert.Equal(SignInPage + "?ReturnUrl=" + HttpUtility.UrlEncode(PersonalSettings), signInUrl);
            string page = browser.Execute("get", signInUrl);
            Assert.Contains("Trial version: 30 days left.", page);
            string action = new Uri(new Uri("http://localhost" + signInUrl), HttpUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(page, "<form[^>]* action=\"([^\"]*)\"").Groups[1].Value)).PathAndQuery;
            browser.Execute("get", action);

            string refused = browser.Execute("post", action, SignIn + "UserName=alice", SignIn + "password=wrong", SignIn + "login=Sign In");
            Assert.Contains("The server could not sign you in.", refused);
            Assert.DoesNotContain("FedAuth", refused);

            string signedIn = browser.Execute("post", action, SignIn + "UserName=alice", SignIn + "password=Pass1", SignIn + "login=Sign In");
            Assert.Contains("Location: " + PersonalSettings, signedIn);
            Assert.Contains("Set-Cookie: FedAuth=", signedIn);
            Assert.Contains("Multi-factor authentication is disabled.", browser.Execute("get", PersonalSettings));
            Assert.Equal(Alice, browser.Run(LastProfile));
        }

        [Fact]
        public void SignInWithMfaOnShowsTheEnableStageAndOnceEnrolledTheVerifyStage()
        {
            Host host = Installed(config => config.Replace("<appSettings>", "<appSettings><add key=\"jalteren:LoginType\" value=\"email\" />"));
            SaveSettings(host, "[\"totp\",\"email\"]", Main + "chkEnabled=on");
            host.Execute("user");
            host.Execute("get", "/_forms/default.aspx");
            Assert.Contains("No user has the e-mail address alice.", host.Execute("post", "/_forms/default.aspx", SignIn + "UserName=alice", SignIn + "password=Pass1", SignIn + "login=Sign In"));
            string enable = host.Execute("post", "/_forms/default.aspx", SignIn + "UserName=alice@contoso.com", SignIn + "password=Pass1", SignIn + "login=Sign In");
            string secret = enable.Split(new[] { "enableControl_secretCode\">" }, StringSplitOptions.None)[1].Split('<')[0];
            Assert.Matches("^[A-Z2-7]{32}$", secret);
            Assert.Contains("value=\"otpauth://totp/HarePoint%20MFA:alice?secret=" + secret + "&amp;issuer=HarePoint%20MFA", enable);
            Assert.Contains("enableControl_emailPanel", enable);
            Assert.DoesNotContain("verifyControlPanel", enable);
            Assert.DoesNotContain("FedAuth", enable);

            host.Run(EnrolAlice);
            host.Execute("user");
            Host browser = Host.Start(Path.GetDirectoryName(Environment.GetEnvironmentVariable("SHAREPOINT_FARM_FILE")));
            browser.Execute("get", "/_forms/default.aspx");
            string verify = browser.Execute("post", "/_forms/default.aspx", SignIn + "UserName=alice@contoso.com", SignIn + "password=Pass1", SignIn + "login=Sign In");
            Assert.Contains("verifyControl_totpPanel", verify);
            Assert.DoesNotContain("verifyControl_emailPanel", verify);
            Assert.Contains("Location: /_forms/default.aspx?ReturnUrl=", browser.Execute("get", PersonalSettings));
        }

        [Fact]
        public void TheAppFactorIsEnrolledWithTheCodeOfTheKeyShownThenVerifiedAndAWrongCodeIsRefused()
        {
            Host host = Installed();
            SaveSettings(host, "[\"totp\"]", Main + "chkEnabled=on");
            host.Execute("user");
            string secret = AliceSignsIn(host).Split(new[] { "enableControl_secretCode\">" }, StringSplitOptions.None)[1].Split('<')[0];
            string code = new OtpNet.Totp(OtpNet.Base32Encoding.ToBytes(secret)).ComputeTotp();
            string refused = host.Execute("post", SignInPage, Enable + "totpCode=" + ((int.Parse(code) + 1) % 1000000).ToString("D6"), Enable + "totpButton=Verify");
            Assert.Contains("The code is not correct.", refused);
            Assert.Contains("enableControl_totpPanel", refused);
            Assert.Contains("Location: /_forms/default.aspx", host.Execute("post", SignInPage, Enable + "totpCode=" + code, Enable + "totpButton=Verify"));
            Assert.Contains("Set-Cookie: FedAuth=", host.Execute("get", SignInPage));
            Assert.Contains("Multi-factor authentication is enabled.", host.Execute("get", PersonalSettings));

            Host browser = Browser();
            Assert.Contains("verifyControl_totpPanel", AliceSignsIn(browser));
            for (int wrong = 1; wrong < 5; wrong++)
            {
                Assert.Contains("The code is not correct.", browser.Execute("post", SignInPage, Verify + "totpCode=000000", Verify + "totpButton=Verify"));
            }

            Assert.Contains("Location: /_forms/default.aspx", browser.Execute("post", SignInPage, Verify + "totpCode=000000", Verify + "totpButton=Verify"));
            Assert.DoesNotContain("verifyControl_totpPanel", browser.Execute("get", SignInPage));
            Assert.Contains("verifyControl_totpPanel", AliceSignsIn(browser));
            browser.Execute("post", SignInPage, Verify + "totpCode=" + new OtpNet.Totp(OtpNet.Base32Encoding.ToBytes(secret)).ComputeTotp(), Verify + "totpButton=Verify");
            Assert.Contains("Set-Cookie: FedAuth=", browser.Execute("get", SignInPage));
        }

        [Fact]
        public void AnSmsCodeIsSentOnceInItsIntervalToTheNumberEnrolledAndSignsIn()
        {
            string messages = Path.GetTempFileName();
            int port = FreePort();
            new SmsGateway(port, messages).Start();
            Host host = Installed(config => config.Replace("http://127.0.0.1:8099/", "http://127.0.0.1:" + port + "/"));
            SaveSettings(host, "[\"sms\"]", Main + "chkEnabled=on", Main + "providersDDL=Twilio", Main + "twillioApiKeyTB=AC1", Main + "twillioSecretKeyTB=token", Main + "twillioFromNumberTB=+15005550006", Main + "messagePattern=Code %code%");
            host.Execute("user");
            AliceSignsIn(host);
            Assert.Contains("Enter a mobile number.", host.Execute("post", SignInPage, Enable + "phoneNumber=", Enable + "sendSmsButton=Send code"));
            Assert.Contains("The phone number is not valid: ", host.Execute("post", SignInPage, Enable + "phoneNumber=555", Enable + "sendSmsButton=Send code"));
            Assert.Empty(File.ReadAllLines(messages));
            Assert.Contains("A code was sent to your phone.", host.Execute("post", SignInPage, Enable + "phoneNumber=+1 415 555 0100", Enable + "sendSmsButton=Send code"));
            Assert.Contains("A code was already sent at", host.Execute("post", SignInPage, Enable + "phoneNumber=+14155550100", Enable + "sendSmsButton=Send code"));
            Assert.Single(File.ReadAllLines(messages));
            host.Execute("post", SignInPage, Enable + "smsCode=" + File.ReadAllLines(messages).Last().Split(' ').Last(), Enable + "smsButton=Verify");
            Assert.Contains("Set-Cookie: FedAuth=", host.Execute("get", SignInPage));

            Host browser = Browser();
            Assert.Contains("verifyControl_otpPanel", AliceSignsIn(browser));
            browser.Execute("post", SignInPage, Verify + "sendSmsButton=Send code");
            Assert.StartsWith("Twilio\t+14155550100\t", File.ReadAllLines(messages).Last());
            browser.Execute("post", SignInPage, Verify + "smsCode=" + File.ReadAllLines(messages).Last().Split(' ').Last(), Verify + "smsButton=Verify");
            Assert.Contains("Set-Cookie: FedAuth=", browser.Execute("get", SignInPage));
        }

        [Fact]
        public void AnEmailCodeEnrolsTheAddressEnteredAndSignsIn()
        {
            Host host = Installed();
            SaveSettings(host, "[\"email\"]", Main + "chkEnabled=on");
            host.Execute("user");
            AliceSignsIn(host);
            Assert.Contains("The code could not be sent by e-mail: alice at example", host.Execute("post", SignInPage, Enable + "emailInput=alice at example", Enable + "sendEmailButton=Send code"));
            Assert.False(Directory.Exists(host.Run(MailFolder)));
            Assert.Contains("A code was sent to your e-mail address.", host.Execute("post", SignInPage, Enable + "emailInput=alice@example.org", Enable + "sendEmailButton=Send code"));
            string mail = Directory.GetFiles(host.Run(MailFolder), "*.eml").Select(File.ReadAllText).Single();
            Assert.Contains("to: alice@example.org", mail);
            host.Execute("post", SignInPage, Enable + "emailCode=" + mail.Split(' ').Last().Trim(), Enable + "emailButton=Verify");
            Assert.Contains("Set-Cookie: FedAuth=", host.Execute("get", SignInPage));
            Assert.Equal("True|False||alice@example.org", host.Run(AliceProfile));
        }

        [Fact]
        public void SignInOutsideTheMfaZonesSkipsTheSecondStep()
        {
            Host host = Installed();
            SaveSettings(host, "[\"totp\"]", Main + "chkEnabled=on");
            host.Run(() => SetMfaZones("Internet, Nowhere"));
            host.Execute("user");
            host.Execute("get", "/_forms/default.aspx");
            Assert.Contains("302 Found", host.Execute("post", "/_forms/default.aspx", SignIn + "UserName=alice", SignIn + "password=Pass1", SignIn + "login=Sign In"));

            host.Run(() => SetMfaZones("Default"));
            Host browser = Host.Start(Path.GetDirectoryName(Environment.GetEnvironmentVariable("SHAREPOINT_FARM_FILE")));
            browser.Execute("get", "/_forms/default.aspx");
            Assert.Contains("enableControl_totpPanel", browser.Execute("post", "/_forms/default.aspx", SignIn + "UserName=alice", SignIn + "password=Pass1", SignIn + "login=Sign In"));
        }

        [Fact]
        public void ActivationMapsTheSignInPagesAndDeactivationMapsThemBack()
        {
            Host host = TestHost.Start();
            Assert.Contains("404", host.Execute("get", "/_forms/default.aspx").Split('\n')[0]);

            host.Execute(Activate);
            Assert.Equal("~/_forms/default.aspx>~/_layouts/JALTEREN/Default.aspx;~/_layouts/mobile/mbllogin.aspx>~/_layouts/JALTEREN/Default.aspx;~/_layouts/15/mobile/mbllogin.aspx>~/_layouts/JALTEREN/Default.aspx", host.Run(UrlMappings));
            Assert.Contains("<h1>Sign In</h1>", host.Execute("get", "/_layouts/mobile/mbllogin.aspx"));

            host.Execute("stsadm", "-o", "deactivatefeature", "-name", "HarePoint.MFA_Activation", "-url", "http://localhost/");
            Assert.Equal("~/_forms/default.aspx>~/_forms/default.aspx;~/_layouts/mobile/mbllogin.aspx>~/_layouts/mobile/mbllogin.aspx;~/_layouts/15/mobile/mbllogin.aspx>~/_layouts/15/mobile/mbllogin.aspx", host.Run(UrlMappings));
        }

        [Fact]
        public void LicenceJobCountsTheUsersWithMfaOn()
        {
            Host host = Installed();
            host.Execute("stsadm", "-o", "activatefeature", "-name", "HarePoint.MFA_CA", "-url", "http://localhost/");
            SaveSettings(host, "[\"totp\"]");
            host.Run(EnrolAlice);
            host.Execute("get", Users);
            host.Execute("post", Users, Main + "spPeoplePicker$downlevelTextBox=alice", Main + "enableButton=Enable");

            Assert.Contains("Ran jalteren_checker (HarePoint.MFA.Features.CA.Job.LicensingJob)", host.Execute("timer"));
            Assert.Equal("1|" + DateTime.UtcNow.ToString("yyyy-MM-dd"), host.Run(LicenceCheck));
            Assert.Equal(string.Empty, host.Execute("timer"));

            host.Execute("stsadm", "-o", "deactivatefeature", "-name", "HarePoint.MFA_CA", "-url", "http://localhost/");
            Assert.Equal(string.Empty, host.Execute("timer", "jalteren_checker"));
        }

        [Fact]
        public void LicencePageShowsTheTrialAndRejectsAMistypedKey()
        {
            Host host = Installed();
            string page = "/_layouts/JALTEREN/AppSettings.aspx";
            string shown = host.Execute("get", page);
            Assert.Contains("Version: 1.0.0.0", shown);
            Assert.Contains("Trial version: 30 days left.", shown);

            Assert.Contains("key ABCD-1234 is invalid.", host.Execute("post", page, Main + "txtLicenseKeys=ABCD-1234", Main + "cmdSave=OK"));
            Assert.Equal("0|" + DateTime.UtcNow.ToString("yyyy-MM-dd"), host.Run(LicenceCheck));

            host.Run(InstalledAMonthAgo);
            Assert.Contains("The trial period has expired.", host.Execute("get", page));
            Assert.Contains("The trial period has expired.", host.Execute("get", "/_forms/default.aspx"));
        }

        [Fact]
        public void MfaSettingsSendATestSmsAndSaveTheFactors()
        {
            string messages = Path.GetTempFileName();
            int port = FreePort();
            new SmsGateway(port, messages).Start();
            Host host = Installed(config => config.Replace("http://127.0.0.1:8099/", "http://127.0.0.1:" + port + "/"));
            host.Execute("get", Settings);

            string sent = host.Execute("post", Settings, Main + "providersDDL=Twilio", Main + "twillioApiKeyTB=AC1", Main + "twillioSecretKeyTB=token", Main + "twillioFromNumberTB=+15005550006", Main + "messagePattern=Code %code%", Main + "smsNumber=+14155550100", Main + "sendButton=Send");
            Assert.Contains("The message was sent.", sent);
            Assert.Equal("Twilio\t+14155550100\t+15005550006\tCode 000000", File.ReadAllText(messages).TrimEnd());
            Assert.Contains("Configure the SMS provider first.", host.Execute("post", Settings, Main + "providersDDL=Nexmo", Main + "nexmoApiKeyTB=key", Main + "sendButton=Send"));

            Assert.Contains("The message template must contain %code%.", host.Execute("post", Settings, Main + "providersDDL=Twilio", Main + "messagePattern=Code", Main + "factorSettingsState=[\"totp\"]", Main + "cmdSave=OK"));
            Assert.Contains("The SMS factor needs a configured SMS provider.", host.Execute("post", Settings, Main + "providersDDL=None", Main + "factorSettingsState=[\"sms\"]", Main + "cmdSave=OK"));
            Assert.Contains("At least one factor must be enabled.", host.Execute("post", Settings, Main + "factorSettingsState=[]", Main + "cmdSave=OK"));
            Assert.Equal(string.Empty, host.Run(Factors));

            host.Execute("post", Settings, Main + "providersDDL=Twilio", Main + "chkEnabled=on", Main + "messagePattern=Code %code%", Main + "factorSettingsState=[\"sms\",\"totp\"]", Main + "cmdSave=OK");
            Assert.Equal("sms,totp|Twilio|Code %code%", host.Run(Factors));
        }

        [Fact]
        public void AdvancedSettingsCheckTheProfilePropertiesAndTheDays()
        {
            Host host = Installed();
            string page = "/_layouts/MFA/AdvancedSettings.aspx";
            Assert.Contains("Encryption is not available: the Secure Store target application 'jalteren' is not configured.", host.Execute("get", page));

            Assert.Contains("User profile properties not found: MobilePhone.", host.Execute("post", page, Main + "phoneNumberProperties=WorkPhone; MobilePhone", Main + "emailProperies=WorkEmail", Main + "cmdSave=OK"));
            Assert.Contains("The number of days must be at least 1.", host.Execute("post", page, Main + "phoneNumberProperties=WorkPhone", Main + "enableRememberLogin=on", Main + "remeberLoginNumberDays=0", Main + "cmdSave=OK"));
            host.Execute("post", page, Main + "phoneNumberProperties=WorkPhone CellPhone WorkPhone", Main + "enableRememberLogin=on", Main + "remeberLoginNumberDays=7", Main + "cmdSave=OK");
            Assert.Equal("WorkPhone; CellPhone|WorkEmail|True 7|False", host.Run(AdvancedSettings));

            host.Execute("securestore", "set", "jalteren", "k3y");
            Assert.DoesNotContain("Encryption is not available", host.Execute("get", page));
        }

        [Fact]
        public void StatusPageReportsEachZoneOfTheWebApplication()
        {
            Host host = Installed();
            string status = HttpUtility.HtmlDecode(host.Execute("get", "/_layouts/JALTEREN/JALTERENTestWebAppHandler.aspx"));
            Assert.Contains("[{\"DisplayName\":\"SharePoint - localhost\",\"HasUPSPermissions\":false,\"IsActivated\":true,\"RedirectFromDefaultSingInPage\":true,\"ZoneStatuses\":[{\"ZoneName\":\"Default\",\"CustomLoginPage\":null,\"FormsEnabled\":true,\"MemebershipProvider\":\"fbamembers\",\"RoleProvider\":null,\"Compliant\":false}]}]", status);
        }

        [Fact]
        public void AdministratorsChangeAUsersMfaSettings()
        {
            Host host = Installed();
            SaveSettings(host, "[\"totp\",\"email\"]");
            host.Execute("user", "CONTOSO\\bob");
            Assert.Contains("Only site collection administrators may use this page.", host.Execute("get", Users));

            host.Execute("user", "CONTOSO\\admin");
            host.Execute("get", Users);
            Assert.DoesNotContain("mfaStatus", host.Execute("post", Users, Main + "spPeoplePicker$downlevelTextBox=quentin", Main + "Button1=Show"));
            Assert.DoesNotContain("mfaStatus", host.Execute("post", Users, Main + "spPeoplePicker$downlevelTextBox=i:0#.f|fbamembers|quentin", Main + "Button1=Show"));
            Assert.DoesNotContain("mfaStatus", host.Execute("post", Users, Main + "spPeoplePicker$downlevelTextBox=CONTOSO\\quentin", Main + "Button1=Show"));
            Assert.DoesNotContain("mfaStatus", host.Execute("post", Users, Main + "spPeoplePicker$downlevelTextBox=CONTOSO\\*", Main + "Button1=Show"));
            Assert.Null(host.Run(LastProfile));
            string user = host.Execute("post", Users, Main + "spPeoplePicker$downlevelTextBox=alice", Main + "Button1=Show");
            Assert.Contains("mfaStatus\">Disabled<", user);
            Assert.Contains("userEmail\">Undefined<", user);
            Assert.Contains("mfaStatus\">Enabled<", host.Execute("post", Users, Main + "enableButton=Enable"));
            Assert.Contains("selfServiceStatus\">Enabled<", host.Execute("post", Users, Main + "allowSSButton=Allow"));
            host.Execute("post", Users, Main + "changeValueType=0", Main + "changeValue=+1 415 555 0100", Main + "changeButton=Change");
            host.Execute("post", Users, Main + "changeValueType=0", Main + "changeValue=12", Main + "changeButton=Change");
            Assert.Contains("userEmail\">alice@example.org<", host.Execute("post", Users, Main + "changeValueType=1", Main + "changeValue=alice@example.org", Main + "changeButton=Change"));
            Assert.Contains("userEmail\">alice@example.org<", host.Execute("post", Users, Main + "changeValueType=1", Main + "changeValue=not an address", Main + "changeButton=Change"));
            Assert.Equal("True|True|+14155550100|alice@example.org", host.Run(AliceProfile));

            host.Run(EnrolAlice);
            host.Execute("post", Users, Main + "resetButton=Reset");
            Assert.Equal("False", host.Run(AliceHasTotp));
        }

        [Fact]
        public void UsersTurnMfaOnAndOffThemselvesWhereAllowed()
        {
            Host host = Installed();
            SaveSettings(host, "[\"totp\"]", Main + "chkSSAllowed=on");
            host.Execute("user");
            host.Execute("get", "/_forms/default.aspx");
            host.Execute("post", "/_forms/default.aspx", SignIn + "UserName=alice", SignIn + "password=Pass1", SignIn + "login=Sign In");

            string page = "/_layouts/JALTEREN/PersonalSettings.aspx";
            Assert.Contains("MFAStatusManagePanel", host.Execute("get", page));
            Assert.Contains("Multi-factor authentication is enabled.", host.Execute("post", page, Main + "enableMFA=Turn on"));
            Assert.Contains("Multi-factor authentication is disabled.", host.Execute("post", page, Main + "disableMFA=Turn off"));

            host.Execute("user", "CONTOSO\\admin");
            SaveSettings(host, "[\"totp\"]", Main + "chkSSAllowed");
            host.Execute("user");
            Assert.DoesNotContain("MFAStatusManagePanel", host.Execute("get", page));
        }

        [Fact]
        public void SettingsStoreKeepsSecretsPlainOrEncryptedInTheProfile()
        {
            Host host = Installed();
            Assert.Equal("plain:TOTPKEY", host.Run(StoreAliceSecret));

            host.Execute("securestore", "set", "jalteren", "k3y");
            host.Execute("get", "/_layouts/MFA/AdvancedSettings.aspx");
            host.Execute("post", "/_layouts/MFA/AdvancedSettings.aspx", Main + "enableCrypto=on", Main + "cmdSave=OK");
            Assert.Equal("encrypted:TOTPKEY", host.Run(StoreAliceSecret));
        }

        /// <summary>A host with MFA's web application feature active, the forms user alice and the administrator signed in.</summary>
        private static Host Installed(Func<string, string> editWebConfig = null)
        {
            Host host = editWebConfig == null ? TestHost.Start() : TestHost.Start(editWebConfig);
            host.Execute("membership", "add", "alice", "Pass1", "alice@contoso.com");
            host.Execute(Activate);
            host.Execute("stsadm", "-o", "siteowner", "-url", "http://localhost/", "-ownerlogin", "CONTOSO\\admin");
            host.Execute("user", "CONTOSO\\admin");
            return host;
        }

        /// <summary>alice signs in with her password on the sign-in page: the page of the stage she is at.</summary>
        private static string AliceSignsIn(Host host)
        {
            host.Execute("get", SignInPage);
            return host.Execute("post", SignInPage, SignIn + "UserName=alice", SignIn + "password=Pass1", SignIn + "login=Sign In");
        }

        /// <summary>Another browser, on the same farm.</summary>
        private static Host Browser()
        {
            return Host.Start(Path.GetDirectoryName(Environment.GetEnvironmentVariable("SHAREPOINT_FARM_FILE")));
        }

        private static string MailFolder()
        {
            return Path.Combine(HttpRuntime.AppDomainAppPath, "mail");
        }

        /// <summary>Saves the MFA settings page with the factors (the JSON its script keeps) and the fields given.</summary>
        private static void SaveSettings(Host host, string factors, params string[] fields)
        {
            host.Execute("get", Settings);
            host.Execute(new[] { "post", Settings, Main + "factorSettingsState=" + factors, Main + "cmdSave=OK" }.Concat(fields).ToArray());
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static SPSite Site()
        {
            return new SPSite("http://localhost/");
        }

        /// <summary>What the missing enrolment would store: alice's authenticator key.</summary>
        private static bool EnrolAlice()
        {
            HttpContext.Current = new HttpContext(new HttpRequest(string.Empty, "http://localhost/", string.Empty), new HttpResponse(TextWriter.Null));
            SettingsManager.ChangeTotpSecretKey(Alice, "TOTPKEY");
            return true;
        }

        private static string StoreAliceSecret()
        {
            EnrolAlice();
            SecretKey secret = SettingsManager.Get(Site(), Alice).SecretSettings.TOTP;
            return (secret.IsEncrypted ? "encrypted:" : "plain:") + SettingsManager.DecryptSecretSettings(secret, 1033);
        }

        private static string AliceHasTotp()
        {
            HttpContext.Current = new HttpContext(new HttpRequest(string.Empty, "http://localhost/", string.Empty), new HttpResponse(TextWriter.Null));
            return (SettingsManager.Get(Site(), Alice).SecretSettings.TOTP != null).ToString();
        }

        private static string AliceProfile()
        {
            UserSettings settings = SettingsManager.Get(Site(), Alice);
            return string.Join("|", settings.Enabled, settings.SS_Allowed, settings.UserPhone, settings.UserEmail);
        }

        private static string LastProfile()
        {
            return new Microsoft.Office.Server.UserProfiles.UserProfileManager(SPServiceContext.GetContext(Site())).Cast<Microsoft.Office.Server.UserProfiles.UserProfile>().Select(p => p["AccountName"].Value as string).LastOrDefault();
        }

        /// <summary>The zones of the web application where MFA applies (the farm property an administrator sets).</summary>
        private static bool SetMfaZones(string zones)
        {
            SPFarm farm = SPFarm.Local;
            farm.Properties["jalteren:Zone:" + SPWebService.ContentService.WebApplications.First().Id.ToString("N")] = zones;
            farm.Update();
            return true;
        }

        private static string UrlMappings()
        {
            return string.Join(";", System.Xml.Linq.XElement.Load(Path.Combine(HttpRuntime.AppDomainAppPath, "web.config")).Element("system.web").Element("urlMappings").Elements("add").Select(a => (string)a.Attribute("url") + ">" + (string)a.Attribute("mappedUrl")));
        }

        private static string LicenceCheck()
        {
            AppSettings settings = AppSettings.Restore();
            return settings.LicenseInfo.LastCount + "|" + settings.LicenseInfo.LastCheck.ToString("yyyy-MM-dd");
        }

        private static bool InstalledAMonthAgo()
        {
            AppSettings settings = AppSettings.Restore();
            settings.LicenseInfo.InstallationTime = DateTime.UtcNow.AddDays(-31);
            settings.Update();
            return true;
        }

        private static string Factors()
        {
            AppSettings settings = AppSettings.Restore();
            return string.Join(",", settings.GlobalSettings.Factors) + (settings.GlobalSettings.Factors.Any() ? "|" + settings.GlobalSettings.SMSSettings.Provider + "|" + settings.GlobalSettings.SMSSettings.MessagePattern : string.Empty);
        }

        private static string AdvancedSettings()
        {
            GlobalSettings settings = AppSettings.Restore().GlobalSettings;
            return string.Join("|", settings.PhoneUPSPropertyNamesValues, settings.EmailUPSPropertyNamesValues, settings.RememberLogin.Enabled + " " + settings.RememberLogin.DaysCount, settings.Crypto);
        }
    }
}
