using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Globalization;
using System.Linq;
using System.Text;

namespace HarePoint.SelfService.PropertyValueTypes
{
    /// <summary>
    /// Represents an <see cref="IPropertyValue"/> that contains a directory object (a user or a group) referred to by
    /// its distinguished name (an Active Directory DN attribute such as manager) and by its account (DOMAIN\name, as
    /// the people picker shows it). Whichever of the two is not given is resolved through the directory when first asked.
    /// </summary>
    public class DNPropertyValue : IPropertyValue, IEquatable<IPropertyValue>
    {
        /// <summary>
        /// NetBIOS names of the domains, by domain distinguished name, read once from the directory.
        /// </summary>
        private static readonly Dictionary<string, string> NetBiosNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private readonly Credentials _credentials;
        private string _dn;
        private string _login;
        private bool _dnResolved;
        private bool _loginResolved;

        /// <summary>
        /// Initializes a new instance of the <see cref="DNPropertyValue"/> class.
        /// </summary>
        /// <param name="dn">The distinguished name of the object, or <c>null</c> to resolve it from <paramref name="login"/>.</param>
        /// <param name="login">The account of the object (DOMAIN\name, name@domain), or <c>null</c> to resolve it from <paramref name="dn"/>.</param>
        /// <param name="credentials">The credentials the directory is read with; <c>null</c> reads it as the process.</param>
        public DNPropertyValue(string dn, string login, Credentials credentials)
        {
            _dn = string.IsNullOrEmpty(dn) ? null : dn.Trim();
            _login = string.IsNullOrEmpty(login) ? null : login.Trim();
            _credentials = credentials;
        }

        /// <summary>
        /// Gets the distinguished name of the object, or <c>null</c> when the directory does not know the account.
        /// </summary>
        public string DN
        {
            get
            {
                if (_dn == null && !_dnResolved && _login != null)
                {
                    _dnResolved = true;
                    _dn = ResolveDN(_login, _credentials);
                }
                return _dn;
            }
        }

        /// <summary>
        /// Gets the account of the object (DOMAIN\name), or <c>null</c> when the directory does not know the distinguished name.
        /// </summary>
        public string Login
        {
            get
            {
                if (_login == null && !_loginResolved && _dn != null)
                {
                    _loginResolved = true;
                    _login = ResolveLogin(_dn, _credentials);
                }
                return _login;
            }
        }

        /// <summary>
        /// Casts the current <see cref="DNPropertyValue"/> to a <see cref="BooleanPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DNPropertyValue"/> does not support the cast.</returns>
        public BooleanPropertyValue DoCastToBooleanPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="DNPropertyValue"/> to a <see cref="CountryPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DNPropertyValue"/> does not support the cast.</returns>
        public CountryPropertyValue DoCastToCountryPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="DNPropertyValue"/> to a <see cref="DatePropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DNPropertyValue"/> does not support the cast.</returns>
        public DatePropertyValue DoCastToDatePropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="DNPropertyValue"/> to a <see cref="DateTimePropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DNPropertyValue"/> does not support the cast.</returns>
        public DateTimePropertyValue DoCastToDateTimePropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="DNPropertyValue"/> to a <see cref="DNPropertyValue"/>.
        /// </summary>
        /// <returns>The current <see cref="DNPropertyValue"/>.</returns>
        public DNPropertyValue DoCastToDNPropertyValue()
        {
            return this;
        }

        /// <summary>
        /// Casts the current <see cref="DNPropertyValue"/> to an <see cref="IntegerPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DNPropertyValue"/> does not support the cast.</returns>
        public IntegerPropertyValue DoCastToIntegerPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="DNPropertyValue"/> to a <see cref="MultiChoicePropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DNPropertyValue"/> does not support the cast.</returns>
        public MultiChoicePropertyValue DoCastToMultiChoicePropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="DNPropertyValue"/> to a <see cref="NumberPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DNPropertyValue"/> does not support the cast.</returns>
        public NumberPropertyValue DoCastToNumberPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="DNPropertyValue"/> to a <see cref="PhotoPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DNPropertyValue"/> does not support the cast.</returns>
        public PhotoPropertyValue DoCastToPhotoPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="DNPropertyValue"/> to a <see cref="TextPropertyValue"/>: its distinguished name.
        /// </summary>
        /// <returns>The current <see cref="DNPropertyValue"/> as <see cref="TextPropertyValue"/> or <c>null</c> if the distinguished name is unknown.</returns>
        public TextPropertyValue DoCastToTextPropertyValue()
        {
            return DN == null ? null : new TextPropertyValue(DN);
        }

