using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using HarePoint.MFA.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HarePoint.MFA.Utils
{
    /// <summary>
    /// Sends a code by SMS through the configured provider's HTTP API. The providers' addresses are their public ones;
    /// the appSetting jalteren:SmsApiBaseAddress (scheme, host and port) replaces them all, for a gateway of one's own.
    /// </summary>
    public class SmsSender
    {
        private readonly uint language;

        public SmsSender(uint lcid)
        {
            language = lcid;
        }

        /// <summary>
        /// Sends the message pattern with the code; true when the provider accepts it. A refusal is an exception with the provider's answer.
        /// </summary>
        public bool SendSMS(string number, string code, SMSSettings settings)
        {
            string message = settings.MessagePattern.Replace("%code%", code);
            int timeout = Math.Max(3, settings.SendTimeout) * 1000;
            SMSProviderSettings account;
            switch (settings.Provider)
            {
                case SMSProvider.Twilio:
                    account = settings.TwillioSettings;
                    return Send("https://api.twilio.com/2010-04-01/Accounts/" + Uri.EscapeDataString(account.ApiKey) + "/Messages.json", timeout,
                        "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(account.ApiKey + ":" + account.SecretKey)), null,
                        Form(new Dictionary<string, string> { { "To", number }, { "From", account.From }, { "Body", message } }), "application/x-www-form-urlencoded") != null;
                case SMSProvider.Sinch:
                    account = settings.SinchSettings;
                    return Send("https://sms.api.sinch.com/xms/v1/" + Uri.EscapeDataString(account.ApiKey) + "/batches", timeout, "Bearer " + account.SecretKey, null,
                        JsonConvert.SerializeObject(new { from = account.From, to = new[] { number }, body = message }), "application/json") != null;
                case SMSProvider.Nexmo:
                    account = settings.NexmoSettings;
                    string nexmo = Send("https://rest.nexmo.com/sms/json", timeout, null, null,
                        Form(new Dictionary<string, string> { { "api_key", account.ApiKey }, { "api_secret", account.SecretKey }, { "from", account.From }, { "to", number }, { "text", message } }), "application/x-www-form-urlencoded");
                    JToken nexmoMessage = JObject.Parse(nexmo)["messages"][0];
                    if ((string)nexmoMessage["status"] != "0")
                    {
                        throw new Exception(string.Format(Resources.GetLocalizedString("ServerReturnStatus", language), (string)nexmoMessage["status"], (string)nexmoMessage["error-text"]));
                    }

                    return true;
                case SMSProvider.aql:
                    account = settings.AqlSettings;
                    return Send("https://api.aql.com/v2/sms/send", timeout, null, new Dictionary<string, string> { { "x-auth-token", account.ApiKey } },
                        JsonConvert.SerializeObject(new { destinations = new[] { number }, originator = account.From, message = message }), "application/json") != null;
                case SMSProvider.SMSGlobal:
                    account = settings.SMSGlobalSettings;
                    return Send("https://api.smsglobal.com/v2/sms/", timeout, MacAuthorization(account, "POST", "/v2/sms/", "api.smsglobal.com", 443), null,
                        JsonConvert.SerializeObject(new { destination = number, message = message, origin = account.From }), "application/json") != null;
                case SMSProvider.SMSMKT:
                    account = settings.SMSMKTSettings;
                    return Send("https://portal-otp.smsmkt.com/api/send-message", timeout, null, new Dictionary<string, string> { { "api_key", account.ApiKey }, { "secret_key", account.SecretKey } },
                        JsonConvert.SerializeObject(new { message = message, phone = number, sender = account.From }), "application/json") != null;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Posts the body; the answer, or an exception with the HTTP status and the provider's answer.
        /// </summary>
        private string Send(string url, int timeout, string authorization, Dictionary<string, string> headers, string body, string contentType)
        {
            string baseAddress = ConfigurationManager.AppSettings["jalteren:SmsApiBaseAddress"];
            Uri address = new Uri(url);
            if (!string.IsNullOrEmpty(baseAddress))
            {
                address = new Uri(new Uri(baseAddress), address.PathAndQuery);
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
            request.Method = "POST";
            request.Timeout = timeout;
            request.ContentType = contentType;
            if (authorization != null)
            {
                request.Headers[HttpRequestHeader.Authorization] = authorization;
            }

            foreach (KeyValuePair<string, string> header in headers ?? new Dictionary<string, string>())
            {
                request.Headers[header.Key] = header.Value;
            }

            byte[] data = Encoding.UTF8.GetBytes(body);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                HttpWebResponse response = (HttpWebResponse)ex.Response;
                string answer = new StreamReader(response.GetResponseStream()).ReadToEnd();
                string known = new Dictionary<int, string> { { 400, "SMSGlobalInputValidationFailed" }, { 402, "SMSGlobalAccountOutOfCredits" }, { 403, "SMSGlobalUserNotAuthorized" } }
                    .Where(k => k.Key == (int)response.StatusCode && address.AbsolutePath.StartsWith("/v2/sms/")).Select(k => Resources.GetLocalizedString(k.Value, language)).FirstOrDefault();
                throw new Exception(known ?? string.Format(Resources.GetLocalizedString("ServerReturnErrorPattern", language), (int)response.StatusCode, answer));
            }
        }

        private static string Form(Dictionary<string, string> fields)
        {
            return string.Join("&", fields.Select(f => f.Key + "=" + HttpUtility.UrlEncode(f.Value)));
        }

        /// <summary>
        /// SMSGlobal's MAC authorization: an HMAC-SHA256 of the timestamp, nonce, method, path, host and port with the API secret.
        /// </summary>
        private static string MacAuthorization(SMSProviderSettings account, string method, string path, string host, int port)
        {
            string timestamp = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString(CultureInfo.InvariantCulture);
            string nonce = Guid.NewGuid().ToString("N");
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(account.SecretKey)))
            {
                string mac = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", timestamp, nonce, method, path, host, port.ToString(CultureInfo.InvariantCulture), string.Empty) + "\n")));
                return string.Format("MAC id=\"{0}\", ts=\"{1}\", nonce=\"{2}\", mac=\"{3}\"", account.ApiKey, timestamp, nonce, mac);
            }
        }
    }
}
