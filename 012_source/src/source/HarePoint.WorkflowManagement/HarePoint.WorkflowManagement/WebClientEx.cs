using System;
using System.Net;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// A web client that sends the given cookies (e.g. the site's authentication cookies) with its requests.
    /// </summary>
    public class WebClientEx : WebClient
    {
        private readonly CookieContainer _cookies;

        /// <summary>
        /// Initializes a new instance of the <see cref="WebClientEx"/> class.
        /// </summary>
        /// <param name="cookies">The cookies to send.</param>
        public WebClientEx(CookieContainer cookies)
        {
            _cookies = cookies;
        }

        /// <inheritdoc />
        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            var httpRequest = request as HttpWebRequest;
            if (httpRequest != null)
            {
                httpRequest.CookieContainer = _cookies;
            }

            return request;
        }
    }
}
