/*
 * Runs the forms sign-in page that starts a multi-factor sign-in. It matches the typed name to a
 * membership account by login, by email, or by either. It then gets a SharePoint security token
 * and stores the credentials, token and fresh one-time-password keys in the per-user state
 * returned by State.Get. OnPreInit picks the master page, and OnInit makes sure a state object
 * exists. OnLoad fills in the remembered user name, the cookie-lifetime text and the licensing
 * notice, wires up the Login control's events and shows a panel. On a sign-in postback,
 * AuthenticateEventHandler fills the state, marks it approved when MFA does not apply, and renders
 * the panels again through GetPageMode.
 */
namespace HarePoint.MFA.Layouts.JALTEREN
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IdentityModel;
    using System.IdentityModel.Tokens;
    using System.Linq;
    using System.Web;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using HarePoint.MFA.ControlTemplates.JALTEREN;
    using HarePoint.MFA.Licensing;
    using HarePoint.MFA.Model;
    using HarePoint.MFA.Settings;
    using HarePoint.MFA.Utils;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Administration.Claims;
    using Microsoft.SharePoint.IdentityModel;
    using Microsoft.SharePoint.WebControls;
    using Microsoft.SharePoint.Utilities;
    using System.Configuration;
    using HarePoint.MFA.Extensions;
    using System.Globalization;
    using System.Web.UI.WebControls;

    /// <summary>   Default page for SharePoint claims-based authentication. </summary>

    public class Default : CommonPage
    {
        /// <summary>
        /// Cached LCID of the UI culture. It is null until Language is first read and then stays
        /// fixed for this page instance.
        /// </summary>
        private uint? _language;

        protected EncodedLiteral ClaimsFormsPageTitleInTitleArea;
        protected EncodedLiteral ClaimsFormsPageTitle;
        protected HiddenField pageMode;
        protected EncodedLiteral ClaimsFormsPageMessage;
        protected Panel licensingPanel;
        protected Label licensingStatus;
        protected Panel loginControlPanel;
        protected Panel loginControl;
        protected Panel loginPanel;
        protected System.Web.UI.WebControls.Login signInControl;
        protected Panel enableControlPanel;
        protected UserControl enableControl;
        protected Panel verifyControlPanel;
        protected UserControl verifyControl;

        /// <summary>
        /// Works out the LCID once and caches it. Every localized resource lookup on the page uses
        /// it, for example 1033 under an en-US UI culture.
        /// </summary>
        private uint Language
        {
            get
            {
                if (!_language.HasValue)
                    _language = ResolveLanguage();
                return _language.Value;
            }
        }
        private uint ResolveLanguage()
        {
            // Taken from the thread's UI culture when Language is first read, so later culture
            // changes on the thread do not affect it.
            var language = (uint)CultureInfo.CurrentUICulture.LCID;

            return language;
        }
        /// <summary>   Sets master page. </summary>
        ///
        /// <param name="e">    An <see cref="T:System.EventArgs" /> that contains the event data. </param>

        protected override void OnPreInit(EventArgs e)
        {
            // The setting may be empty, a plain path, or start with the token "~masterurl", which
            // is replaced by the site collection's master page gallery path.
            var customMasterPath = ConfigurationManager.AppSettings["jalteren:CustomMasterPage"];
            base.OnPreInit(e);
            if (string.IsNullOrEmpty(customMasterPath))
            {
                customMasterPath = GetDefaultMatsterPage();
            }
            else if (customMasterPath.StartsWith("~masterurl"))
            {
                // TrimEnd avoids a double slash. For example, "/sites/hr/" gives
                // "/sites/hr/_catalogs/masterpage", so "~masterurl/custom.master" becomes
                // "/sites/hr/_catalogs/masterpage/custom.master". A root site "/" gives
                // "/_catalogs/masterpage".
                var catalogPath = SPContext.Current.Site.ServerRelativeUrl.TrimEnd('/') + "/_catalogs/masterpage";
                customMasterPath = customMasterPath.Replace("~masterurl", catalogPath);
            }
            // ASP.NET only accepts MasterPageFile during PreInit, which is why this assignment
            // lives in OnPreInit.
            Page.MasterPageFile = customMasterPath;
        }

        /// <summary>   Gets a default matster page. </summary>
        ///
        /// <returns>   The default matster page. </returns>

        private string GetDefaultMatsterPage()
        {
            // SharePoint assembly major version 14 (SharePoint 2010) gets the v4 layout master.
            // Every other version falls through to the _layouts/15 path.
            if (typeof(SPWebApplication).Assembly.GetName().Version.Major == 14)
                return "~/_layouts/simplev4.master";
            return "~/_layouts/15/errorv15.master";
        }

        /// <summary>   Query if 'formsSignInControl' is login control in valid state. </summary>
        ///
        /// <param name="formsSignInControl">   The forms sign in control. </param>
        ///
        /// <returns>   True if login control in valid state, false if not. </returns>

        protected virtual bool IsLoginControlInValidState(System.Web.UI.WebControls.Login formsSignInControl)
        {
            if (formsSignInControl == null)
                throw new ArgumentNullException("formsSignInControl");

            // Rejects a null, empty or whitespace-only user name and a null password. An empty
            // password string passes, so it still reaches the membership provider.
            if (string.IsNullOrEmpty(formsSignInControl.UserName) || string.IsNullOrEmpty(formsSignInControl.UserName.Trim()) || formsSignInControl.Password == null)
            {
                // When both checks fail, the user-name message is the one logged.
                Globals.LogULS.WriteInformation(string.IsNullOrWhiteSpace(formsSignInControl.UserName) ? "Username is null, empty or entirely whitespaces." : "Password is null.");
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>   Gets the security token. </summary>
        ///
        /// <exception cref="ArgumentNullException">    Thrown when formsSignInControl is null. </exception>
        /// <exception cref="InvalidOperationException">    Thrown when the requested operation is invalid. </exception>
        ///
        /// <param name="formsSignInControl">   The forms sign in control. </param>
        ///
        /// <returns>   The security token. </returns>

        protected virtual SecurityToken GetSecurityToken(System.Web.UI.WebControls.Login formsSignInControl)
        {
            if (formsSignInControl == null)
                throw new ArgumentNullException("formsSignInControl");

            var site = SPContext.Current.Site;
            // Authentication settings of the zone this request came in on, which decide whether
            // this page may issue forms claims tokens.
            var iisSettings = site.WebApplication.GetIisSettingsWithFallback(site.Zone);
            // Throws instead of returning null, so callers that only check for a null token do not
            // handle this case.
            if (!iisSettings.UseClaimsAuthentication || !iisSettings.UseFormsClaimsAuthenticationProvider)
            {
                Globals.LogULS.WriteError(string.Format("Loaded the FormsSignInPage from request '{0}' but we are not in a context where claims forms sign is is enabled.", SPAlternateUrl.ContextUri));
                throw new InvalidOperationException();
            }

            SecurityToken token = null;
            string message;
            // Invalid input gives a null token and sets no FailureText here.
            if (!IsLoginControlInValidState(formsSignInControl))
            {
                Globals.LogULS.WriteInformation(string.Format("Cancelling sign-in for request '{0}'.", SPAlternateUrl.ContextUri));
                token = null;
            }
            else
            {
                // Audience URI that the issued token applies to.
                var signInUri = AppliesTo;
                var provider = iisSettings.FormsClaimsAuthenticationProvider;
                // The same text is reused in the request, success and failure log lines. For
                // example, with RememberMe unset it starts "non-persistent security token for user
                // 'user1' ...".
                message = string.Format(CultureInfo.InvariantCulture, "{0}persistent security token for user '{1}' with membership provider '{2}' and role provider '{3}' which applies to '{4}' for request '{5}'.",
                    formsSignInControl.RememberMeSet ? string.Empty : "non-", formsSignInControl.UserName, provider.MembershipProvider, provider.RoleProvider, signInUri, SPAlternateUrl.ContextUri);
                Globals.LogULS.WriteInformation("Requesting a " + message);
                // The LoginType setting chooses how the typed text is matched. "login" is the
                // default when unset, and the other choices are "email" and "loginoremail". The
                // value is lower-cased and trimmed, so " Email " counts as "email". Any other
                // value fails with the JALTERENLoginValueWrong message.
                var loginType = ConfigurationManager.AppSettings["jalteren:LoginType"];
                var membershipProvider = Membership.Providers[provider.MembershipProvider];
                string username = formsSignInControl.UserName;
                string login = "";
                // login stays empty and allowContinue stays false unless exactly one account is
                // resolved. Every other branch sets FailureText instead.
                bool allowContinue = false;
                if (string.IsNullOrEmpty(loginType))
                {
                    loginType = "login";
                }
                else
                {
                    loginType = loginType.ToLower().Trim();
                }
                if (loginType == "login")
                {
                    // The second argument, false, asks for the user without marking them as
                    // online.
                    if (membershipProvider.GetUser(username, false) == null)
                    {
                        formsSignInControl.FailureText = string.Format(Utils.Resources.GetLocalizedString("UserForKeyNotFound", Language), username);
                    }
                    else
                    {
                        login = username;
                        allowContinue = true;
                    }
                }
                else if (loginType == "email")
                {
                    int _ = 0;
                    // A page size of 2 is enough to tell none, one and several matches apart
                    // without fetching them all. users.Count therefore never exceeds 2, and the
                    // total-records output is ignored.
                    var users = membershipProvider.FindUsersByEmail(username, 0, 2, out _);
                    if (users.Count == 0)
                    {
                        formsSignInControl.FailureText = string.Format(Utils.Resources.GetLocalizedString("UserEmailForKeyNotFound", Language), username);
                    }
                    else if (users.Count > 1)
                    {
                        formsSignInControl.FailureText = string.Format(Utils.Resources.GetLocalizedString("UserEmailForKeyMultipte", Language), username);
                    }
                    else
                    {
                        // Exactly one match is present here, so Single cannot throw.
                        login = users.OfType<MembershipUser>().Single().UserName;
                        allowContinue = true;
                    }
                }
                else if (loginType == "loginoremail")
                {
                    int _;
                    // Both lookups run so the branches below can tell when the text is one
                    // account's login and another account's email.
                    var loginUser = membershipProvider.GetUser(username, false);
                    var users = membershipProvider.FindUsersByEmail(username, 0, 2, out _);
                    var foundLogin = loginUser != null;
                    var foundEmail = users.Count > 0;

                    if (!foundLogin && !foundEmail)
                    {
                        formsSignInControl.FailureText = string.Format(Utils.Resources.GetLocalizedString("UserLoginOrEmailForKeyNotFound", Language), username);
                    }
                    else if (foundLogin && !foundEmail)
                    {
                        login = username;
                        allowContinue = true;
                    }
                    else if (!foundLogin && foundEmail)
                    {
                        if (users.Count > 1)
                        {
                            formsSignInControl.FailureText = string.Format(Utils.Resources.GetLocalizedString("UserEmailForKeyMultipte", Language), username);
                        }
                        else
                        {
                            login = users.OfType<MembershipUser>().Single().UserName;
                            allowContinue = true;
                        }
                    }
                    else if (foundLogin && foundEmail)
                    {
                        // Several accounts share this email, so the text is ambiguous even though
                        // it is also a login.
                        if (users.Count > 1)
                        {
                            formsSignInControl.FailureText = string.Format(Utils.Resources.GetLocalizedString("UserEmailForKeyMultipte", Language), username);
                        }
                        else
                        {
                            var emailLogin = users.OfType<MembershipUser>().Single().UserName;
                            // If the matching account's login equals its own email, sign-in
                            // proceeds. If the text is account A's login but account B's email, it
                            // is refused as ambiguous.
                            if (emailLogin == username)
                            {
                                login = username;
                                allowContinue = true;
                            }
                            else
                            {
                                formsSignInControl.FailureText = string.Format(Utils.Resources.GetLocalizedString("UserLoginOrEmailForKeyMultiple", Language), username);
                            }
                        }
                    }
                }
                else
                {
                    formsSignInControl.FailureText = string.Format(Utils.Resources.GetLocalizedString("JALTERENLoginValueWrong", Language), loginType);
                }
                if (allowContinue)
                {
                    try
                    {
                        // The password is checked by the provider inside this call. The resolved
                        // login, not the typed text, is sent.
                        token = SPSecurityContext.SecurityTokenForFormsAuthentication(signInUri, provider.MembershipProvider, provider.RoleProvider, login, formsSignInControl.Password);
                        Globals.LogULS.WriteInformation("Successfully got a " + message);
                        if (token == null)
                        {
                            formsSignInControl.FailureText = Utils.Resources.GetLocalizedString("ServerCanntSignInYou", Language);
                        }
                        else
                        {
                            // Writing back the resolved login means later code, such as
                            // state.Login in AuthenticateEventHandler, sees the account name even
                            // when an email was typed.
                            formsSignInControl.UserName = login;
                        }
                    }
                    catch (System.ServiceModel.FaultException ex)
                    {
                        formsSignInControl.FailureText = Utils.Resources.GetLocalizedString("ServerCanntSignInYou", Language);
                        Globals.LogULS.WriteInformation("Failed to get a " + message + " Exception: '" + ex.Message + "'");
                    }
                    catch (Exception ex)
                    {
                        formsSignInControl.FailureText = ex.Message;
                        Globals.LogULS.WriteInformation("Failed to get a " + message + " Exception: '" + ex.Message + "'");
                    }
                }
            }
            return token;
        }

        /// <summary>   Authenticate event handler. </summary>
        ///
        /// <param name="sender">           Source of the event. </param>
        /// <param name="formAuthenticateEventArgs">   Event information for the authenticate event. </param>

        protected void AuthenticateEventHandler(object sender, EventArgs formAuthenticateEventArgs)
        {
            bool result = false;

            // Times and traces this block under the given name in SharePoint's monitoring. The
            // finally block disposes it on every path, including the early return.
            SPMonitoredScope childScope = new SPMonitoredScope("FormsSignInPage.AuthenticateEventHandler: Retreive security token and establish session.");
            try
            {
                Context.Request.Cookies.Get("TMP_TOKEN");
                // sender is the Login control that raised Authenticate.
                var login = sender as System.Web.UI.WebControls.Login;
                if (login == null)
                {
                    throw new System.ArgumentException(null, "sender");
                }
                // Captured before GetSecurityToken may replace UserName with the resolved login,
                // so the remember cookie keeps what the user typed, for example an email.
                var username = login.UserName;
                SecurityToken token = GetSecurityToken(login);
                // No token means the input was invalid or FailureText is already set. Returning
                // leaves the login form in place.
                if (token == null)
                {
                    Globals.LogULS.WriteInformation("Security token generated");
                    return;
                }
                var lt = Settings.AppSettings.Restore().GlobalSettings.RememberLogin;
                var hideRememberLogin = lt.Hide;
                var rememberLogin = lt.Enabled;
                // When the checkbox is hidden, remembering counts as opted in. Otherwise the
                // "rememberLogin" checkbox inside the Login template must be checked.
                var rememberLoginChecked = hideRememberLogin ? true : ((login.FindControl("rememberLogin") as System.Web.UI.WebControls.CheckBox)?.Checked == true);
                if (rememberLogin && rememberLoginChecked)
                {
                    // DaysCount below 1 is raised to 1, so a setting of 0 still keeps the name for
                    // one day.
                    var daysCount = Math.Max(1, lt.DaysCount);
                    // Drops any same-named cookie already queued on this response before the new
                    // one is added. Path limits the cookie to the forms page.
                    HttpContext.Current.Response.Cookies.Remove("jalteren_last_username");
                    HttpContext.Current.Response.SetCookie(new HttpCookie("jalteren_last_username")
                    {
                        Value = username,
                        Expires = DateTime.Now.AddDays(daysCount),
                        Path = "/_forms/default.aspx"
                    });
                }
                else
                {
                    HttpContext.Current.Response.Cookies.Remove("jalteren_last_username");
                    // An empty value that expires at DateTime.MinValue makes the browser discard
                    // any stored name.
                    HttpContext.Current.Response.SetCookie(new HttpCookie("jalteren_last_username")
                    {
                        Value = null,
                        Expires = DateTime.MinValue,
                        Path = "/_forms/default.aspx"
                    });
                }

                var state = HarePoint.MFA.Model.State.Get();
                if (state == null)
                {
                    // No stored state yet, so a new UserData is filled here and passed straight to
                    // RenderControls.
                    state = new Settings.UserData();
                }
                // Hides the Login control so the MFA stage panels take over in this response.
                login.Visible = false;
                var globalSettings = SettingsManager.GetGlobalSettings();
                var smsSettings = globalSettings.SMSSettings;
                // Missing SMS or email settings fall back to 150 seconds. Otherwise, for example,
                // a 5-minute UpdateInterval gives 300.
                var updateSMSInterval = smsSettings == null ? 150 : (int)smsSettings.UpdateInterval.TotalSeconds;
                var emailSMSsettings = globalSettings.EmailSettings;
                var updateEmailInterval = emailSMSsettings == null ? 150 : (int)emailSMSsettings.UpdateInterval.TotalSeconds;
                state.Login = login.UserName;
                state.Password = login.Password;
                state.RememberMe = login.RememberMeSet;
                state.AccountName = SecurityTokenUtils.GetAccountName(token as GenericXmlSecurityToken);
                // Three separate secret keys are made for each sign-in: one for authenticator apps
                // and two using the SMS and email intervals.
                state.TotpSecretKey = TOTP.ForAuthApp().getPrivateKey();
                state.OtpSecretKey = TOTP.WithCustomInterval(updateSMSInterval).getPrivateKey();
                state.EmailSecretKey = TOTP.WithCustomInterval(updateEmailInterval).getPrivateKey();
                state.Token = token;

                // Uses NoCookie, as GetPageMode also does for states that are not yet approved,
                // before the user's settings are read.
                this.EstablishSessionWithLoginPass(state.Login, state.Password, SPSessionTokenWriteType.NoCookie, false);
                var site = SPContext.Current.Site;
                var userSettings = SettingsManager.Get(site, state.AccountName);
                var activeZones = GetActiveUrlZones(site);
                // MFA is skipped when the user's settings are disabled, or when zones are
                // configured and the current zone is not among them. Since && binds tighter than
                // ||, an empty zone list means every zone requires MFA for enabled users.
                if (!userSettings.Enabled || activeZones.Any() && !activeZones.Contains(site.Zone))
                {
                    Globals.LogULS.WriteInformation("Login without MFA flow.");
                    state.Approved = true;
                }
                // Rendering from this local state lets an approved state reach the "approve" case
                // and LogSignInSuccess in this same request.
                RenderControls(state);
            }
            finally
            {
                if (!result)
                {
                    this.LogSignInFailure();
                }
                childScope.Dispose();
            }
        }

        /// <summary>   Gets the active URL zones. </summary>
        ///
        /// <param name="site"> The site. </param>
        ///
        /// <returns>   The active URL zones. </returns>

        private IEnumerable<SPUrlZone> GetActiveUrlZones(SPSite site)
        {
            // Filled inside the elevated delegate and returned afterwards. A missing farm property
            // leaves it empty, which AuthenticateEventHandler treats as "all zones".
            List<SPUrlZone> zones = new List<SPUrlZone>();
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                // One key per web application: the prefix followed by the application id as 32 hex
                // digits without dashes.
                string key = "jalteren:Zone:" + site.WebApplication.Id.ToString("N");
                var farm = SPFarm.Local;
                if (farm.Properties.ContainsKey(key))
                {
                    var zonesString = farm.Properties[key].ToString();

                    // For example, "Default, Intranet,,Bogus" gives "Default" and "Intranet". The
                    // empty entry is dropped, and "Bogus" is skipped when TryParse rejects it.
                    var zonesStrings = zonesString.Split(',')
                                                  .Select(z => z.Trim())
                                                  .Where(z => !string.IsNullOrEmpty(z));

                    foreach (var zoneString in zonesStrings)
                    {
                        SPUrlZone zone;
                        if (zoneString.TryParse<SPUrlZone>(out zone))
                        {
                            zones.Add(zone);
                        }
                    }
                }
            });
            return zones;
        }

        /// <summary>   Logs the sign in failure. </summary>

        protected virtual void LogSignInFailure()
        {
        }

        /// <summary>   Raises the initialize event. </summary>
        ///
        /// <param name="eventArgs">    Event information to send to registered event handlers. </param>
        protected override void OnInit(EventArgs eventArgs)
        {
            try
            {
                // Makes sure a state exists before any handler reads it. Any exception from this
                // or from the culture setup is caught and ignored, so page initialization goes on.
                if (HarePoint.MFA.Model.State.Get() == null)
                {
                    HarePoint.MFA.Model.State.Set(new Settings.UserData());
                }

                SetThreadCultureFromRequestedWeb();
            }
            catch (Exception)
            {
            }
        }

        private string GetPageMode(HarePoint.MFA.Settings.UserData state)
        {
            // No state or no Login means no credentials have been accepted yet, so the login form
            // is shown.
            if (state == null || state.Login == null)
                return "login";
            if (!state.Approved)
            {
                // Sets up the session again on each request for an unapproved state before reading
                // that account's settings.
                EstablishSessionWithLoginPass(state.Login, state.Password, SPSessionTokenWriteType.NoCookie, false);
                var site = SPContext.Current.Site;
                var userSettings = SettingsManager.Get(site, state.AccountName);
                // NeedUpdate sends the user to the enable stage. Otherwise an existing method is
                // verified.
                if (userSettings.NeedUpdate)
                {
                    Globals.LogULS.WriteInformation("MFA flow. Enable Stage.");
                    return "enable";
                }
                Globals.LogULS.WriteInformation("MFA flow. Verify Stage.");
                return "verify";
            }
            Globals.LogULS.WriteInformation("MFA flow. Approve Stage.");
            return "approve";
        }

        /// <summary>   Activates the panel. </summary>
        ///
        /// <param name="panel">    The panel. </param>
        private void ActivatePanel(Panel panel)
        {
            panel.Visible = true;
        }

        /// <summary>   Logging in event handler. </summary>
        ///
        /// <exception cref="ArgumentException">    Thrown when one or more arguments have unsupported or
        ///                                         illegal values. </exception>
        ///
        /// <param name="sender">   Source of the event. </param>
        /// <param name="e">        Cancel event information. </param>
        private void LoggingInEventHandler(object sender, LoginCancelEventArgs e)
        {
            var login = sender as System.Web.UI.WebControls.Login;

            if (login == null)
            {
                throw new System.ArgumentException(null, "sender");
            }
            // Trimming here runs before Authenticate, so the validity check and the membership
            // lookups all see the trimmed name.
            login.UserName = login.UserName.Trim();
            // Names longer than 249 characters, or empty after trimming, cancel the login, so
            // Authenticate is not raised.
            if (login.UserName.Length > 249)
            {
                e.Cancel = true;
                return;
            }
            if (string.IsNullOrEmpty(login.UserName))
            {
                e.Cancel = true;
                return;
            }
        }

        /// <summary>   Deactivates the panel. </summary>
        ///
        /// <param name="panel">    The panel. </param>

        private void DeactivatePanel(Panel panel)
        {
            panel.Visible = false;
        }

        /// <summary>   Searches for the first control global recursive. </summary>
        ///
        /// <param name="rootControl">  The root control. </param>
        /// <param name="controlID">        Identifier for the control. </param>
        ///
        /// <returns>   The found control recursive. </returns>
        ///
        private Control FindControlRecursive(Control rootControl, string controlID)
        {
            // Depth-first search that checks the root itself first and returns the first match in
            // pre-order, or null if there is none.
            if (rootControl.ID == controlID)
            {
                return rootControl;
            }
            foreach (Control control in rootControl.Controls)
            {
                Control control2 = this.FindControlRecursive(control, controlID);
                if (control2 != null)
                {
                    return control2;
                }
            }
            return null;
        }

        /// <summary>   Converts the timespan to display format. </summary>
        ///
        /// <param name="ts">   The ts. </param>
        ///
        /// <returns>   Converted timespan to display format. </returns>
        ///
        private string ConvertTimeSpanToDisplayFormat(TimeSpan ts)
        {
            // Under 2 hours, including a zero lifetime, gives the "OneHour" text. From 2 hours to
            // under 2 days shows rounded hours, for example 36 hours gives "36". From 2 days on
            // shows rounded days, for example 90 hours is 3.75 days and gives "4".
            if (ts.TotalDays < 2.0)
            {
                if (ts.TotalHours < 2.0)
                {
                    return Resources.GetLocalizedString("OneHour", Language);
                }
                else
                {
                    return string.Format(Resources.GetLocalizedString("ManyHoursPattern", Language), ts.TotalHours.ToString("F0"));
                }
            }
            else
            {
                return string.Format(Resources.GetLocalizedString("ManyDaysPattern", Language), ts.TotalDays.ToString("F0"));
            }
        }

        /// <summary>   Searches for the first metaie control. </summary>
        ///
        /// <param name="controls"> The controls. </param>
        ///
        /// <returns>   The found metaie control. </returns>
        ///
        private Control FindMetaIEControl(ControlCollection controls)
        {
            try
            {
                // Depth-first search for the IE version meta tag. Any exception during the walk is
                // ignored and gives null.
                foreach (Control control in controls)
                {
                    if (control is IEVersionMetaTag)
                    {
                        return control;
                    }

                    var control2 = this.FindMetaIEControl(control.Controls);  // recursively process child controls
                    if (control2 != null)
                        return control2;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>   Searches for the first control global. </summary>
        ///
        /// <param name="id">   The identifier. </param>
        ///
        /// <returns>   The found control global. </returns>
        ///
        public new Control FindControlGlobal(string id)
        {
            // Looks directly in the master page first, then inside its "PlaceHolderMain" content
            // placeholder, and throws when neither has the control.
            Control control = Master.FindControl(id);
            if (control == null)
            {
                control = Master.FindControl("PlaceHolderMain").FindControl(id);
            }
            if (control == null)
            {
                throw new Exception("Control " + id + " not found.");
            }
            return control;
        }

        /// <summary>   Initialise page. </summary>
        ///
        /// <exception cref="ArgumentException">    Thrown when one or more arguments have unsupported or
        ///                                         illegal values. </exception>
        /// <exception cref="Exception">            Thrown when an exception error condition occurs. </exception>
        ///
        /// <param name="e">    Event information to send to registered event handlers. </param>
        protected override void OnLoad(EventArgs e)
        {
            // Makes the master page's IE meta tag request "IE=Edge" when that tag is present.
            var control = this.FindMetaIEControl(this.Controls) as IEVersionMetaTag;
            if (control != null)
            {
                control.VersionName = "IE=Edge";
            }
            try
            {
                base.OnLoad(e);
                // Pre-filling only happens on the first request, because on postbacks the controls
                // keep the values the user posted.
                if (!this.Page.IsPostBack)
                {
                    var lt = Settings.AppSettings.Restore().GlobalSettings.RememberLogin;
                    var rememberLogin = lt.Enabled;
                    var hideRememberLogin = lt.Hide;
                    var cookie = HttpContext.Current.Request.Cookies.Get("jalteren_last_username");
                    if (rememberLogin)
                    {
                        // A remembered name is put into the user field, the checkbox is ticked and
                        // focus moves to the password box.
                        if (cookie != null && !string.IsNullOrEmpty(cookie.Value))
                        {
                            signInControl.UserName = cookie.Value;
                            (signInControl.FindControl("rememberLogin") as CheckBox).Checked = true;
                            signInControl.FindControl("password").Focus();
                        }
                        if (!hideRememberLogin)
                        {
                            // With DaysCount 30, the label shows RememberLoginTextPattern filled
                            // with ManyDaysPattern filled with 30.
                            var daysCount = Math.Max(1, lt.DaysCount);
                            (signInControl.FindControl("rememberLoginText") as Label).Text = string.Format(Utils.Resources.GetLocalizedString("RememberLoginTextPattern", Language), string.Format(Utils.Resources.GetLocalizedString("ManyDaysPattern", Language), daysCount));
                            (signInControl.FindControl("remeberLoginPanel") as Panel).Visible = true;
                        }
                    }
                    else
                    {
                        (this.signInControl as System.Web.UI.WebControls.Login).Focus();
                    }
                }
                (this.signInControl as System.Web.UI.WebControls.Login).LoggingIn += new LoginCancelEventHandler(this.LoggingInEventHandler);
                // These defaults only remain if the elevated delegate does not assign them. The
                // token service manager is read with elevated privileges.
                TimeSpan cookieLifetime = TimeSpan.FromSeconds(0.0);
                bool useSessionCookie = false;
                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    SPSecurityTokenServiceManager local = SPSecurityTokenServiceManager.Local;
                    cookieLifetime = local.CookieLifetime;
                    useSessionCookie = local.UseSessionCookies;
                });
                (FindControlRecursive(this, "rememberMePanel") as Panel).Visible = !useSessionCookie;
                (FindControlRecursive(this, "rememberMeText") as Label).Text = string.Format(Utils.Resources.GetLocalizedString("RememberMeTextPattern", Language), this.ConvertTimeSpanToDisplayFormat(cookieLifetime));
                // A non-empty licensing message makes the licensing panel visible.
                var message = FillLicensingControls();
                var licensingPanel = FindControlGlobal("licensingPanel");
                var licensingStatusLabel = FindControlGlobal("licensingStatus") as Label;
                if (!string.IsNullOrEmpty(message))
                {
                    licensingPanel.Visible = true;
                    licensingStatusLabel.Text = message;
                }

                // Wired on every request, postbacks included, because event handlers are not kept
                // between requests and must be attached before the Login control raises
                // Authenticate.
                var signIn = FindControlGlobal("signInControl") as System.Web.UI.WebControls.Login;
                signIn.Authenticate += new AuthenticateEventHandler(this.AuthenticateEventHandler);
                // Renders from the stored state. On a sign-in postback, AuthenticateEventHandler
                // later renders again with the updated state.
                RenderControls();

                //Disable rememberMe checkbox if session cookie used
                var rememberMeCheckbox = signIn.FindControl("RememberMe") as CheckBox;
                // With session cookies there is no persistent sign-in, so the RememberMe option is
                // hidden like rememberMePanel above.
                if (useSessionCookie && rememberMeCheckbox != null)
                {
                    rememberMeCheckbox.Enabled = false;
                    rememberMeCheckbox.Visible = false;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private string FillLicensingControls()
        {
            var globalSettings = Settings.AppSettings.Restore();

            var licensingStatus = String.Empty;

            // A message is shown when the license is not Licensed, is of type None, or is a Trial.
            // An expired trial gets "TrialExpired" only when not Licensed, and every other case
            // gets the days-left pattern. A full non-trial license returns an empty string.
            if (!globalSettings.LicenseInfo.Licensed || globalSettings.LicenseInfo.Type == LicenseType.None ||
                globalSettings.LicenseInfo.Type == LicenseType.Trial)
            {
                if (!globalSettings.LicenseInfo.Licensed && globalSettings.LicenseInfo.TrialIsExpired)
                    licensingStatus = Utils.Resources.GetLocalizedString("TrialExpired", Language);
                else
                    licensingStatus = string.Format(Utils.Resources.GetLocalizedString("TrialDaysLeft", Language),
                    globalSettings.LicenseInfo.TrialDaysLeft);
            }

            return licensingStatus;
        }

        /// <summary>   Renders the controls. </summary>
        ///
        private void RenderControls()
        {
            // Parameterless form used on load: it reads the currently stored state.
            var state = HarePoint.MFA.Model.State.Get();
            RenderControls(state);
        }

        private void RenderControls(HarePoint.MFA.Settings.UserData state)
        {
            // FindControlGlobal throws if any of these panels is missing.
            var loginControlPanel = FindControlGlobal("loginControlPanel") as Panel;
            var enableControlPanel = FindControlGlobal("enableControlPanel") as Panel;
            var verifyControlPanel = FindControlGlobal("verifyControlPanel") as Panel;

            // All three panels are hidden first, so at most one is shown. The "approve" mode shows
            // none and logs the successful sign-in.
            DeactivatePanel(loginControlPanel);
            DeactivatePanel(enableControlPanel);
            DeactivatePanel(verifyControlPanel);

            var pageMode = GetPageMode(state);
            switch (pageMode)
            {
                case "login":
                    ActivatePanel(loginControlPanel);
                    break;
                case "enable":
                    ActivatePanel(enableControlPanel);
                    break;
                case "verify":
                    ActivatePanel(verifyControlPanel);
                    break;
                case "approve":
                    this.LogSignInSuccess();
                    break;
            }
        }
    }
}
