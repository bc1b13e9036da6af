// Stand-in for System.DirectoryServices.AccountManagement, which Mono does not have: a domain's principal context that
// validates a user's password by binding to the domain as the user. Called members only. Not Microsoft's code.
using System.Runtime.CompilerServices;
using DirectoryServices;
using Novell.Directory.Ldap;

namespace System.DirectoryServices.AccountManagement
{
    /// <summary>The kind of store a principal context reaches.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServicesAccountManagement)]
    public enum ContextType
    {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2,
    }

    /// <summary>A domain, to validate credentials against.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServicesAccountManagement)]
    public class PrincipalContext : IDisposable
    {
        private readonly string domain;

        /// <summary>The domain of that name (NetBIOS or DNS; the machine's domain when null). Domain contexts only.</summary>
        public PrincipalContext(ContextType contextType, string name)
        {
            if (contextType != ContextType.Domain)
            {
                throw new NotSupportedException("The directory stand-in has domain contexts only.");
            }

            domain = string.IsNullOrEmpty(name) ? MachineDirectory.MachineDomain : name;
        }

        /// <summary>
        /// Whether the password is the user's: a bind to the domain as DOMAIN\user (user@domain for a DNS name; a name with a
        /// domain is taken as it is) succeeds. False for an empty password. LDAP's exception when the domain cannot be reached.
        /// </summary>
        public bool ValidateCredentials(string userName, string password)
        {
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
            {
                return false;
            }

            string login = userName.IndexOf('\\') >= 0 || userName.IndexOf('@') >= 0 ? userName
                : domain.IndexOf('.') >= 0 ? userName + "@" + domain
                : domain + "\\" + userName;
            try
            {
                MachineDirectory.Close(MachineDirectory.Bind(domain, MachineDirectory.LdapPort, login, password));
                return true;
            }
            catch (LdapException e) when (e.ResultCode == LdapException.INVALID_CREDENTIALS)
            {
                return false;
            }
        }

        /// <summary>Nothing to release: each validation has a connection of its own.</summary>
        public void Dispose()
        {
        }
    }
}
