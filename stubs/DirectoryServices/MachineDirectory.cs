// The directory stand-in's own plumbing (no stand-in of its own): the identity SharePoint's processes run as (the farm's
// service account, read from $AD_DIR/farm-account), the machine's domain, LDAP connections through Mono's
// Novell.Directory.Ldap, and the schema's binary attributes, whose values Mono's System.DirectoryServices turns into lossy
// text and which this stand-in reads again as bytes. Not Microsoft's code.
extern alias sds;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Novell.Directory.Ldap;

namespace DirectoryServices
{
    /// <summary>A login and its password.</summary>
    internal sealed class Account
    {
        public Account(string login, string password)
        {
            Login = login;
            Password = password;
        }

        public string Login { get; private set; }

        public string Password { get; private set; }
    }

    /// <summary>The directory as the processes of this machine (a farm server in the domain) reach it.</summary>
    internal static class MachineDirectory
    {
        public const string SystemDirectoryServices = "System.DirectoryServices, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";

        public const string SystemDirectoryServicesAccountManagement = "System.DirectoryServices.AccountManagement, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";

        public const string SystemWeb = "System.Web, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";

        public const int LdapPort = 389;

        public const int GlobalCatalogPort = 3268;

        // Attribute syntaxes whose values .NET returns as byte[]: octet string, NT security descriptor, SID.
        private const string BinarySyntaxFilter = "(|(attributeSyntax=2.5.5.10)(attributeSyntax=2.5.5.15)(attributeSyntax=2.5.5.17))";

        private const BindingFlags NonPublicMember = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        private static readonly PropertyInfo CollectionInnerList = typeof(CollectionBase).GetProperty("InnerList", BindingFlags.NonPublic | BindingFlags.Instance);

        private static readonly PropertyInfo ReadOnlyCollectionInnerList = typeof(ReadOnlyCollectionBase).GetProperty("InnerList", BindingFlags.NonPublic | BindingFlags.Instance);

        private static readonly Dictionary<string, HashSet<string>> BinaryAttributes = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// The farm's service account, which SharePoint's processes run as: the login and password on the first two lines of
        /// $AD_DIR/farm-account (AD_DIR defaults to /tmp/contoso-ad); null when this machine is in no domain.
        /// </summary>
        public static Account FarmAccount
        {
            get
            {
                string file = Path.Combine(Environment.GetEnvironmentVariable("AD_DIR") ?? "/tmp/contoso-ad", "farm-account");
                if (!File.Exists(file))
                {
                    return null;
                }

                string[] lines = File.ReadAllLines(file);
                return lines.Length < 2 || lines[0].Trim().Length == 0 ? null : new Account(lines[0].Trim(), lines[1]);
            }
        }

        /// <summary>
        /// The machine's domain, as a host name that resolves to its domain controllers: the farm account's domain
        /// (CONTOSO of CONTOSO\sp_farm, contoso.local of sp_farm@contoso.local), else Mono's default LDAP host.
        /// </summary>
        public static string MachineDomain
        {
            get
            {
                Account farm = FarmAccount;
                string login = farm == null ? string.Empty : farm.Login;
                if (login.IndexOf('\\') > 0)
                {
                    return login.Substring(0, login.IndexOf('\\'));
                }

                if (login.IndexOf('@') > 0)
                {
                    return login.Substring(login.IndexOf('@') + 1);
                }

                return AppDomain.CurrentDomain.GetData("System.DirectoryServices.DefaultLdapHost") as string ?? "localhost";
            }
        }

        /// <summary>Connects to the server and binds with the login (the farm account's where it is null).</summary>
        public static LdapConnection Bind(string host, int port, string login, string password)
        {
            if (login == null)
            {
                Account farm = FarmAccount;
                login = farm == null ? null : farm.Login;
                password = farm == null ? null : farm.Password;
            }

            LdapConnection connection = new LdapConnection();
            try
            {
                connection.Connect(host, port);
                connection.Bind(LdapConnection.Ldap_V3, login ?? string.Empty, password ?? string.Empty);
                return connection;
            }
            catch
            {
                Close(connection);
                throw;
            }
        }

        public static void Close(LdapConnection connection)
        {
            if (connection != null && connection.Connected)
            {
                connection.Disconnect();
            }
        }

        /// <summary>The first value of the entry's attribute, or null.</summary>
        public static string Value(LdapEntry entry, string attribute)
        {
            LdapAttribute value = entry == null ? null : entry.getAttribute(attribute);
            return value == null ? null : value.StringValue;
        }

        /// <summary>The server's rootDSE.</summary>
        public static LdapEntry RootDse(LdapConnection connection)
        {
            return connection.Read(string.Empty, new[] { "*" });
        }

        /// <summary>The entries under the base that match the filter.</summary>
        public static List<LdapEntry> Search(LdapConnection connection, string searchBase, int scope, string filter, params string[] attributes)
        {
            LdapSearchConstraints constraints = new LdapSearchConstraints { MaxResults = 0 };
            LdapSearchResults results = connection.Search(searchBase, scope, filter, attributes, false, constraints);
            List<LdapEntry> entries = new List<LdapEntry>();
            while (results.hasMore())
            {
                entries.Add(results.next());
            }

            return entries;
        }

