using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Text;
using HarePoint.SelfService.PropertyStorages;
using HarePoint.SelfService.PropertyTypes;

namespace HarePoint.SelfService
{
    /// <summary>
    /// An Active Directory user of the self service: the SharePoint login, the account it stands for, and the credentials
    /// the directory is read and written with (the administrator's, the user's own, or none: the application's identity).
    /// </summary>
    public class User : IDisposable
    {
        #region Fields

        /// <summary>
        /// Security identifier of the account, when known; the entry is looked up by it first.
        /// </summary>
        private readonly string _sid;

        private DirectoryEntry _domainEntry;
        private DirectoryEntry _userEntry;
        private bool _userEntrySearched;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes the user of an account that reaches the directory with its own password.
        /// </summary>
        /// <param name="login">Login (DOMAIN\name, name@domain, with or without a claims prefix).</param>
        /// <param name="password">Password of the account.</param>
        /// <param name="sid">Security identifier of the account, or null.</param>
        public User(string login, string password, string sid)
            : this(login, sid, new Credentials(login, password) { SID = sid })
        {
        }

        /// <summary>
        /// Initializes the user of a SharePoint login, reached with the administrator's credentials.
        /// </summary>
        /// <param name="login">SharePoint login.</param>
        /// <param name="adminCredentials">Credentials to reach the directory with; empty for the application's identity.</param>
        public User(string login, Credentials adminCredentials)
            : this(login, null, adminCredentials)
        {
        }

