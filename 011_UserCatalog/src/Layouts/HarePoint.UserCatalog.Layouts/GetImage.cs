/*
 * Serves a user's photo as an HTTP response, looked up by the "dn" query value with credentials
 * read from the root web's property bag. When "dn" is missing, or the lookup returns no bytes, it
 * sends the site's default person GIF instead, downloaded over HTTP by GetFileByUri. Every branch
 * writes the bytes and then ends the response.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;
using HarePoint.UserCatalog.OnlineStatus;
using Microsoft.SharePoint;

namespace HarePoint.UserCatalog.Layouts
{
    public class GetImage : IHttpHandler
    {
        /// <summary>
        /// Site-relative path, appended to the current site's URL before being requested over HTTP.
        /// </summary>
        private const string defaultPictureName = "/_layouts/images/person.gif";

        public bool IsReusable
        {
            get
            {
                // ASP.NET may reuse one instance across requests; the only field is this constant.
                return true;
            }
        }

        /// <summary>
        /// Enables processing of HTTP Web requests by a custom HttpHandler that implements the <see cref="T:System.Web.IHttpHandler"/> interface.
        /// </summary>
        /// <param name="context">An <see cref="T:System.Web.HttpContext"/> object that provides references to the intrinsic server objects (for example, Request, Response, Session, and Server) used to service HTTP requests.</param>
        public void ProcessRequest(HttpContext context)
        {
            string path = context.Request.QueryString["dn"];
            // A missing or empty "dn" skips the photo lookup and returns the default GIF.
            if (string.IsNullOrEmpty(path))
            {
                context.Response.ContentType = "image/gif";
                context.Response.BinaryWrite(GetFileByUri(SPContext.Current.Site.Url + defaultPictureName));
                context.Response.End();
                return;
            }

            SPWeb web = SPContext.Current.Site.RootWeb;
            // Property bag key made of a fixed identifier followed by "_AdminCredentials".
            string key = string.Format("{0}_AdminCredentials", "b6630ad8-4b25-4e37-a557-cf30c3e9209a");

            var credentials = new Credentials();
            // When the key is absent, an empty Credentials object is passed to the lookup instead.
            if (web.Properties.ContainsKey(key))
            {
                credentials = XmlSerilizeUtility.XmlStr2Obj<Credentials>(web.Properties[key]);
            }
            else
            {
                credentials = new Credentials();
            }

            byte[] photo = Helpers.GetADUserPhoto(path, credentials);

            // A null result and a zero-length result both fall back to the default GIF.
            if (photo == null)
            {
                context.Response.ContentType = "image/gif";
                context.Response.BinaryWrite(GetFileByUri(SPContext.Current.Site.Url + defaultPictureName));
                context.Response.End();
                return;
            }

            if (photo.Length == 0)
            {
                context.Response.ContentType = "image/gif";
                context.Response.BinaryWrite(GetFileByUri(SPContext.Current.Site.Url + defaultPictureName));
                context.Response.End();
                return;
            }

            // Photo bytes are sent with a JPEG content type, whatever their actual format.
            context.Response.ContentType = "image/jpeg";
            context.Response.BinaryWrite(photo);
            context.Response.End();
        }

        public static byte[] GetFileByUri(string uri)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            // The request runs under the process's default credentials, and the proxy is given the
            // same credentials.
            request.UseDefaultCredentials = true;
            request.Proxy.Credentials = request.Credentials;
            var webResponse = (HttpWebResponse)request.GetResponse();
            var imageList = new List<byte>();
            using (Stream demostream = webResponse.GetResponseStream())
            {
                // Reads one byte at a time until ReadByte returns -1 at end of stream, then
                // returns the collected bytes as an array.
                while (true)
                {
                    int byteUser = demostream.ReadByte();

                    if (byteUser == -1)
                        break;
                    imageList.Add((byte)byteUser);
                }
            }

            return imageList.ToArray();
        }
    }
}
