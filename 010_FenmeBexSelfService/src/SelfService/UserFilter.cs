using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace HarePoint.SelfService
{
    /// <summary>
    /// A list of accounts (users, SharePoint groups, Active Directory groups) that lets users in (include) or keeps them out
    /// (exclude). XML-serialized in the settings.
    /// </summary>
    [Serializable]
    public class UserFilter
    {
        /// <summary>
        /// Accounts that stand for every authenticated user.
        /// </summary>
        private static readonly string[] EveryoneAccounts = { "c:0(.s|true)", "NT AUTHORITY\\authenticated users", "Everyone" };

        #region Constructors

        /// <summary>
        /// Initializes an empty include filter (for the serializer).
        /// </summary>
        public UserFilter()
        {
            Accounts = new List<string>();
            FilterType = UserFilterType.Include;
        }

        /// <summary>
        /// Initializes a filter that includes the accounts of the people picker.
        /// </summary>
        /// <param name="entities">Resolved entities of a people picker.</param>
        public UserFilter(IEnumerable<PickerEntity> entities)
            : this(entities, UserFilterType.Include)
        {
        }

        /// <summary>
        /// Initializes a filter of the accounts of the people picker.
        /// </summary>
        /// <param name="entities">Resolved entities of a people picker.</param>
        /// <param name="filterType">Whether the accounts are let in or kept out.</param>
        public UserFilter(IEnumerable<PickerEntity> entities, UserFilterType filterType)
        {
            Accounts = entities == null
                           ? new List<string>()
                           : entities.Where(entity => entity != null && !string.IsNullOrEmpty(entity.Key)).Select(entity => entity.Key).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            FilterType = filterType;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets whether the accounts are let in or kept out.
        /// </summary>
        [XmlAttribute]
        public UserFilterType FilterType { get; set; }

        /// <summary>
        /// Gets or sets the accounts: logins, SharePoint group names, DOMAIN\group names.
        /// </summary>
        [XmlArrayItem("Account")]
        public List<string> Accounts { get; set; }

        /// <summary>
        /// Gets the accounts as a people picker takes them.
        /// </summary>
        [XmlIgnore]
        public string CommaSeparatedAccounts
        {
            get { return string.Join(",", (Accounts ?? new List<string>()).ToArray()); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Checks whether the filter lets the user in.
        /// </summary>
        /// <param name="spUser">SharePoint user.</param>
        /// <param name="adUser">The user in Active Directory, to check the membership of directory groups; may be null.</param>
        /// <returns>For an include filter, whether an account matches the user; for an exclude filter, whether none does.</returns>
        public bool Filter(SPUser spUser, User adUser)
        {
            if (spUser == null)
                return false;

            bool matches = (Accounts ?? new List<string>()).Any(account =>
                {
                    try
                    {
                        return Matches(account, spUser, adUser);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError("Checking the account {0} failed: {1}", account, ex);
                        return FilterType != UserFilterType.Include;
                    }
                });
            return FilterType == UserFilterType.Include ? matches : !matches;
        }

        /// <summary>
        /// Checks whether an account is the user, everyone, or a group the user is a member of.
        /// </summary>
        private static bool Matches(string account, SPUser spUser, User adUser)
        {
            if (EveryoneAccounts.Any(everyone => string.Equals(everyone, account, StringComparison.OrdinalIgnoreCase)))
                return true;

            if (string.Equals(WithoutClaimsPrefix(account), WithoutClaimsPrefix(spUser.LoginName), StringComparison.OrdinalIgnoreCase))
                return true;

            foreach (SPGroup group in spUser.Groups)
            {
                if (string.Equals(group.Name, account, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return IsDirectoryGroupMember(WithoutClaimsPrefix(account), adUser);
        }

        /// <summary>
        /// Checks whether the user is a member of the directory group DOMAIN\group, directly or through other groups.
        /// </summary>
        private static bool IsDirectoryGroupMember(string account, User adUser)
        {
            int separator = account.IndexOf('\\');
            if (separator <= 0 || adUser == null || adUser.UserEntry == null)
                return false;

            string domain = account.Substring(0, separator);
            string group = account.Substring(separator + 1);
            try
            {
                string userDn = Convert.ToString(adUser.UserEntry.Properties["distinguishedName"].Value, CultureInfo.InvariantCulture);
                if (string.IsNullOrEmpty(userDn))
                    return false;

                string path = string.Format(CultureInfo.InvariantCulture, "LDAP://{0}", domain);
                using (DirectoryEntry domainEntry = Credentials.IsNullOrEmpty(adUser.Credentials)
                                                        ? new DirectoryEntry(path)
                                                        : new DirectoryEntry(path, adUser.Credentials.Login, adUser.Credentials.Password))
                {
                    // Binding to the native object forces the authentication.
                    if (domainEntry.NativeObject == null)
                        return false;

                    using (DirectorySearcher searcher = new DirectorySearcher(domainEntry))
                    {
                        // LDAP_MATCHING_RULE_IN_CHAIN: members of nested groups count.
                        searcher.Filter = string.Format(CultureInfo.InvariantCulture, "(&(objectCategory=group)(sAMAccountName={0})(member:1.2.840.113556.1.4.1941:={1}))",
                                                        User.EscapeLdapFilterValue(group), User.EscapeLdapFilterValue(userDn));
                        searcher.SizeLimit = 1;
                        searcher.SearchScope = SearchScope.Subtree;
                        return searcher.FindOne() != null;
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Gets a login without its claims prefix (i:0#.w|).
        /// </summary>
        private static string WithoutClaimsPrefix(string login)
        {
            return login == null ? string.Empty : login.Substring(login.LastIndexOf('|') + 1);
        }

        #endregion
    }
}
