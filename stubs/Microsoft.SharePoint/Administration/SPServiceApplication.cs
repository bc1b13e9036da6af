// Stand-in for SharePoint's service applications and their administrators (access control). Not the real product.
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration.AccessControl;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>A service application: its administrators are its access control.</summary>
    public class SPServiceApplication
    {
        private readonly List<string> administrators;

        internal SPServiceApplication(List<string> administrators)
        {
            this.administrators = administrators;
        }

        public SPCentralAdministrationSecurity GetAdministrationAccessControl()
        {
            lock (FarmData.Current.SyncRoot)
            {
                return new SPCentralAdministrationSecurity(administrators.Select(a => new SPAclAccessRule<SPCentralAdministrationRights>(a, SPCentralAdministrationRights.FullControl)).ToList());
            }
        }
    }
}

namespace Microsoft.SharePoint.Administration.AccessControl
{
    public enum SPCentralAdministrationRights
    {
        Read = 1,
        FullControl = 0xFF
    }

    public class SPAclAccessRule<T>
    {
        internal SPAclAccessRule(string name, T allowedRights)
        {
            Name = name;
            AllowedRights = allowedRights;
        }

        public string Name { get; private set; }

        public T AllowedRights { get; private set; }
    }

    public class SPCentralAdministrationSecurity
    {
        private readonly List<SPAclAccessRule<SPCentralAdministrationRights>> rules;

        internal SPCentralAdministrationSecurity(List<SPAclAccessRule<SPCentralAdministrationRights>> rules)
        {
            this.rules = rules;
        }

        public IEnumerable<SPAclAccessRule<SPCentralAdministrationRights>> GetAccessRules()
        {
            return rules;
        }
    }
}