        /// <summary>The DNS name of a naming context: contoso.local of DC=contoso,DC=local.</summary>
        public static string DnsName(string dn)
        {
            return string.Join(".", dn.Split(',').Select(p => p.Trim())
                .Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p.Substring(3)).ToArray());
        }

        /// <summary>A DirectoryEntry (Mono's) on the path, bound as the farm account.</summary>
        public static sds::System.DirectoryServices.DirectoryEntry Entry(string path)
        {
            Account farm = FarmAccount;
            return farm == null ? new sds::System.DirectoryServices.DirectoryEntry(path) : new sds::System.DirectoryServices.DirectoryEntry(path, farm.Login, farm.Password);
        }

        /// <summary>
        /// Puts the real values of the binary attributes among the loaded ones (the text Mono made of them is lossy): reads them
        /// again as bytes, one byte[] per value, into each attribute's list of values. Reads over the connection the values
        /// came over, or, once that is closed, a new one to the same server with the login given (the farm account's when null).
        /// </summary>
        /// <param name="names">The loaded attributes' names.</param>
        /// <param name="values">An attribute's list of values.</param>
        /// <param name="connection">The connection the values were read over.</param>
        /// <param name="path">The object's LDAP URL (ldap://host:port/DN).</param>
        /// <param name="dn">The object's distinguished name.</param>
        public static void ReadBinaryValues(IEnumerable names, Func<string, IList> values, LdapConnection connection, string path, string dn, string login, string password)
        {
            string[] lossy = names.Cast<string>().Where(n => values(n).Cast<object>().Any(v => v is string)).ToArray();
            if (lossy.Length == 0)
            {
                return;
            }

            LdapUrl url = new LdapUrl(path);
            LdapConnection own = null;
            Func<LdapConnection> connect = () => connection != null && connection.Connected ? connection : own ?? (own = Bind(url.Host, url.Port, login, password));
            try
            {
                HashSet<string> binary = BinaryAttributesOf(url.Host + ":" + url.Port, connect);
                lossy = lossy.Where(n => binary.Contains(n)).ToArray();
                if (lossy.Length == 0)
                {
                    return;
                }

                LdapEntry entry = connect().Read(dn, lossy);
                foreach (string name in lossy)
                {
                    LdapAttribute attribute = entry.getAttribute(name);
                    IList list = values(name);
                    list.Clear();
                    if (attribute != null)
                    {
                        foreach (sbyte[] value in attribute.ByteValueArray)
                        {
                            byte[] bytes = new byte[value.Length];
                            Buffer.BlockCopy(value, 0, bytes, 0, value.Length);
                            list.Add(bytes);
                        }
                    }
                }
            }
            finally
            {
                Close(own);
            }
        }

        /// <summary>The inner list of a collection of Mono's (CollectionBase or ReadOnlyCollectionBase), which takes values without the collection's own checks.</summary>
        public static IList InnerList(object collection)
        {
            return (IList)(collection is CollectionBase ? CollectionInnerList : ReadOnlyCollectionInnerList).GetValue(collection, null);
        }

        /// <summary>A non-public property or field of Mono's, read by reflection.</summary>
        public static object Get(object instance, string member)
        {
            for (Type type = instance.GetType(); type != null; type = type.BaseType)
            {
                PropertyInfo property = type.GetProperty(member, NonPublicMember);
                if (property != null)
                {
                    return property.GetValue(instance, null);
                }

                FieldInfo field = type.GetField(member, NonPublicMember);
                if (field != null)
                {
                    return field.GetValue(instance);
                }
            }

            throw new MissingMemberException(instance.GetType().FullName, member);
        }

        /// <summary>A non-public field of Mono's, set by reflection.</summary>
        public static void Set(object instance, string field, object value)
        {
            Type type = instance.GetType();
            while (type.GetField(field, NonPublicMember) == null && type.BaseType != null)
            {
                type = type.BaseType;
            }

            type.GetField(field, NonPublicMember).SetValue(instance, value);
        }

        /// <summary>The names of the binary attributes in the schema of the server (host:port), read once per server.</summary>
        private static HashSet<string> BinaryAttributesOf(string server, Func<LdapConnection> connect)
        {
            lock (BinaryAttributes)
            {
                HashSet<string> names;
                if (!BinaryAttributes.TryGetValue(server, out names))
                {
                    LdapConnection connection = connect();
                    string schema = Value(connection.Read(string.Empty, new[] { "schemaNamingContext" }), "schemaNamingContext");
                    names = new HashSet<string>(Search(connection, schema, LdapConnection.SCOPE_ONE, BinarySyntaxFilter, "lDAPDisplayName")
                        .Select(e => Value(e, "lDAPDisplayName")).Where(n => n != null), StringComparer.OrdinalIgnoreCase);
                    BinaryAttributes[server] = names;
                }

                return names;
            }
        }
    }
}
