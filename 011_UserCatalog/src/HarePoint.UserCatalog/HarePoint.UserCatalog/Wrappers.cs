using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;

namespace HarePoint.UserCatalog
{
    /// <summary>
    /// Name cracking of the directory service (ntdsapi's DsBind/DsCrackNames): canonical names ("contoso.local/Sales")
    /// and SIDs to distinguished names. It asks the forest's global catalog over LDAP, so it works where ntdsapi is not.
    /// </summary>
    public static class Wrappers
    {
        public enum DS_NAME_FLAGS
        {
            DS_NAME_NO_FLAGS = 0x0,
            DS_NAME_FLAG_SYNTACTICAL_ONLY = 0x1,
            DS_NAME_FLAG_EVAL_AT_DC = 0x2,
            DS_NAME_FLAG_GCVERIFY = 0x4,
            DS_NAME_FLAG_TRUST_REFERRAL = 0x8
        }

        public enum DS_NAME_FORMAT
        {
            DS_UNKNOWN_NAME = 0,
            DS_FQDN_1779_NAME = 1,
            DS_NT4_ACCOUNT_NAME = 2,
            DS_DISPLAY_NAME = 3,
            DS_UNIQUE_ID_NAME = 6,
            DS_CANONICAL_NAME = 7,
            DS_USER_PRINCIPAL_NAME = 8,
            DS_CANONICAL_NAME_EX = 9,
            DS_SERVICE_PRINCIPAL_NAME = 10,
            DS_SID_OR_SID_HISTORY_NAME = 11,
            DS_DNS_DOMAIN_NAME = 12
        }

        public enum DS_NAME_ERROR
        {
            DS_NAME_NO_ERROR = 0,
            DS_NAME_ERROR_RESOLVING = 1,
            DS_NAME_ERROR_NOT_FOUND = 2,
            DS_NAME_ERROR_NOT_UNIQUE = 3,
            DS_NAME_ERROR_NO_MAPPING = 4,
            DS_NAME_ERROR_DOMAIN_ONLY = 5,
            DS_NAME_ERROR_NO_SYNTACTICAL_MAPPING = 6,
            DS_NAME_ERROR_TRUST_REFERRAL = 7
        }

        public struct DS_NAME_RESULT_ITEM
        {
            public DS_NAME_ERROR status;
            public string pDomain;
            public string pName;
        }

        private static readonly Dictionary<IntPtr, string> bindings = new Dictionary<IntPtr, string>();
        private static int lastHandle;

        /// <summary>Binds to the domain; the handle names it for HandleDsCrackNames. Returns 0 (ERROR_SUCCESS).</summary>
        public static uint DsBind(string DomainControllerName, string DnsDomainName, out IntPtr phDS)
        {
            lock (bindings)
            {
                phDS = new IntPtr(++lastHandle);
                bindings[phDS] = DnsDomainName ?? DomainControllerName;
            }
            return 0;
        }

        public static uint DsUnBind(ref IntPtr phDS)
        {
            lock (bindings)
            {
                bindings.Remove(phDS);
            }
            phDS = IntPtr.Zero;
            return 0;
        }

        /// <summary>Cracks each name from formatOffered (canonical name or SID) to formatDesired (distinguished name).</summary>
        public static DS_NAME_RESULT_ITEM[] HandleDsCrackNames(IntPtr hDS, DS_NAME_FLAGS flags, DS_NAME_FORMAT formatOffered, DS_NAME_FORMAT formatDesired, string[] names)
        {
            using (DirectorySearcher searcher = Forest.GetCurrentForest().FindGlobalCatalog().GetDirectorySearcher())
            {
                searcher.PropertiesToLoad.Add("distinguishedName");
                return names.Select(name =>
                {
                    string dn = formatDesired != DS_NAME_FORMAT.DS_FQDN_1779_NAME ? null
                        : formatOffered == DS_NAME_FORMAT.DS_CANONICAL_NAME ? CanonicalToDN(searcher, name)
                        : formatOffered == DS_NAME_FORMAT.DS_SID_OR_SID_HISTORY_NAME ? FindDN(searcher, string.Format("(objectSid={0})", name))
                        : null;
                    return dn == null
                        ? new DS_NAME_RESULT_ITEM { status = DS_NAME_ERROR.DS_NAME_ERROR_NOT_FOUND }
                        : new DS_NAME_RESULT_ITEM { status = DS_NAME_ERROR.DS_NAME_NO_ERROR, pDomain = DomainOf(dn), pName = dn };
                }).ToArray();
            }
        }

        /// <summary>"contoso.local/Sales/Team" is DC=contoso,DC=local, then each container or unit named in turn under it.</summary>
        private static string CanonicalToDN(DirectorySearcher searcher, string canonicalName)
        {
            string[] parts = canonicalName.Trim('/').Split('/');
            string dn = "DC=" + string.Join(",DC=", parts[0].Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries));
            if (parts.Length == 1)
            {
                return FindDN(searcher, string.Format("(distinguishedName={0})", dn));
            }

            foreach (string part in parts.Skip(1))
            {
                string parent = dn;
                searcher.Filter = string.Format("(name={0})", part.Replace("(", "\\28").Replace(")", "\\29").Replace("*", "\\2a"));
                using (SearchResultCollection results = searcher.FindAll())
                {
                    dn = results.Cast<SearchResult>()
                        .Select(r => r.Properties["distinguishedName"][0].ToString())
                        .FirstOrDefault(d => d.EndsWith("," + parent, StringComparison.OrdinalIgnoreCase) && d.IndexOf(',') == d.Length - parent.Length - 1);
                }
                if (dn == null)
                {
                    return null;
                }
            }
            return dn;
        }

        private static string FindDN(DirectorySearcher searcher, string filter)
        {
            searcher.Filter = filter;
            SearchResult result = searcher.FindOne();
            return result == null ? null : result.Properties["distinguishedName"][0].ToString();
        }

        private static string DomainOf(string dn)
        {
            return string.Join(".", dn.Split(',').Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p.Substring(3)).ToArray());
        }
    }
}
