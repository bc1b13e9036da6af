using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.BusinessData.Infrastructure.SecureStore;
using Microsoft.Office.SecureStoreService.Server;
using Microsoft.SharePoint;

namespace HarePoint.MFA.Utils
{
    /// <summary>
    /// Reads a key kept in SharePoint's Secure Store Service.
    /// </summary>
    public static class SecureStore
    {
        /// <summary>
        /// The first credential of the target application; SecureStoreServiceTargetApplicationNotFoundException when it is absent.
        /// </summary>
        public static string GetKey(SPSite site, string targetAppId)
        {
            SecureStoreProvider provider = new SecureStoreProvider { Context = SPServiceContext.GetContext(site) };
            using (SecureStoreCredentialCollection credentials = provider.GetCredentials(targetAppId))
            {
                ISecureStoreCredential credential = credentials.First();
                IntPtr text = Marshal.SecureStringToBSTR(credential.Credential);
                try
                {
                    return Marshal.PtrToStringBSTR(text);
                }
                finally
                {
                    Marshal.ZeroFreeBSTR(text);
                }
            }
        }
    }
}
