/*
 * Splits a login such as "prefix|DOMAIN\account" into a domain and an account name, then uses them
 * against Active Directory. It binds an LDAP entry for the domain, searches that domain for the
 * account's user object, checks the password through a domain principal context, and can
 * impersonate the account. The domain binding is cached, and the user search runs only after that
 * binding has succeeded. Binding and search failures are swallowed, so callers get null or false
 * rather than exceptions. ImpersonateUser stores the context that DeImpersonateUser undoes, so
 * they must be called in that order.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Text;
using System.Security.Principal;

namespace HarePoint.UserCatalog
{
    public class UserAdmin
    {
        // Used if connected to a domain on which the current user does not have permissions to access it
        private string _LoginName;
        private string _UserName;
        private string _Password;
        private string _domain;
        private WindowsImpersonationContext impersonationContext;

        /// <summary>
        /// Cached results of DomainEntry and UserEntry; each stays null while binding or searching
        /// fails, so the next read tries again.
        /// </summary>
        private DirectoryEntry userEntry;
        private DirectoryEntry domainEntry;
         

        public string Domain
        {
            get
            {
                return _domain;
            }
            private set
            {
                _domain = value;
            }
        }

        public WindowsImpersonationContext ImpersonationContext
        {
            get
            {
                return impersonationContext;
            }
            private set
            {
                impersonationContext = value;
            }
        }

        /// <summary>
        /// Caches the first user object under the bound domain whose sAMAccountName equals the
        /// parsed account name; stays null if the domain cannot be bound, nothing matches, or the
        /// search throws.
        /// </summary>
        private DirectoryEntry UserEntry
        {
            get
            {
                if (userEntry == null && this.DomainEntry != null)
                {
                    try
                    {
                        using (DirectorySearcher searcher = new DirectorySearcher(DomainEntry))
                        {
                            // Escaping makes characters such as '*' or ')' in the name match
                            // literally instead of changing the filter.
                            searcher.Filter = string.Format("(&(objectCategory=person)(objectClass=user)(sAMAccountName={0}))", EscapeLdapFilterValue(_UserName));
                            searcher.SizeLimit = 1;
                            searcher.SearchScope = SearchScope.Subtree;
                            SearchResult result = searcher.FindOne();
                            if (result != null)
                            {
                                userEntry = result.GetDirectoryEntry();
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                return userEntry;
            }
            // Any assignment, whatever its value, only clears the cache so the next read searches
            // again.
            set
            {
                userEntry = null;
            }
        }

        private DirectoryEntry DomainEntry
        {
            get
            {
                if (domainEntry == null)
                {
                    try
                    {
                        DirectoryEntry entry;
                        // With a password the bind uses the full login string given to the
                        // constructor; without one it uses the running process's credentials.
                        if (_Password != null)
                        {
                            entry = new DirectoryEntry(string.Format("LDAP://{0}", Domain), _LoginName, _Password);
                        }
                        else
                        {
                            entry = new DirectoryEntry(string.Format("LDAP://{0}", Domain));
                        }

                    // Bind to the native AdsObject to force authentication.
                    if (entry.NativeObject != null)
                    {
                        // Reading NativeObject forces the bind, so bad credentials or an
                        // unreachable server throw before the entry is cached.
                        domainEntry = entry;
                    }
                }
                    catch
                    {
                    }
                }
                return domainEntry;
            }
            set
            {
                domainEntry = value;
            }
        }

        public UserAdmin(string LoginName, string Password)
        {
            _LoginName = LoginName;
            _Password = Password;

            //ckech if has attribute of domin info like name\login
            ParseLogin(LoginName, out _domain, out _UserName);
        }

        /// <summary>
        /// Reading UserEntry triggers the bind and search if they have not run yet.
        /// </summary>
        public bool HasAccessToActiveDirectory()
        {
            if (string.IsNullOrEmpty(Domain))
                return false;

            if (UserEntry == null)
                return false;

            return true;
        }

        /**
         * test to see if credentials are OK.
         */
        public bool IsAuthenticated()
        {

            try
            {
                // Uses the account name without its domain prefix; any exception, such as an
                // unreachable domain, gives false.
                using (PrincipalContext pc = new PrincipalContext(ContextType.Domain, Domain))
                {
                    if (pc.ValidateCredentials(_UserName, _Password))
                    {
                        return true;
                    }
                }
            }
            catch
            { }
  
            return false;
        }

        /* Parsing the login string*/
        public static void ParseLogin(string login, out string domain, out string name)
        {
            
            login = login.Substring(login.IndexOf('|') + 1);
            if (login.Contains("\\") == true)
            {
                domain = login.Substring(0, login.IndexOf('\\'));
                name = login.Substring(login.IndexOf('\\') + 1);
            }
            else
            {
                domain = "";
                name = login;
            }
        }

        /// <summary>
        /// Replaces each filter special character with a backslash and its two-digit hex code, e.g.
        /// "a*b" becomes "a\2ab"; null or empty input is returned unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }

        //The test are designed to check the credentials and see if they are able to get the correct user or
        //they have permissions to use SharePoint search web service
        public void ImpersonateUser()
        {
            string logonType = "WindowsAuthentication";
            // Builds a principal name such as "user1@corp" and impersonates it on the current
            // thread.
            WindowsIdentity wi = new WindowsIdentity(string.Format("{0}@{1}", _UserName, Domain), logonType);
            impersonationContext = wi.Impersonate();
        }

        public void DeImpersonateUser()
        {
            impersonationContext.Undo();
        }
    }
}