        /// <summary>
        /// Casts the current <see cref="DNPropertyValue"/> to a <see cref="UrlPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DNPropertyValue"/> does not support the cast.</returns>
        public UrlPropertyValue DoCastToUrlPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Casts the current <see cref="DNPropertyValue"/> to a <see cref="UserPropertyValue"/>.
        /// </summary>
        /// <returns><c>null</c>: the <see cref="DNPropertyValue"/> does not support the cast.</returns>
        public UserPropertyValue DoCastToUserPropertyValue()
        {
            return null;
        }

        /// <summary>
        /// Determines whether this <see cref="DNPropertyValue"/> refers to the same directory object as another: the same
        /// distinguished name, or, when one of them cannot be resolved, the same account.
        /// </summary>
        /// <param name="other">The <see cref="IPropertyValue"/> to compare.</param>
        /// <returns><c>true</c> if this <see cref="DNPropertyValue"/> is equal to another; otherwise, <c>false</c>.</returns>
        public bool Equals(IPropertyValue other)
        {
            DNPropertyValue casted = other == null ? null : other.DoCastToDNPropertyValue();
            if (casted == null)
                return _dn == null && _login == null;

            if (this.DN != null && casted.DN != null)
                return string.Equals(this.DN, casted.DN, StringComparison.OrdinalIgnoreCase);

            return this.Login != null && casted.Login != null
                   && string.Equals(StripClaimPrefix(this.Login), StripClaimPrefix(casted.Login), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Converts the value of this <see cref="DNPropertyValue"/> to its equivalent string representation.
        /// </summary>
        /// <returns>The distinguished name, or the account when the distinguished name is unknown.</returns>
        public override string ToString()
        {
            return DN ?? Login ?? string.Empty;
        }

        #region Directory

        /// <summary>
        /// Finds the distinguished name of the user or group with an account: DOMAIN\name is looked for by sAMAccountName
        /// in that domain, name@domain by userPrincipalName or sAMAccountName; a bare name in the domain of the credentials.
        /// </summary>
        private static string ResolveDN(string login, Credentials credentials)
        {
            string account = StripClaimPrefix(login);
            string domain;
            string name;
            string filter;

            int backslash = account.IndexOf('\\');
            int at = account.LastIndexOf('@');
            if (backslash > 0)
            {
                domain = account.Substring(0, backslash);
                name = account.Substring(backslash + 1);
                filter = string.Format(CultureInfo.InvariantCulture, "(&(|(objectClass=user)(objectClass=group))(sAMAccountName={0}))", User.EscapeLdapFilterValue(name));
            }
            else if (at > 0)
            {
                domain = account.Substring(at + 1);
                name = account.Substring(0, at);
                filter = string.Format(CultureInfo.InvariantCulture, "(&(|(objectClass=user)(objectClass=group))(|(userPrincipalName={0})(sAMAccountName={1})))",
                                       User.EscapeLdapFilterValue(account), User.EscapeLdapFilterValue(name));
            }
            else
            {
                domain = CredentialsDomain(credentials);
                name = account;
                filter = string.Format(CultureInfo.InvariantCulture, "(&(|(objectClass=user)(objectClass=group))(sAMAccountName={0}))", User.EscapeLdapFilterValue(name));
            }

            if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(name))
                return null;

            return FindValue("LDAP://" + domain, filter, "distinguishedName", credentials);
        }

        /// <summary>
        /// Finds the account (NETBIOSDOMAIN\sAMAccountName) of the object with a distinguished name, in the domain the name is under.
        /// </summary>
        private static string ResolveLogin(string dn, Credentials credentials)
        {
            string domainDN = DomainDN(dn);
            if (domainDN == null)
                return null;

            string server = DnsName(domainDN);
            string name = FindValue(string.Format(CultureInfo.InvariantCulture, "LDAP://{0}/{1}", server, domainDN),
                                    string.Format(CultureInfo.InvariantCulture, "(distinguishedName={0})", User.EscapeLdapFilterValue(dn)),
                                    "sAMAccountName", credentials);
            if (string.IsNullOrEmpty(name))
                return null;

            return string.Format(CultureInfo.InvariantCulture, @"{0}\{1}", NetBiosName(domainDN, server, credentials), name);
        }

        /// <summary>
        /// Reads the NetBIOS name of a domain from the crossRef of its partition (in the configuration partition of the forest,
        /// looked for under the domain and its parents); falls back on the first label of its DNS name.
        /// </summary>
        private static string NetBiosName(string domainDN, string server, Credentials credentials)
        {
            lock (NetBiosNames)
            {
                string cached;
                if (NetBiosNames.TryGetValue(domainDN, out cached))
                    return cached;
            }

            string netBiosName = null;
            List<string> components = SplitDN(domainDN);
            for (int i = 0; i < components.Count && netBiosName == null; i++)
            {
                string rootDN = string.Join(",", components.Skip(i).ToArray());
                netBiosName = FindValue(string.Format(CultureInfo.InvariantCulture, "LDAP://{0}/CN=Partitions,CN=Configuration,{1}", server, rootDN),
                                        string.Format(CultureInfo.InvariantCulture, "(&(objectClass=crossRef)(nCName={0}))", User.EscapeLdapFilterValue(domainDN)),
                                        "nETBIOSName", credentials);
            }

            if (string.IsNullOrEmpty(netBiosName))
                return server.Split('.')[0].ToUpperInvariant();

            lock (NetBiosNames)
                NetBiosNames[domainDN] = netBiosName;
            return netBiosName;
        }

        /// <summary>
        /// Binds to a directory entry with the credentials and returns the first value of an attribute of the first object
        /// found under it, or <c>null</c> when nothing is found or the directory cannot be read.
        /// </summary>
        private static string FindValue(string path, string filter, string attribute, Credentials credentials)
        {
            try
            {
                using (DirectoryEntry root = Credentials.IsNullOrEmpty(credentials)
                                                 ? new DirectoryEntry(path)
                                                 : new DirectoryEntry(path, StripClaimPrefix(credentials.Login), credentials.Password))
                {
                    if (root.NativeObject == null)
                        return null;

                    using (DirectorySearcher searcher = new DirectorySearcher(root, filter, new[] { attribute }, SearchScope.Subtree))
                    {
                        searcher.SizeLimit = 1;
                        SearchResult result = searcher.FindOne();
                        if (result == null || result.Properties[attribute].Count == 0)
                            return null;
                        return Convert.ToString(result.Properties[attribute][0], CultureInfo.InvariantCulture);
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The domain part of the login of the credentials (CONTOSO of CONTOSO\user, contoso.local of user@contoso.local).
        /// </summary>
        private static string CredentialsDomain(Credentials credentials)
        {
            if (Credentials.IsNullOrEmpty(credentials))
                return null;

            string login = StripClaimPrefix(credentials.Login);
            int backslash = login.IndexOf('\\');
            if (backslash > 0)
                return login.Substring(0, backslash);
            int at = login.LastIndexOf('@');
            return at > 0 ? login.Substring(at + 1) : null;
        }

        /// <summary>
        /// The account of a SharePoint claims login (contoso\user of i:0#.w|contoso\user); any other login as it is.
        /// </summary>
        private static string StripClaimPrefix(string login)
        {
            if (login == null)
                return string.Empty;
            int bar = login.LastIndexOf('|');
            return (bar >= 0 ? login.Substring(bar + 1) : login).Trim();
        }

        /// <summary>
        /// The distinguished name of the domain an object is in: its trailing DC= components.
        /// </summary>
        private static string DomainDN(string dn)
        {
            List<string> components = SplitDN(dn);
            int first = components.Count;
            while (first > 0 && components[first - 1].StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                first--;
            return first == components.Count ? null : string.Join(",", components.Skip(first).ToArray());
        }

        /// <summary>
        /// The DNS name of a domain distinguished name (contoso.local of DC=contoso,DC=local).
        /// </summary>
        private static string DnsName(string domainDN)
        {
            return string.Join(".", SplitDN(domainDN).Select(component => component.Substring(component.IndexOf('=') + 1)).ToArray());
        }

        /// <summary>
        /// The components of a distinguished name, split at the commas that are not escaped.
        /// </summary>
        private static List<string> SplitDN(string dn)
        {
            List<string> components = new List<string>();
            StringBuilder component = new StringBuilder();
            for (int i = 0; i < dn.Length; i++)
            {
                char c = dn[i];
                if (c == '\\' && i + 1 < dn.Length)
                {
                    component.Append(c).Append(dn[++i]);
                }
                else if (c == ',')
                {
                    components.Add(component.ToString().Trim());
                    component.Length = 0;
                }
                else
                {
                    component.Append(c);
                }
            }
            components.Add(component.ToString().Trim());
            return components;
        }

        #endregion
    }
}
