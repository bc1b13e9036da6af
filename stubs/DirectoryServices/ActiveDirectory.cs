// Stand-in for System.DirectoryServices.ActiveDirectory (System.DirectoryServices), which Mono does not implement: the
// current forest, its root domain, domains and global catalog, the current and the computer's domain, a domain's trusts,
// directory contexts (the schema is in ActiveDirectorySchema.cs). The forest is the one of the machine's domain
// (MachineDirectory), read over LDAP as the farm's service account, which SharePoint's processes run as. Called members
// only. Not Microsoft's code.
extern alias sds;

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DirectoryServices;
using Novell.Directory.Ldap;

namespace System.DirectoryServices.ActiveDirectory
{
    // Mono's, beside this stand-in's DirectoryEntry of the same name.
    using DirectoryEntry = sds::System.DirectoryServices.DirectoryEntry;
    using DirectorySearcher = sds::System.DirectoryServices.DirectorySearcher;

    /// <summary>An Active Directory forest.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServices)]
    public class Forest
    {
        private readonly string rootDomainDn;
        private readonly string configurationDn;
        private readonly string serverName;
        private readonly string serverDomainDn;
        private readonly bool serverIsGlobalCatalog;

        private Forest(LdapEntry rootDse)
        {
            rootDomainDn = MachineDirectory.Value(rootDse, "rootDomainNamingContext");
            configurationDn = MachineDirectory.Value(rootDse, "configurationNamingContext");
            serverName = MachineDirectory.Value(rootDse, "dnsHostName");
            serverDomainDn = MachineDirectory.Value(rootDse, "defaultNamingContext");
            serverIsGlobalCatalog = string.Equals(MachineDirectory.Value(rootDse, "isGlobalCatalogReady"), "TRUE", StringComparison.OrdinalIgnoreCase);
            Name = MachineDirectory.DnsName(rootDomainDn);
        }

        /// <summary>The forest's DNS name: its root domain's.</summary>
        public string Name { get; private set; }

        /// <summary>The forest's first domain.</summary>
        public Domain RootDomain
        {
            get { return new Domain(Name, rootDomainDn); }
        }

        /// <summary>The forest's domains, from the partitions of its configuration.</summary>
        public DomainCollection Domains
        {
            get
            {
                return Call(serverName, connection => new DomainCollection(MachineDirectory.Search(connection, "CN=Partitions," + configurationDn, LdapConnection.SCOPE_ONE,
                        "(&(objectClass=crossRef)(systemFlags:1.2.840.113556.1.4.803:=2))", "dnsRoot", "nCName")
                    .Select(e => new Domain(MachineDirectory.Value(e, "dnsRoot"), MachineDirectory.Value(e, "nCName")))));
            }
        }

        /// <summary>
        /// The forest of the machine's domain. Throws ActiveDirectoryObjectNotFoundException when the machine is in no domain,
        /// ActiveDirectoryServerDownException when its domain controller cannot be reached.
        /// </summary>
        public static Forest GetCurrentForest()
        {
            if (MachineDirectory.FarmAccount == null)
            {
                throw new ActiveDirectoryObjectNotFoundException("Current security context is not associated with an Active Directory domain or forest.", typeof(Forest), null);
            }

            return Of(MachineDirectory.MachineDomain);
        }

        /// <summary>The forest of the domain controller (or domain) of that name, read as the farm account.</summary>
        internal static Forest Of(string server)
        {
            return Call(server, connection => new Forest(MachineDirectory.RootDse(connection)));
        }

        /// <summary>A global catalog of the forest: the domain controller it reached, when that is one.</summary>
        public GlobalCatalog FindGlobalCatalog()
        {
            if (!serverIsGlobalCatalog)
            {
                throw new ActiveDirectoryObjectNotFoundException("A global catalog cannot be found in this forest.", typeof(GlobalCatalog), null);
            }

            return new GlobalCatalog(this, serverName, serverDomainDn);
        }

        /// <summary>Runs the call on a connection to the server (port 389, as the farm account), with .NET's exceptions for LDAP's.</summary>
        internal static T Call<T>(string server, Func<LdapConnection, T> call)
        {
            return Call(server, null, null, call);
        }

        /// <summary>
        /// Runs the call on a connection to the server (port 389) bound with the login (the farm account's where it is null),
        /// with .NET's exceptions for LDAP's: AuthenticationException for a wrong password of a login given.
        /// </summary>
        internal static T Call<T>(string server, string login, string password, Func<LdapConnection, T> call)
        {
            LdapConnection connection = null;
            try
            {
                connection = MachineDirectory.Bind(server, MachineDirectory.LdapPort, login, password);
                return call(connection);
            }
            catch (LdapException e) when (e.ResultCode == LdapException.INVALID_CREDENTIALS && login != null)
            {
                throw new System.Security.Authentication.AuthenticationException("The user name or password is incorrect.", e);
            }
            catch (LdapException e) when (e.ResultCode == LdapException.CONNECT_ERROR || e.ResultCode == LdapException.SERVER_DOWN)
            {
                throw new ActiveDirectoryServerDownException(string.Format("The server is not operational. Name: \"{0}\"", server), unchecked((int)0x8007203A), server);
            }
            catch (LdapException e)
            {
                throw new ActiveDirectoryOperationException(e.LdapErrorMessage ?? e.Message, e);
            }
            finally
            {
                MachineDirectory.Close(connection);
            }
        }
    }

    /// <summary>A naming context of the directory.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServices)]
    public abstract class ActiveDirectoryPartition : IDisposable
    {
        internal ActiveDirectoryPartition(string name)
        {
            Name = name;
        }

        /// <summary>The partition's DNS name.</summary>
        public string Name { get; private set; }

