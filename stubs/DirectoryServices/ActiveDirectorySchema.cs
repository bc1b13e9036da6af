// Stand-in for the schema classes of System.DirectoryServices.ActiveDirectory (System.DirectoryServices), which Mono does not
// implement: a forest's schema, its classes with all their properties (their own, their superclasses' and their auxiliary
// classes', as .NET gathers them) and its properties with their syntax, single-valuedness and upper range. Read over LDAP
// from the schema naming context, with the context's credentials (the farm account's for the current schema). Called
// members only. Not Microsoft's code.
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

    /// <summary>The syntax of a schema property.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServices)]
    public enum ActiveDirectorySyntax
    {
        CaseExactString = 0,
        CaseIgnoreString = 1,
        NumericString = 2,
        DirectoryString = 3,
        OctetString = 4,
        SecurityDescriptor = 5,
        Int = 6,
        Int64 = 7,
        Bool = 8,
        Oid = 9,
        GeneralizedTime = 10,
        UtcTime = 11,
        DN = 12,
        DNWithBinary = 13,
        DNWithString = 14,
        Enumeration = 15,
        IA5String = 16,
        PrintableString = 17,
        Sid = 18,
        AccessPointDN = 19,
        ORName = 20,
        PresentationAddress = 21,
        ReplicaLink = 22,
    }

    /// <summary>The schema of a forest.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServices)]
    public class ActiveDirectorySchema : ActiveDirectoryPartition
    {
        // What is read of a class and of a property.
        private static readonly string[] ClassAttributes = { "lDAPDisplayName", "subClassOf", "auxiliaryClass", "systemAuxiliaryClass", "mustContain", "systemMustContain", "mayContain", "systemMayContain" };

        private static readonly string[] PropertyAttributes = { "lDAPDisplayName", "attributeSyntax", "oMSyntax", "oMObjectClass", "isSingleValued", "rangeUpper" };

        private readonly string server;
        private readonly string login;
        private readonly string password;
        private readonly string dn;

        private ActiveDirectorySchema(string name, string server, string login, string password, string dn)
            : base(name)
        {
            this.server = server;
            this.login = login;
            this.password = password;
            this.dn = dn;
        }

        /// <summary>
        /// The schema of the context's forest (or of the forest of its domain or server), read with the context's credentials.
        /// Throws AuthenticationException for a wrong password, ActiveDirectoryServerDownException when the forest cannot be reached.
        /// </summary>
        public static ActiveDirectorySchema GetSchema(DirectoryContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            return Forest.Call(context.Name, context.UserName, context.Password, connection =>
            {
                LdapEntry rootDse = connection.Read(string.Empty, new[] { "schemaNamingContext", "rootDomainNamingContext" });
                return new ActiveDirectorySchema(MachineDirectory.DnsName(MachineDirectory.Value(rootDse, "rootDomainNamingContext")), context.Name, context.UserName, context.Password,
                    MachineDirectory.Value(rootDse, "schemaNamingContext"));
            });
        }

        /// <summary>The schema of the current forest (Forest.GetCurrentForest), read as the farm account.</summary>
        public static ActiveDirectorySchema GetCurrentSchema()
        {
            return GetSchema(new DirectoryContext(DirectoryContextType.Forest, Forest.GetCurrentForest().Name, null, null));
        }

        /// <summary>The class of that LDAP display name; ActiveDirectoryObjectNotFoundException when the schema has none.</summary>
        public ActiveDirectorySchemaClass FindClass(string ldapDisplayName)
        {
            return Call(connection =>
            {
                Dictionary<string, LdapEntry> classes = MachineDirectory.Search(connection, dn, LdapConnection.SCOPE_ONE, "(objectClass=classSchema)", ClassAttributes)
                    .Where(e => MachineDirectory.Value(e, "lDAPDisplayName") != null)
                    .ToDictionary(e => MachineDirectory.Value(e, "lDAPDisplayName"), StringComparer.OrdinalIgnoreCase);
                LdapEntry found;
                if (ldapDisplayName == null || !classes.TryGetValue(ldapDisplayName, out found))
                {
                    throw new ActiveDirectoryObjectNotFoundException("The class cannot be found in the schema.", typeof(ActiveDirectorySchemaClass), ldapDisplayName);
                }

                // The properties of the class, its superclasses and its auxiliary classes, and theirs in turn.
                HashSet<string> propertyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Stack<string> pending = new Stack<string>(new[] { MachineDirectory.Value(found, "lDAPDisplayName") });
                while (pending.Count > 0)
                {
                    string name = pending.Pop();
                    LdapEntry current;
                    if (!seen.Add(name) || !classes.TryGetValue(name, out current))
                    {
                        continue;
                    }

                    foreach (string property in Values(current, "mustContain", "systemMustContain", "mayContain", "systemMayContain"))
                    {
                        propertyNames.Add(property);
                    }

                    foreach (string related in Values(current, "subClassOf", "auxiliaryClass", "systemAuxiliaryClass"))
                    {
                        pending.Push(related);
                    }
                }

                List<ActiveDirectorySchemaProperty> properties = MachineDirectory.Search(connection, dn, LdapConnection.SCOPE_ONE, "(objectClass=attributeSchema)", PropertyAttributes)
                    .Where(e => propertyNames.Contains(MachineDirectory.Value(e, "lDAPDisplayName") ?? string.Empty))
                    .Select(e => new ActiveDirectorySchemaProperty(e))
                    .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                return new ActiveDirectorySchemaClass(MachineDirectory.Value(found, "lDAPDisplayName"), properties);
            });
        }

        /// <summary>The property of that LDAP display name; ActiveDirectoryObjectNotFoundException when the schema has none.</summary>
        public ActiveDirectorySchemaProperty FindProperty(string ldapDisplayName)
        {
            LdapEntry found = string.IsNullOrEmpty(ldapDisplayName) ? null
                : Call(connection => MachineDirectory.Search(connection, dn, LdapConnection.SCOPE_ONE,
                    string.Format("(&(objectClass=attributeSchema)(lDAPDisplayName={0}))", MachineDirectory.EscapeFilterValue(ldapDisplayName)), PropertyAttributes).FirstOrDefault());
            if (found == null)
            {
                throw new ActiveDirectoryObjectNotFoundException("The property cannot be found in the schema.", typeof(ActiveDirectorySchemaProperty), ldapDisplayName);
            }

            return new ActiveDirectorySchemaProperty(found);
        }

        /// <summary>The schema container, LDAP://{server}/{its DN}, bound with the schema's credentials.</summary>
        public override DirectoryEntry GetDirectoryEntry()
        {
            string path = string.Format("LDAP://{0}/{1}", server, dn);
            return login == null ? MachineDirectory.Entry(path) : new DirectoryEntry(path, login, password);
        }

        private T Call<T>(Func<LdapConnection, T> call)
        {
            return Forest.Call(server, login, password, call);
        }

        /// <summary>The values of the entry's attributes, one after the other.</summary>
        private static IEnumerable<string> Values(LdapEntry entry, params string[] attributes)
        {
            return attributes.Select(a => entry.getAttribute(a)).Where(a => a != null).SelectMany(a => a.StringValueArray);
        }
    }

    /// <summary>A class of the schema.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServices)]
    public class ActiveDirectorySchemaClass : IDisposable
    {
        private readonly List<ActiveDirectorySchemaProperty> properties;

        internal ActiveDirectorySchemaClass(string name, List<ActiveDirectorySchemaProperty> properties)
        {
            Name = name;
            this.properties = properties;
        }

        /// <summary>The class's LDAP display name.</summary>
        public string Name { get; private set; }

        /// <summary>The mandatory and optional properties of the class, its superclasses and its auxiliary classes.</summary>
        public ReadOnlyActiveDirectorySchemaPropertyCollection GetAllProperties()
        {
            return new ReadOnlyActiveDirectorySchemaPropertyCollection(properties);
        }

        /// <summary>Nothing to release: the class was read whole.</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>A property (attribute) of the schema.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServices)]
    public class ActiveDirectorySchemaProperty : IDisposable
    {
        // The object classes (oMObjectClass) that tell two syntaxes of one attributeSyntax apart.
        private static readonly byte[] ORNameClass = { 0x56, 0x06, 0x01, 0x02, 0x05, 0x0B, 0x1D };

        private static readonly byte[] AccessPointDNClass = { 0x2B, 0x0C, 0x02, 0x87, 0x73, 0x1C, 0x00, 0x85, 0x3E };

        internal ActiveDirectorySchemaProperty(LdapEntry entry)
        {
            Name = MachineDirectory.Value(entry, "lDAPDisplayName");
            IsSingleValued = string.Equals(MachineDirectory.Value(entry, "isSingleValued"), "TRUE", StringComparison.OrdinalIgnoreCase);
            int rangeUpper;
            RangeUpper = int.TryParse(MachineDirectory.Value(entry, "rangeUpper"), out rangeUpper) ? rangeUpper : (int?)null;
            LdapAttribute objectClass = entry.getAttribute("oMObjectClass");
            byte[] omObjectClass = objectClass == null ? new byte[0] : (byte[])(Array)objectClass.ByteValue;
            Syntax = SyntaxOf(MachineDirectory.Value(entry, "attributeSyntax"), MachineDirectory.Value(entry, "oMSyntax"), omObjectClass);
        }

        /// <summary>The property's LDAP display name.</summary>
        public string Name { get; private set; }

        /// <summary>Whether the property holds one value at most.</summary>
        public bool IsSingleValued { get; private set; }

        /// <summary>The property's syntax.</summary>
        public ActiveDirectorySyntax Syntax { get; private set; }

        /// <summary>The largest value, length or size the property takes (rangeUpper); null when the schema sets none.</summary>
        public int? RangeUpper { get; private set; }

        /// <summary>Nothing to release: the property was read whole.</summary>
        public void Dispose()
        {
        }

        /// <summary>The syntax of an attributeSyntax, its oMSyntax and its oMObjectClass.</summary>
        private static ActiveDirectorySyntax SyntaxOf(string attributeSyntax, string omSyntax, byte[] omObjectClass)
        {
            switch (attributeSyntax)
            {
                case "2.5.5.1":
                    return ActiveDirectorySyntax.DN;
                case "2.5.5.2":
                    return ActiveDirectorySyntax.Oid;
                case "2.5.5.3":
                    return ActiveDirectorySyntax.CaseExactString;
                case "2.5.5.4":
                    return ActiveDirectorySyntax.CaseIgnoreString;
                case "2.5.5.5":
                    return omSyntax == "22" ? ActiveDirectorySyntax.IA5String : ActiveDirectorySyntax.PrintableString;
                case "2.5.5.6":
                    return ActiveDirectorySyntax.NumericString;
                case "2.5.5.7":
                    return omObjectClass.SequenceEqual(ORNameClass) ? ActiveDirectorySyntax.ORName : ActiveDirectorySyntax.DNWithBinary;
                case "2.5.5.8":
                    return ActiveDirectorySyntax.Bool;
                case "2.5.5.9":
                    return omSyntax == "10" ? ActiveDirectorySyntax.Enumeration : ActiveDirectorySyntax.Int;
                case "2.5.5.10":
                    return omSyntax == "127" ? ActiveDirectorySyntax.ReplicaLink : ActiveDirectorySyntax.OctetString;
                case "2.5.5.11":
                    return omSyntax == "23" ? ActiveDirectorySyntax.UtcTime : ActiveDirectorySyntax.GeneralizedTime;
                case "2.5.5.12":
                    return ActiveDirectorySyntax.DirectoryString;
                case "2.5.5.13":
                    return ActiveDirectorySyntax.PresentationAddress;
                case "2.5.5.14":
                    return omObjectClass.SequenceEqual(AccessPointDNClass) ? ActiveDirectorySyntax.AccessPointDN : ActiveDirectorySyntax.DNWithString;
                case "2.5.5.15":
                    return ActiveDirectorySyntax.SecurityDescriptor;
                case "2.5.5.16":
                    return ActiveDirectorySyntax.Int64;
                case "2.5.5.17":
                    return ActiveDirectorySyntax.Sid;
                default:
                    return ActiveDirectorySyntax.CaseIgnoreString;
            }
        }
    }

    /// <summary>Properties of the schema.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServices)]
    public class ReadOnlyActiveDirectorySchemaPropertyCollection : ReadOnlyCollectionBase
    {
        internal ReadOnlyActiveDirectorySchemaPropertyCollection(IEnumerable<ActiveDirectorySchemaProperty> properties)
        {
            InnerList.AddRange(properties.ToArray());
        }

        public ActiveDirectorySchemaProperty this[int index]
        {
            get { return (ActiveDirectorySchemaProperty)InnerList[index]; }
        }
    }
}
