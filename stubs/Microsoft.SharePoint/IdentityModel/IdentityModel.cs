// Stand-in for SharePoint's claims sign-in (Microsoft.SharePoint.IdentityModel): the security token service's forms
// tokens, the federation module that writes the session cookie (FedAuth) and signs in the requests that carry it,
// the sign-in page base and the security token service's settings. Not the real product.
using System;
using System.Globalization;
using System.IdentityModel.Tokens;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Security.Principal;
using System.Web;
using System.Web.Security;
using System.Xml;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration.Claims;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint.IdentityModel
{
    public enum SPSessionTokenWriteType
    {
        NoCookie = 0,
        WriteSessionCookie = 1,
        WritePersistentCookie = 2
    }

    public static class SPSecurityContext
    {
        private const string Claims = "http://schemas.microsoft.com/sharepoint/2009/08/claims";

        /// <summary>
        /// The security token service's token for a user of the membership provider whose password it accepts: a SAML
        /// assertion with the user's claims (userid 0#.f|PROVIDER|USER); a refused sign-in is a fault.
        /// </summary>
        public static SecurityToken SecurityTokenForFormsAuthentication(Uri context, string membershipProviderName, string roleProviderName, string username, string password)
        {
            MembershipProvider provider = Membership.Providers[membershipProviderName];
            if (provider == null || !provider.ValidateUser(username, password))
            {
                throw new FaultException("The security token request was refused: the user name or the password is not correct.");
            }

            XNamespace saml = "urn:oasis:names:tc:SAML:1.0:assertion";
            string user = provider.GetUser(username, false).UserName;
            XElement assertion = new XElement(
                saml + "Assertion",
                new XAttribute(XNamespace.Xmlns + "saml", saml.NamespaceName),
                new XAttribute("AssertionID", "_" + Guid.NewGuid().ToString("N")),
                new XAttribute("Issuer", "SharePoint"),
                new XAttribute("IssueInstant", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)),
                new XElement(
                    saml + "AttributeStatement",
                    Attribute(saml, Claims, "userid", "0#.f|" + membershipProviderName.ToLowerInvariant() + "|" + user),
                    Attribute(saml, Claims, "identityprovider", "forms:" + membershipProviderName),
                    Attribute(saml, "http://schemas.xmlsoap.org/ws/2005/05/identity/claims", "name", user),
                    Attribute(saml, Claims, "appliesto", context == null ? string.Empty : context.AbsoluteUri)));
            XmlDocument document = new XmlDocument();
            document.LoadXml(assertion.ToString());
            return new GenericXmlSecurityToken(document.DocumentElement, null, DateTime.UtcNow, DateTime.UtcNow.Add(SPSecurityTokenServiceManager.Local.CookieLifetime), null, null, null);
        }

        /// <summary>The encoded claims login of the token's user (i:0#.f|PROVIDER|USER).</summary>
        internal static string LoginName(SecurityToken token)
        {
            GenericXmlSecurityToken xml = token as GenericXmlSecurityToken;
            XElement userId = xml == null ? null : XElement.Parse(xml.TokenXml.OuterXml).Descendants().FirstOrDefault(e => e.Name.LocalName == "Attribute" && (string)e.Attribute("AttributeName") == "userid");
            if (userId == null)
            {
                throw new ArgumentException("The token has no user id claim.");
            }

            return "i:" + userId.Value;
        }

        private static XElement Attribute(XNamespace saml, string ns, string name, string value)
        {
            return new XElement(saml + "Attribute", new XAttribute("AttributeName", name), new XAttribute("AttributeNamespace", ns), new XElement(saml + "AttributeValue", value));
        }
    }

    /// <summary>
    /// SharePoint's federation module (web.config's FederatedAuthentication): writes the session cookie FedAuth for a
    /// token, and signs in each request that carries a valid one as the token's user.
    /// </summary>
    public class SPFederationAuthenticationModule : Microsoft.IdentityModel.Web.WSFederationAuthenticationModule
    {
        private const string CookieName = "FedAuth";

        public override void Init(HttpApplication context)
        {
            context.AuthenticateRequest += (sender, e) =>
            {
                HttpContext http = ((HttpApplication)sender).Context;
                HttpCookie cookie = http.Request.Cookies[CookieName];
                string login = cookie == null ? null : Read(cookie.Value);
                if (login != null)
                {
                    http.User = new GenericPrincipal(new GenericIdentity(login, "Federation"), new string[0]);
                }
            };
        }

        /// <summary>Signs the current request in as the token's user and writes its session cookie.</summary>
        public void SetPrincipalAndWriteSessionToken(SecurityToken token, SPSessionTokenWriteType tokenWriteType)
        {
            string login = SPSecurityContext.LoginName(token);
            HttpContext context = HttpContext.Current;
            context.User = new GenericPrincipal(new GenericIdentity(login, "Federation"), new string[0]);
            if (tokenWriteType == SPSessionTokenWriteType.NoCookie)
            {
                return;
            }

            DateTime expires = DateTime.UtcNow.Add(SPSecurityTokenServiceManager.Local.CookieLifetime);
            byte[] session = Encoding.UTF8.GetBytes(login + "\n" + expires.Ticks.ToString(CultureInfo.InvariantCulture));
            HttpCookie cookie = new HttpCookie(CookieName, Convert.ToBase64String(MachineKey.Protect(session, CookieName))) { HttpOnly = true, Path = "/" };
            if (tokenWriteType == SPSessionTokenWriteType.WritePersistentCookie)
            {
                cookie.Expires = expires.ToLocalTime();
            }

            context.Response.Cookies.Set(cookie);
        }

        /// <summary>The login of a valid, unexpired session cookie, or null.</summary>
        private static string Read(string value)
        {
            try
            {
                string[] session = Encoding.UTF8.GetString(MachineKey.Unprotect(Convert.FromBase64String(value), CookieName)).Split('\n');
                return new DateTime(long.Parse(session[1], CultureInfo.InvariantCulture), DateTimeKind.Utc) > DateTime.UtcNow ? session[0] : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

namespace Microsoft.SharePoint.IdentityModel.Pages
{
    /// <summary>The base of a forms sign-in page: anyone may request it.</summary>
    public class IdentityModelSignInPageBase : Microsoft.SharePoint.WebControls.LayoutsPageBase
    {
        protected override bool AllowAnonymousAccess
        {
            get { return true; }
        }

        /// <summary>What the token applies to: the requested site.</summary>
        protected Uri AppliesTo
        {
            get { return new Uri(SPContext.Current.Site.Url + "/"); }
        }

        /// <summary>Back to the page that asked for the sign-in (ReturnUrl, then Source), else to the site.</summary>
        protected void RedirectToSuccessUrl()
        {
            string url = Request.QueryString["ReturnUrl"] ?? Request.QueryString["Source"];
            SPUtility.Redirect(string.IsNullOrEmpty(url) || !url.StartsWith("/") ? SPContext.Current.Site.Url + "/" : url, SPRedirectFlags.Default, Context);
        }

        protected void SetThreadCultureFromRequestedWeb()
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo((int)SPContext.Current.Web.Language);
        }
    }
}

namespace Microsoft.SharePoint.Administration.Claims
{
    /// <summary>The farm's security token service settings (SharePoint's defaults).</summary>
    public class SPSecurityTokenServiceManager
    {
        private SPSecurityTokenServiceManager()
        {
        }

        public static SPSecurityTokenServiceManager Local
        {
            get { return new SPSecurityTokenServiceManager(); }
        }

        public TimeSpan CookieLifetime
        {
            get { return TimeSpan.FromDays(5); }
        }

        public bool UseSessionCookies
        {
            get { return false; }
        }
    }
}
