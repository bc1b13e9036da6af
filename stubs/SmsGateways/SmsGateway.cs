// Stand-in for the SMS providers' servers that HarePoint MFA's SmsSender calls (Twilio, Sinch, Nexmo, aql,
// SMSGlobal, SMSMKT): one HTTP server on loopback that answers each provider's send call in that provider's form,
// refuses a call without the provider's credentials, and records each message it takes (provider, to, from, text)
// as a line of its message file. Not the providers' code.
//   SmsGateways PORT FILE   serves on http://127.0.0.1:PORT/ until stopped.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace SmsGateways
{
    public class SmsGateway
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string file;

        public SmsGateway(int port, string file)
        {
            this.file = file;
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        public static int Main(string[] args)
        {
            SmsGateway gateway = new SmsGateway(int.Parse(args[0]), args[1]);
            gateway.listener.Start();
            Console.WriteLine("SMS gateways on http://127.0.0.1:{0}/, messages to {1} (Ctrl+C stops)", args[0], args[1]);
            while (true)
            {
                gateway.Answer(gateway.listener.GetContext());
            }
        }

        /// <summary>Serves in the background until the process ends.</summary>
        public void Start()
        {
            listener.Start();
            new System.Threading.Thread(() =>
            {
                while (true)
                {
                    Answer(listener.GetContext());
                }
            }) { IsBackground = true }.Start();
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            NameValueCollection form = HttpUtility.ParseQueryString(request.ContentType != null && request.ContentType.StartsWith("application/x-www-form-urlencoded") ? body : string.Empty);
            Dictionary<string, object> json = request.ContentType != null && request.ContentType.StartsWith("application/json") ? (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(body) : null;
            string path = request.Url.AbsolutePath;
            string authorization = request.Headers["Authorization"] ?? string.Empty;
            string[] message;
            string answer;
            int status = 200;
            if (path.StartsWith("/2010-04-01/Accounts/") && path.EndsWith("/Messages.json"))
            {
                message = new[] { "Twilio", form["To"], form["From"], form["Body"] };
                status = authorization.StartsWith("Basic ") ? 201 : 401;
                answer = status == 201 ? Json(new { sid = "SM" + Guid.NewGuid().ToString("N"), status = "queued", to = form["To"] }) : Json(new { code = 20003, message = "Authenticate" });
            }
            else if (path.StartsWith("/xms/v1/") && path.EndsWith("/batches"))
            {
                message = new[] { "Sinch", string.Join(",", ((object[])json["to"]).Cast<string>()), (string)json["from"], (string)json["body"] };
                status = authorization.StartsWith("Bearer ") ? 201 : 401;
                answer = status == 201 ? Json(new { id = Guid.NewGuid().ToString("N") }) : Json(new { code = "unauthorized", text = "Unauthorized" });
            }
            else if (path == "/sms/json")
            {
                // Nexmo answers 200 and tells a refusal by the message's status.
                bool known = !string.IsNullOrEmpty(form["api_key"]) && !string.IsNullOrEmpty(form["api_secret"]);
                message = known ? new[] { "Nexmo", form["to"], form["from"], form["text"] } : null;
                answer = known ? Json(new { messages = new[] { new { to = form["to"], status = "0" } } }) : "{\"messages\":[{\"status\":\"4\",\"error-text\":\"Bad Credentials\"}]}";
            }
            else if (path == "/v2/sms/send")
            {
                message = new[] { "aql", string.Join(",", ((object[])json["destinations"]).Cast<string>()), (string)json["originator"], (string)json["message"] };
                status = !string.IsNullOrEmpty(request.Headers["x-auth-token"]) ? 200 : 401;
                answer = Json(new { total_credits = status == 200 ? 1 : 0 });
            }
            else if (path == "/v2/sms/")
            {
                message = new[] { "SMSGlobal", (string)json["destination"], (string)json["origin"], (string)json["message"] };
                status = authorization.StartsWith("MAC ") ? 200 : 403;
                answer = Json(new { messages = new[] { new { destination = (string)json["destination"], status = "Processing" } } });
            }
            else if (path == "/api/send-message")
            {
                message = new[] { "SMSMKT", (string)json["phone"], (string)json["sender"], (string)json["message"] };
                status = !string.IsNullOrEmpty(request.Headers["api_key"]) ? 200 : 401;
                answer = Json(new { code = status == 200 ? "000" : "401", detail = status == 200 ? "OK" : "Unauthorized" });
            }
            else
            {
                message = null;
                status = 404;
                answer = Json(new { error = "Not found" });
            }

            if (message != null && status < 300)
            {
                lock (listener)
                {
                    File.AppendAllText(file, string.Join("\t", message.Select(m => (m ?? string.Empty).Replace('\t', ' ').Replace('\n', ' '))) + Environment.NewLine);
                }
            }

            byte[] data = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        private static string Json(object value)
        {
            return new JavaScriptSerializer().Serialize(value);
        }
    }
}