        /// <summary>The partition's root object.</summary>
        public abstract DirectoryEntry GetDirectoryEntry();

        /// <summary>Nothing to release: each call has a connection of its own.</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>An Active Directory domain.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServices)]
    public class Domain : ActiveDirectoryPartition
    {
        private readonly string dn;

        internal Domain(string name, string dn)
            : base(name)
        {
            this.dn = dn;
        }

        /// <summary>The domain's forest.</summary>
        public Forest Forest
        {
            get { return Forest.Of(Name); }
        }

        /// <summary>
        /// The domain of the current security context: the farm account's, which the processes run as. Throws
        /// ActiveDirectoryObjectNotFoundException when there is none, ActiveDirectoryServerDownException when its domain
        /// controller cannot be reached.
        /// </summary>
        public static Domain GetCurrentDomain()
        {
            return MachineDomain("Current security context is not associated with an Active Directory domain or forest.");
        }

        /// <summary>
        /// The domain the computer is joined to: the farm account's (a farm server is in its service account's domain).
        /// Throws as GetCurrentDomain.
        /// </summary>
        public static Domain GetComputerDomain()
        {
            return MachineDomain("The local computer is not joined to a domain or the domain cannot be contacted.");
        }

        /// <summary>The domain's root object, LDAP://{domain}/{its DN}, bound as the farm account.</summary>
        public override DirectoryEntry GetDirectoryEntry()
        {
            return MachineDirectory.Entry(string.Format("LDAP://{0}/{1}", Name, dn));
        }

        /// <summary>The machine's domain, from its domain controller's default naming context; the message when there is none.</summary>
        private static Domain MachineDomain(string notFound)
        {
            if (MachineDirectory.FarmAccount == null)
            {
                throw new ActiveDirectoryObjectNotFoundException(notFound, typeof(Domain), null);
            }

            string dn = Forest.Call(MachineDirectory.MachineDomain, connection => MachineDirectory.Value(MachineDirectory.RootDse(connection), "defaultNamingContext"));
            return new Domain(MachineDirectory.DnsName(dn), dn);
        }

        /// <summary>The domain's trusts: its trustedDomain objects under CN=System.</summary>
        public TrustRelationshipInformationCollection GetAllTrustRelationships()
        {
            return Forest.Call(Name, connection => new TrustRelationshipInformationCollection(
                MachineDirectory.Search(connection, "CN=System," + dn, LdapConnection.SCOPE_ONE, "(objectClass=trustedDomain)", "trustPartner")
                    .Select(e => new TrustRelationshipInformation(MachineDirectory.Value(e, "trustPartner")))));
        }
    }

    /// <summary>What a directory context names.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServices)]
    public enum DirectoryContextType
    {
        Domain = 0,
        Forest = 1,
        DirectoryServer = 2,
        ConfigurationSet = 3,
        ApplicationPartition = 4,
    }

    /// <summary>A domain, forest or server and the credentials to reach it with.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServices)]
    public class DirectoryContext
    {
        /// <summary>The domain, forest or server of that DNS name, reached with the credentials (the farm account's when the user name is null).</summary>
        public DirectoryContext(DirectoryContextType contextType, string name, string username, string password)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            ContextType = contextType;
            Name = name;
            UserName = username;
            Password = password;
        }

        public DirectoryContextType ContextType { get; private set; }

        /// <summary>The DNS name, which resolves to the domain controllers.</summary>
        public string Name { get; private set; }

        public string UserName { get; private set; }

        internal string Password { get; private set; }
    }

    /// <summary>The domains of a forest.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServices)]
    public class DomainCollection : ReadOnlyCollectionBase
    {
        internal DomainCollection(IEnumerable<Domain> domains)
        {
            InnerList.AddRange(domains.ToArray());
        }
    }

    /// <summary>A domain controller.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServices)]
    public class DomainController
    {
        internal DomainController(Forest forest, string name, string domainDn)
        {
            Forest = forest;
            ServerName = name;
            DomainDn = domainDn;
        }

        /// <summary>The controller's forest.</summary>
        public Forest Forest { get; private set; }

        internal string ServerName { get; private set; }

        internal string DomainDn { get; private set; }

        /// <summary>A searcher of the controller's domain, as the farm account.</summary>
        public virtual DirectorySearcher GetDirectorySearcher()
        {
            return new DirectorySearcher(MachineDirectory.Entry(string.Format("LDAP://{0}/{1}", ServerName, DomainDn)));
        }
    }

    /// <summary>A domain controller that is a global catalog.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServices)]
    public class GlobalCatalog : DomainController
    {
        internal GlobalCatalog(Forest forest, string name, string domainDn)
            : base(forest, name, domainDn)
        {
        }

        /// <summary>A searcher of the whole forest: the global catalog's port with no base, as the farm account.</summary>
        public override DirectorySearcher GetDirectorySearcher()
        {
            return new DirectorySearcher(MachineDirectory.Entry(string.Format("LDAP://{0}:{1}", ServerName, MachineDirectory.GlobalCatalogPort)));
        }
    }

    /// <summary>A trust of a domain.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServices)]
    public class TrustRelationshipInformation
    {
        internal TrustRelationshipInformation(string targetName)
        {
            TargetName = targetName;
        }

        /// <summary>The trusted domain's name.</summary>
        public string TargetName { get; private set; }
    }

    /// <summary>The trusts of a domain.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServices)]
    public class TrustRelationshipInformationCollection : ReadOnlyCollectionBase
    {
        internal TrustRelationshipInformationCollection(IEnumerable<TrustRelationshipInformation> trusts)
        {
            InnerList.AddRange(trusts.ToArray());
        }

        public TrustRelationshipInformation this[int index]
        {
            get { return (TrustRelationshipInformation)InnerList[index]; }
        }
    }
}