        /// <summary>
        /// Initializes the user of a SharePoint login, reached with the administrator's credentials.
        /// </summary>
        /// <param name="login">SharePoint login.</param>
        /// <param name="sid">Security identifier of the account, or null/empty to find it by its login.</param>
        /// <param name="adminCredentials">Credentials to reach the directory with; empty for the application's identity.</param>
        public User(string login, string sid, Credentials adminCredentials)
        {
            ID = Guid.NewGuid();
            SPLogin = login ?? string.Empty;
            _sid = sid;
            Credentials = adminCredentials;

            string domain, name;
            ParseLogin(SPLogin, out domain, out name);
            Domain = domain;
            Name = name;

            isNTLMorCredentialsSupplied = !Credentials.IsNullOrEmpty(adminCredentials) || IsNtlmIdentity();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the identifier of this instance, under which the property storages cache its entries until it is disposed.
        /// </summary>
        public Guid ID { get; private set; }

        /// <summary>
        /// Gets the SharePoint login of the user, as given.
        /// </summary>
        public string SPLogin { get; private set; }

        /// <summary>
        /// Gets the account name (sAMAccountName) of the user.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the domain of the user (NetBIOS or DNS name); empty for a login without one.
        /// </summary>
        public string Domain { get; private set; }

        /// <summary>
        /// Gets the credentials the directory is reached with; empty for the application's identity.
        /// </summary>
        public Credentials Credentials { get; private set; }

        /// <summary>
        /// Gets whether the directory is reached without impersonating the application: credentials are given, or the
        /// current Windows identity was authenticated by NTLM.
        /// </summary>
        public bool isNTLMorCredentialsSupplied { get; private set; }

        /// <summary>
        /// Gets the directory entry of the user (found by security identifier, else by account name, in the user's domain);
        /// null when the domain cannot be bound or the user is not found. Once disposed (the property storages dispose the
        /// entries they cache when a change fails), it is found anew, with no changes pending.
        /// </summary>
        public DirectoryEntry UserEntry
        {
            get
            {
                if (_userEntry == null && !_userEntrySearched)
                {
                    _userEntrySearched = true;
                    _userEntry = FindUserEntry();
                    if (_userEntry != null)
                        _userEntry.Disposed += OnUserEntryDisposed;
                }

                return _userEntry;
            }
        }

        /// <summary>
        /// Gets the root entry of the user's domain, bound with the credentials (the bind checks them); null when it fails.
        /// </summary>
        private DirectoryEntry DomainEntry
        {
            get
            {
                if (_domainEntry == null && !string.IsNullOrEmpty(Domain))
                {
                    string path = string.Format(CultureInfo.InvariantCulture, "LDAP://{0}", Domain);
                    DirectoryEntry entry = Credentials.IsNullOrEmpty(Credentials)
                                               ? new DirectoryEntry(path)
                                               : new DirectoryEntry(path, Credentials.Login, Credentials.Password);
                    try
                    {
                        // Binding to the native object forces the authentication.
                        if (entry.NativeObject != null)
                        {
                            _domainEntry = entry;
                            entry = null;
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        if (entry != null)
                            entry.Dispose();
                    }
                }

                return _domainEntry;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Checks whether the password of the credentials is the account's.
        /// </summary>
        /// <returns>True when the domain accepts the login and password.</returns>
        public bool IsAuthenticated()
        {
            if (Credentials.IsNullOrEmpty(Credentials) || string.IsNullOrEmpty(Credentials.Password))
                return false;

            string domain, name;
            ParseLogin(Credentials.Login, out domain, out name);
            try
            {
                using (PrincipalContext context = new PrincipalContext(ContextType.Domain, string.IsNullOrEmpty(domain) ? null : domain))
                {
                    return context.ValidateCredentials(name, Credentials.Password);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks whether the user's entry can be read in the directory with the credentials.
        /// </summary>
        /// <returns>True when the user has a domain and its entry is found.</returns>
        public bool HasAccessToActiveDirectory()
        {
            return !string.IsNullOrEmpty(Domain) && UserEntry != null;
        }

        /// <summary>
        /// Gets the values of the additional multi-valued attribute of a property (otherTelephone of telephoneNumber, ...).
        /// </summary>
        /// <param name="property">Property with an additional property.</param>
        /// <returns>The values as strings; empty when there are none or the entry cannot be read.</returns>
        public IEnumerable GetMultiPropertyValue(Property property)
        {
            if (property == null || string.IsNullOrEmpty(property.AdditionalProperty))
                return new string[0];

            try
            {
                DirectoryEntry entry = UserEntry;
                if (entry == null)
                    return new string[0];

                return entry.Properties[property.AdditionalProperty]
                    .Cast<object>()
                    .Select(value => Convert.ToString(value, CultureInfo.InvariantCulture))
                    .ToArray();
            }
            catch
            {
                return new string[0];
            }
        }

        /// <summary>
        /// Replaces the values of a multi-valued attribute of the user's entry; empty values are left out, no values clear it.
        /// </summary>
        /// <param name="propertyName">Attribute name (otherTelephone, ...).</param>
        /// <param name="values">New values, in order.</param>
        public void SetADMultiPropertyValue(string propertyName, IEnumerable<string> values)
        {
            DirectoryEntry entry = UserEntry;
            if (entry == null)
                throw new ActiveDirectoryObjectNotFoundException("Active Directory. Access denied.");

            PropertyValueCollection property = entry.Properties[propertyName];
            property.Clear();
            if (values != null)
            {
                foreach (string value in values.Where(v => !string.IsNullOrEmpty(v)))
                    property.Add(value);
            }

            try
            {
                entry.CommitChanges();
            }
            catch
            {
                // The entry keeps the values it could not write: read it again next time.
                ResetEntries();
                throw;
            }
        }

        /// <summary>
        /// Releases the directory entries of the user and those the property storages cache for it.
        /// </summary>
        public void Dispose()
        {
            ResetEntries();
            if (_domainEntry != null)
            {
                _domainEntry.Dispose();
                _domainEntry = null;
            }
        }

        /// <summary>
        /// Forgets the user's entry and the storages' entries of the user.
        /// </summary>
        private void ResetEntries()
        {
            PropertyStorageManager.Unregister(this);
            if (_userEntry != null)
                _userEntry.Dispose();

            _userEntry = null;
            _userEntrySearched = false;
        }

        /// <summary>
        /// Forgets the user's entry once it is disposed.
        /// </summary>
        private void OnUserEntryDisposed(object sender, EventArgs e)
        {
            if (ReferenceEquals(sender, _userEntry))
            {
                _userEntry = null;
                _userEntrySearched = false;
            }
        }

        /// <summary>
        /// Finds the user's entry in its domain: by security identifier when one is known and found, else by account name.
        /// </summary>
        /// <returns>Directory entry or null.</returns>
        private DirectoryEntry FindUserEntry()
        {
            DirectoryEntry domainEntry = DomainEntry;
            if (domainEntry == null)
                return null;

            try
            {
                using (DirectorySearcher searcher = new DirectorySearcher(domainEntry))
                {
                    searcher.SizeLimit = 1;
                    searcher.SearchScope = SearchScope.Subtree;

                    SearchResult result = null;
                    string sidValue = EscapedSid(_sid);
                    if (sidValue != null)
                    {
                        searcher.Filter = string.Format(CultureInfo.InvariantCulture, "(&(objectCategory=person)(objectClass=user)(objectSid={0}))", sidValue);
                        result = searcher.FindOne();
                    }

                    if (result == null && !string.IsNullOrEmpty(Name))
                    {
                        searcher.Filter = string.Format(CultureInfo.InvariantCulture, "(&(objectCategory=person)(objectClass=user)(sAMAccountName={0}))", EscapeLdapFilterValue(Name));
                        result = searcher.FindOne();
                    }

                    return result == null ? null : result.GetDirectoryEntry();
                }
            }
            catch
            {
                return null;
            }
        }

        #endregion

        #region Static methods

        /// <summary>
        /// Checks whether this server is joined to a domain that can be reached.
        /// </summary>
        /// <returns>True when the computer's domain is found.</returns>
        public static bool IsCurrentComputerInDomain()
        {
            return DomainFound(System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain);
        }

        /// <summary>
        /// Checks whether the current security context (the application's identity, or the one impersonated) is a domain account.
        /// </summary>
        /// <returns>True when the domain of the current context is found.</returns>
        public static bool IsCurrentUserInDomain()
        {
            return DomainFound(System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain);
        }

        /// <summary>
        /// Whether the domain is found; a domain that cannot be found or reached is none.
        /// </summary>
        private static bool DomainFound(Func<System.DirectoryServices.ActiveDirectory.Domain> find)
        {
            try
            {
                return find() != null;
            }
            catch (ActiveDirectoryObjectNotFoundException)
            {
                return false;
            }
            catch (ActiveDirectoryOperationException)
            {
                return false;
            }
            catch (ActiveDirectoryServerDownException)
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the upper range (rangeUpper) of an attribute in the schema of the current forest: for thumbnailPhoto, the most bytes.
        /// </summary>
        /// <param name="propertyName">Attribute name.</param>
        /// <returns>The upper range; int.MaxValue when the schema sets none or cannot be read.</returns>
        public static int PropertyUpperRange(string propertyName)
        {
            try
            {
                using (ActiveDirectorySchema schema = ActiveDirectorySchema.GetCurrentSchema())
                using (ActiveDirectorySchemaProperty property = schema.FindProperty(propertyName))
                {
                    return property.RangeUpper ?? int.MaxValue;
                }
            }
            catch
            {
                return int.MaxValue;
            }
        }

        /// <summary>
        /// Splits a login (DOMAIN\name or name@domain, with or without a claims prefix such as i:0#.w|) into domain and name.
        /// </summary>
        /// <param name="login">Login.</param>
        /// <param name="domain">Domain; empty when the login has none.</param>
        /// <param name="name">Account name.</param>
        private static void ParseLogin(string login, out string domain, out string name)
        {
            login = login.Substring(login.LastIndexOf('|') + 1);
            if (login.Contains("\\"))
            {
                domain = login.Substring(0, login.IndexOf('\\'));
                name = login.Substring(login.IndexOf('\\') + 1);
            }
            else if (login.Contains("@"))
            {
                domain = login.Substring(login.LastIndexOf('@') + 1);
                name = login.Substring(0, login.LastIndexOf('@'));
            }
            else
            {
                domain = string.Empty;
                name = login;
            }
        }

        /// <summary>
        /// Checks whether the current Windows identity was authenticated by NTLM.
        /// </summary>
        private static bool IsNtlmIdentity()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return string.Equals(identity.AuthenticationType, "NTLM", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a security identifier as the escaped bytes an LDAP filter takes; null when it is empty or no SID.
        /// </summary>
        private static string EscapedSid(string sid)
        {
            if (string.IsNullOrEmpty(sid))
                return null;

            try
            {
                SecurityIdentifier identifier = new SecurityIdentifier(sid);
                byte[] bytes = new byte[identifier.BinaryLength];
                identifier.GetBinaryForm(bytes, 0);
                return string.Concat(bytes.Select(b => string.Format(CultureInfo.InvariantCulture, "\\{0:x2}", b)).ToArray());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Escapes special characters of a value used in an LDAP search filter.
        /// </summary>
        /// <param name="value">Value.</param>
        /// <returns>Escaped value.</returns>
        internal static string EscapeLdapFilterValue(string value)
        {
            StringBuilder escaped = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(c);
                        break;
                }
            }

            return escaped.ToString();
        }

        #endregion
    }
}
