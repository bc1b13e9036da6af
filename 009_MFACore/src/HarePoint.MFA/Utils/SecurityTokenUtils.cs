using System;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.IdentityModel;

namespace HarePoint.MFA.Utils
{
    /// <summary>
    /// Security tokens of the forms sign-in.
    /// </summary>
    public static class SecurityTokenUtils
    {
        /// <summary>
        /// The user's encoded claims login (i:0#.f|PROVIDER|USER) from the token's user id claim.
        /// </summary>
        public static string GetAccountName(GenericXmlSecurityToken token)
        {
            XElement userId = XElement.Parse(token.TokenXml.OuterXml).Descendants()
                .First(e => e.Name.LocalName == "Attribute" && (string)e.Attribute("AttributeName") == "userid");
            return "i:" + userId.Value;
        }

        /// <summary>
        /// A token for the user from the security token service, through the zone's forms membership provider.
        /// </summary>
        public static SecurityToken GetSTByLoginPass(Uri appliesTo, string login, string password, bool rememberMe)
        {
            SPSite site = SPContext.Current.Site;
            SPFormsAuthenticationProvider provider = site.WebApplication.GetIisSettingsWithFallback(site.Zone).FormsClaimsAuthenticationProvider;
            return SPSecurityContext.SecurityTokenForFormsAuthentication(appliesTo, provider.MembershipProvider, provider.RoleProvider, login, password);
        }
    }
}
