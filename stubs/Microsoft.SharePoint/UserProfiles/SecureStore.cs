// Stand-in for SharePoint Server's Secure Store Service: target applications with their credential, kept in the
// farm (an application is absent until Central Administration's Secure Store page, the host's `securestore` verb,
// sets it). Called members only. Not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security;
using Microsoft.BusinessData.Infrastructure.SecureStore;
using Microsoft.SharePoint;

namespace Microsoft.BusinessData.Infrastructure.SecureStore
{
    public enum SecureStoreCredentialType
    {
        UserName = 0,
        Password = 1,
        Key = 4
    }

    public interface ISecureStoreCredential : IDisposable
    {
        SecureString Credential { get; }

        SecureStoreCredentialType CredentialType { get; }
    }
}

namespace Microsoft.Office.SecureStoreService.Server
{
    public class SecureStoreServiceTargetApplicationNotFoundException : Exception
    {
        public SecureStoreServiceTargetApplicationNotFoundException(string message)
            : base(message)
        {
        }
    }

    public class SecureStoreProvider
    {
        public SPServiceContext Context { get; set; }

        /// <summary>The target application's credentials; it must exist.</summary>
        public SecureStoreCredentialCollection GetCredentials(string appId)
        {
            string key;
            lock (FarmData.Current.SyncRoot)
            {
                if (!FarmData.Current.SecureStore.TryGetValue(appId, out key))
                {
                    throw new SecureStoreServiceTargetApplicationNotFoundException(string.Format("Target application with Name '{0}' is not found.", appId));
                }
            }

            return new SecureStoreCredentialCollection(new List<ISecureStoreCredential> { new SecureStoreCredential(key) });
        }

        /// <summary>Creates or replaces the target application with its key (Central Administration's Secure Store page).</summary>
        internal static void SetTargetApplication(string appId, string key)
        {
            lock (FarmData.Current.SyncRoot)
            {
                FarmData.Current.SecureStore[appId] = key;
            }
        }
    }

    public class SecureStoreCredentialCollection : IEnumerable<ISecureStoreCredential>, IDisposable
    {
        private readonly List<ISecureStoreCredential> credentials;

        internal SecureStoreCredentialCollection(List<ISecureStoreCredential> credentials)
        {
            this.credentials = credentials;
        }

        public IEnumerator<ISecureStoreCredential> GetEnumerator()
        {
            return credentials.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    internal class SecureStoreCredential : ISecureStoreCredential
    {
        public SecureStoreCredential(string key)
        {
            Credential = new SecureString();
            foreach (char c in key)
            {
                Credential.AppendChar(c);
            }
        }

        public SecureString Credential { get; private set; }

        public SecureStoreCredentialType CredentialType
        {
            get { return SecureStoreCredentialType.Key; }
        }

        public void Dispose()
        {
        }
    }
}
