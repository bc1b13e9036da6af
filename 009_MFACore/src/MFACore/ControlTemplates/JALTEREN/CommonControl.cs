namespace HarePoint.MFA.ControlTemplates.JALTEREN
{
    using HarePoint.MFA.Model;
    using HarePoint.MFA.Settings;
    using HarePoint.MFA.Utils;
    using System.Security;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System;
    using System.Globalization;
    using HarePoint.MFA.Layouts.JALTEREN;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;

    public class CommonControl : UserControl
    {
        private const string SentCodeTimeKey = "jalteren:sent";
        private const string WrongCodesKey = "jalteren:wrong";
        private const int MaxWrongCodes = 5;

        protected uint Language
        {
            get { return (uint)CultureInfo.CurrentUICulture.LCID; }
        }

        /// <summary>
        /// Sends the code of the session's SMS or e-mail key, once in the code's interval; the message to show.
        /// </summary>
        protected string SendCode(bool sms, string to)
        {
            var state = State.Get();
            var settings = SettingsManager.GetGlobalSettings();
            var email = settings.EmailSettings;
            var prefix = sms ? "SMSCode" : "EmailCode";
            var sent = Session[SentCodeTimeKey] as CachedSentCodeTime ?? new CachedSentCodeTime();
            var last = sms ? sent.PhoneCode : sent.EmailCode;
            if (DateTime.UtcNow < last + Interval(sms, settings))
            {
                return string.Format(Resources.GetLocalizedString(prefix + "AlreadySentIn", Language), last.ToLocalTime().ToLongTimeString());
            }

            var code = SessionCode(sms, settings).ComputeCode();
            try
            {
                var accepted = sms
                    ? new SmsSender(Language).SendSMS(to, code, settings.SMSSettings)
                    : SPUtility.SendEmail(SPContext.Current.Web, email.IsBodyHtml, !email.IsBodyHtml, to, email.Subject, (email.IsBodyHtml ? email.BodyHtmlPattern : email.BodyTextPattern).Replace("%code%", code));
                if (!accepted)
                {
                    return Resources.GetLocalizedString(prefix + "SendProviderError", Language);
                }
            }
            catch (Exception ex)
            {
                return string.Format(Resources.GetLocalizedString(prefix + "SendErrorPattern", Language), ex.Message);
            }

            if (sms)
            {
                sent.PhoneCode = DateTime.UtcNow;
                state.PhoneNumber = to;
            }
            else
            {
                sent.EmailCode = DateTime.UtcNow;
                state.Email = to;
            }

            Session[SentCodeTimeKey] = sent;
            return Resources.GetLocalizedString(prefix + "Sent", Language);
        }

        /// <summary>
        /// Whether the code is the one sent from the session's SMS or e-mail key.
        /// </summary>
        protected bool IsSentCode(bool sms, string code)
        {
            return SessionCode(sms, SettingsManager.GetGlobalSettings()).VerifyCode(code);
        }

        /// <summary>
        /// A right code passes the second factor: what the stage keeps is stored and the page goes on to its approve
        /// stage. A wrong one is shown as such; after too many the sign-in starts again, with new keys.
        /// </summary>
        protected void Pass(bool right, Label message, Action store)
        {
            if (!right)
            {
                var wrong = (Session[WrongCodesKey] as int? ?? 0) + 1;
                if (wrong >= MaxWrongCodes)
                {
                    Session.Remove(WrongCodesKey);
                    State.Set(new UserData());
                    Response.Redirect(Request.RawUrl);
                    return;
                }

                Session[WrongCodesKey] = wrong;
                message.Text = Resources.GetLocalizedString("CodeIsWrong", Language);
                return;
            }

            Session.Remove(WrongCodesKey);
            store();
            State.Get().Approved = true;
            Response.Redirect(Request.RawUrl);
        }

        /// <summary>The session's SMS or e-mail key, with that factor's code interval.</summary>
        private static TOTP SessionCode(bool sms, GlobalSettings settings)
        {
            var state = State.Get();
            return TOTP.WithCustomInterval((int)Interval(sms, settings).TotalSeconds, sms ? state.OtpSecretKey : state.EmailSecretKey);
        }

        private static TimeSpan Interval(bool sms, GlobalSettings settings)
        {
            return sms ? settings.SMSSettings.UpdateInterval : settings.EmailSettings.UpdateInterval;
        }
    }
}
