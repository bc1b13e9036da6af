namespace HarePoint.MFA.ControlTemplates.JALTEREN
{
    using HarePoint.MFA.Model;
    using HarePoint.MFA.Settings;
    using HarePoint.MFA.Utils;
    using Microsoft.SharePoint.IdentityModel;
    using Microsoft.SharePoint.IdentityModel.Pages;
    using System.IdentityModel.Tokens;
    using System.Linq;
    using System.Reflection;
    using System.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Web;
    using System.Web.Security;

    public class CommonPage : IdentityModelSignInPageBase
    {

        protected void LogSignInSuccess()
        {
            LogSignInSuccess(null);
        }

        protected void LogSignInSuccess(UserData state)
        {
            state = state ?? State.Get();

            this.EstablishSessionWithLoginPass(
                state.Login,
                state.Password,
                state.RememberMe ? SPSessionTokenWriteType.WritePersistentCookie : SPSessionTokenWriteType.WriteSessionCookie,
                state.RememberMe);

            this.RedirectToSuccessUrl();
        }

        protected void EstablishSessionWithLoginPass(
            string login,
            string password,
            SPSessionTokenWriteType sessionTokenWriteType,
            bool rememeberMe = false)
        {
            var securityToken = SecurityTokenUtils.GetSTByLoginPass(this.AppliesTo, login, password, rememeberMe);

            EstablishSessionWithToken(securityToken, sessionTokenWriteType);
        }

        private static int GetSharePointVersion() {
            return typeof(Microsoft.SharePoint.Administration.SPWebApplication).Assembly.GetName().Version.Major;
        }

        protected static void EstablishSessionWithToken(SecurityToken securityToken, SPSessionTokenWriteType sessionCookie)
        {
            if (securityToken == null)
            {
                throw new System.ArgumentNullException("securityToken");
            }

            System.Type federatedAuthenticationType;
            bool IsIDModelv2 = typeof(IdentityModelSignInPageBase).Assembly.GetReferencedAssemblies().Any(an => an.Name == "System.IdentityModel.Services");

            if (GetSharePointVersion() >= 16 && IsIDModelv2) {
                federatedAuthenticationType = Assembly.Load(
                    typeof(IdentityModelSignInPageBase).Assembly.GetReferencedAssemblies().First(an => an.Name == "System.IdentityModel.Services")).GetType("System.IdentityModel.Services.FederatedAuthentication");
            } else {
                federatedAuthenticationType = Assembly.Load(
                    typeof(IdentityModelSignInPageBase).Assembly.GetReferencedAssemblies().First(an => an.Name == "Microsoft.IdentityModel")).GetType("Microsoft.IdentityModel.Web.FederatedAuthentication");
            }

            var fedAuthProp = federatedAuthenticationType.GetProperty("WSFederationAuthenticationModule");
            var fedAuth = fedAuthProp.GetValue(null, null);

            if (fedAuth == null)
            {
                throw new System.InvalidOperationException();
            }

            var fedAuthType = fedAuth.GetType();

            var setPrincipalAndWriteSessionTokenMethod = fedAuthType.GetMethod(
                "SetPrincipalAndWriteSessionToken",
                BindingFlags.Instance | BindingFlags.Public,
                null,
                new[] { typeof(SecurityToken), typeof(SPSessionTokenWriteType) },
                null);

            System.Security.SecurityContext.Run(
                System.Security.SecurityContext.Capture(),
                state =>
                {
                    setPrincipalAndWriteSessionTokenMethod.Invoke(fedAuth, new object[] { securityToken, sessionCookie });
                },
                new object());
        }
    }
}
