// Part of the host example (stand-in for IIS): one HTTP request handed to ASP.NET, its response collected.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace SPHost
{
    /// <summary>
    /// A request for ASP.NET in this app domain that keeps the full virtual path and collects the response.
    /// </summary>
    internal class WorkerRequest : SimpleWorkerRequest
    {
        private readonly string method;
        private readonly Uri url;
        private readonly byte[] body;
        private readonly string path;
        private readonly string contentType;
        private readonly string cookie;
        private readonly ManualResetEvent ended = new ManualResetEvent(false);
        private readonly MemoryStream response = new MemoryStream();

        public WorkerRequest(string method, Uri url, byte[] body, string contentType, string cookie = null)
            : base(url.AbsolutePath.TrimStart('/'), url.Query.TrimStart('?'), TextWriter.Null)
        {
            this.method = method;
            this.url = url;
            // A subweb's WCF service is the web root's (/team/_vti_bin/x.svc/M is /_vti_bin/x.svc/M, which the service's
            // endpoint answers); the raw URL keeps the web whose context it runs in.
            path = url.AbsolutePath.IndexOf(".svc", StringComparison.OrdinalIgnoreCase) > 0 ? HostModule.WebRootPath(url, url.AbsolutePath) : url.AbsolutePath;
            this.body = body ?? new byte[0];
            this.contentType = contentType;
            this.cookie = cookie;
            if (url.AbsolutePath.IndexOf(".svc/", StringComparison.OrdinalIgnoreCase) >= 0 && method == "POST" && this.body.Length == 0)
            {
                // A service takes an empty post as no arguments (Mono's WCF channel would fail on it and end the process).
                this.body = Encoding.UTF8.GetBytes("{}");
                this.contentType = "application/json";
            }

            Status = 200;
            StatusDescription = "OK";
            Headers = new List<KeyValuePair<string, string>>();
        }

        public int Status { get; private set; }

        public string StatusDescription { get; private set; }

        public List<KeyValuePair<string, string>> Headers { get; private set; }

        public byte[] Body
        {
            get { return response.ToArray(); }
        }

        /// <summary>Runs the request through ASP.NET and waits for its end.</summary>
        public WorkerRequest Process()
        {
            HttpRuntime.ProcessRequest(this);
            ended.WaitOne();
            return this;
        }

        public override string GetHttpVerbName()
        {
            return method;
        }

        public override string GetUriPath()
        {
            return path;
        }

        /// <summary>The path up to a service's .svc or .asmx; the rest (/Operation) is the path info, as IIS splits it.</summary>
        public override string GetFilePath()
        {
            Match service = Regex.Match(path, @"\.(svc|asmx)/", RegexOptions.IgnoreCase);
            return service.Success ? path.Substring(0, service.Index + service.Length - 1) : path;
        }

        public override string GetPathInfo()
        {
            return path.Substring(GetFilePath().Length);
        }

        public override string GetRawUrl()
        {
            return url.PathAndQuery;
        }

        public override string GetServerName()
        {
            return url.Host;
        }

        public override int GetLocalPort()
        {
            return url.Port;
        }

        public override string GetRemoteAddress()
        {
            return "127.0.0.1";
        }

        public override string GetKnownRequestHeader(int index)
        {
            switch (index)
            {
                case HeaderContentType:
                    return contentType;
                case HeaderContentLength:
                    return body.Length.ToString();
                case HeaderCookie:
                    return cookie;
                case HeaderHost:
                    return url.Authority;
                case HeaderUserAgent:
                    return "Mozilla/5.0 (X11; Linux x86_64; rv:128.0) Gecko/20100101 Firefox/128.0";
                default:
                    return null;
            }
        }

        public override byte[] GetPreloadedEntityBody()
        {
            return body;
        }

        public override bool IsEntireEntityBodyIsPreloaded()
        {
            return true;
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            Status = statusCode;
            StatusDescription = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            Headers.Add(new KeyValuePair<string, string>(GetKnownResponseHeaderName(index), value));
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            Headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            response.Write(data, 0, length);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (FileStream file = File.OpenRead(filename))
            {
                file.Seek(offset, SeekOrigin.Begin);
                byte[] data = new byte[length];
                response.Write(data, 0, file.Read(data, 0, data.Length));
            }
        }

        public override void FlushResponse(bool finalFlush)
        {
        }

        public override void EndOfRequest()
        {
            ended.Set();
        }
    }
}
