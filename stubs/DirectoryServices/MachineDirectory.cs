// The directory stand-in's own plumbing (no stand-in of its own): the identity SharePoint's processes run as (the farm's
// service account, read from $AD_DIR/farm-account), the machine's domain, LDAP connections through Mono's
// Novell.Directory.Ldap, and the syntaxes of the schema's attributes: the values of binary ones, which Mono's
// System.DirectoryServices turns into lossy text, this stand-in reads again as bytes; those of Boolean, Integer and time
// ones, which Mono leaves as text, it gives a DirectoryEntry typed as .NET does; values of any type it writes as LDAP's
// text or bytes. Not Microsoft's code.
extern alias sds;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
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

    /// <summary>An LDAP connection whose Disconnect lets its reader thread end by itself first (MachineDirectory.StopReader).</summary>
    internal sealed class GracefulLdapConnection : LdapConnection
    {
        public override void Disconnect()
        {
            MachineDirectory.StopReader(this);
            try
            {
                base.Disconnect();
            }
            catch (NullReferenceException)
            {
                // Its reader shut the connection down meanwhile.
            }
        }
    }

    /// <summary>The directory as the processes of this machine (a farm server in the domain) reach it.</summary>
    internal static class MachineDirectory
    {
        public const string SystemDirectoryServices = "System.DirectoryServices, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";

        public const string SystemDirectoryServicesAccountManagement = "System.DirectoryServices.AccountManagement, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";

        public const string SystemWeb = "System.Web, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";

        public const int LdapPort = 389;

        public const int GlobalCatalogPort = 3268;

        // Attribute syntaxes whose values .NET returns as byte[] (octet string, NT security descriptor, SID) or, through a
        // DirectoryEntry, typed: bool (Boolean), int (Integer, enumeration), DateTime (UTC and generalized time).
        private const string TypedSyntaxFilter = "(|(attributeSyntax=2.5.5.10)(attributeSyntax=2.5.5.15)(attributeSyntax=2.5.5.17)"
            + "(attributeSyntax=2.5.5.8)(attributeSyntax=2.5.5.9)(attributeSyntax=2.5.5.11))";

        private const string BooleanSyntax = "2.5.5.8";

        private const string IntegerSyntax = "2.5.5.9";

        private const string TimeSyntax = "2.5.5.11";

        // The oMSyntax of UTC time (two-digit years); generalized time's is 24.
        private const string UtcTimeOMSyntax = "23";

        private const BindingFlags NonPublicMember = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        // Novell's connection inside an LdapConnection, its socket and its reader thread.
        private static readonly FieldInfo LdapConnectionConnection = typeof(LdapConnection).GetField("conn", BindingFlags.NonPublic | BindingFlags.Instance);

        private static readonly FieldInfo ConnectionSocket = LdapConnectionConnection.FieldType.GetField("socket", BindingFlags.NonPublic | BindingFlags.Instance);

        private static readonly FieldInfo ConnectionReader = LdapConnectionConnection.FieldType.GetField("reader", BindingFlags.NonPublic | BindingFlags.Instance);

        private static readonly PropertyInfo CollectionInnerList = typeof(CollectionBase).GetProperty("InnerList", BindingFlags.NonPublic | BindingFlags.Instance);

        private static readonly PropertyInfo ReadOnlyCollectionInnerList = typeof(ReadOnlyCollectionBase).GetProperty("InnerList", BindingFlags.NonPublic | BindingFlags.Instance);

        // Per server (host:port): the typed attributes' names and their attributeSyntax, with ":" and the oMSyntax for time.
        private static readonly Dictionary<string, Dictionary<string, string>> TypedAttributes = new Dictionary<string, Dictionary<string, string>>();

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

            LdapConnection connection = new GracefulLdapConnection();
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

        /// <summary>Closes the connection, its reader thread first (StopReader).</summary>
        public static void Close(LdapConnection connection)
        {
            if (connection == null || !connection.Connected)
            {
                return;
            }

            StopReader(connection);
            try
            {
                connection.Disconnect();
            }
            catch (Exception)
            {
                // Its reader may have shut the connection down meanwhile.
            }
        }

        /// <summary>
        /// Lets the reader thread of a connection end by itself: Novell's Disconnect aborts it while it waits in a read of the
        /// socket, which now and then crashes Mono (SIGSEGV, about once in some hundred connections here) or races with its
        /// own shutdown (NullReferenceException); with the socket's receiving side shut down first, the read ends and so does
        /// the reader, and Disconnect has nothing to abort.
        /// </summary>
        public static void StopReader(LdapConnection connection)
        {
            try
            {
                object inner = LdapConnectionConnection.GetValue(connection);
                TcpClient socket = inner == null ? null : ConnectionSocket.GetValue(inner) as TcpClient;
                Thread reader = inner == null ? null : ConnectionReader.GetValue(inner) as Thread;
                if (socket != null && socket.Client != null && reader != null && reader.IsAlive && reader != Thread.CurrentThread)
                {
                    socket.Client.Shutdown(SocketShutdown.Receive);
                    reader.Join(2000);
                }
            }
            catch (Exception)
            {
                // Disconnect alone, then.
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
        /// Gives the entry of a search result the credentials of the search root (the farm account's where the root has none),
        /// with which it binds a connection of its own once the searcher's is closed (Reconnect).
        /// </summary>
        public static void GiveCredentials(sds::System.DirectoryServices.DirectoryEntry entry, sds::System.DirectoryServices.DirectoryEntry root)
        {
            if (entry == null || !string.IsNullOrEmpty(entry.Username))
            {
                return;
            }

            Account farm = FarmAccount;
            if (root != null && !string.IsNullOrEmpty(root.Username))
            {
                entry.Username = root.Username;
                entry.Password = (string)Get(root, "_Password");
                entry.AuthenticationType = root.AuthenticationType;
            }
            else if (farm != null)
            {
                entry.Username = farm.Login;
                entry.Password = farm.Password;
            }
        }

        /// <summary>
        /// Gives the entry a connection of its own, bound with its credentials (the farm account's where it has none), where it
        /// has none or a closed one (that of the searcher it came from): Mono would use the closed one, or bind one whose
        /// Disconnect aborts its reader (StopReader).
        /// </summary>
        public static void Reconnect(sds::System.DirectoryServices.DirectoryEntry entry)
        {
            LdapConnection connection = (LdapConnection)Get(entry, "_conn");
            if ((connection != null && connection.Connected) || string.IsNullOrEmpty(entry.Path) || (bool)Get(entry, "Nflag"))
            {
                return;
            }

            GiveCredentials(entry, null);
            LdapUrl url = new LdapUrl((string)Get(entry, "ADsPath"));
            Set(entry, "_conn", Bind(url.Host, url.Port, entry.Username, (string)Get(entry, "_Password")));
        }

        /// <summary>
        /// Puts the real values of the binary attributes among the loaded ones (the text Mono made of them is lossy): reads them
        /// again as bytes, one byte[] per value, into each attribute's list of values; typed, also turns the text of Boolean,
        /// Integer and time attributes into bool, int and DateTime values, as .NET's DirectoryEntry gives them. Reads over the
        /// connection the values came over, or, once that is closed, a new one to the same server with the login given (the
        /// farm account's when null).
        /// </summary>
        /// <param name="names">The loaded attributes' names.</param>
        /// <param name="values">An attribute's list of values.</param>
        /// <param name="connection">The connection the values were read over.</param>
        /// <param name="path">The object's LDAP URL (ldap://host:port/DN).</param>
        /// <param name="dn">The object's distinguished name.</param>
        public static void ReadBinaryValues(IEnumerable names, Func<string, IList> values, LdapConnection connection, string path, string dn, string login, string password, bool typed)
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
                Dictionary<string, string> syntaxes = TypedAttributesOf(url.Host + ":" + url.Port, connect);
                if (typed)
                {
                    foreach (string name in lossy.Where(n => syntaxes.ContainsKey(n) && IsTextTyped(syntaxes[n])))
                    {
                        IList list = values(name);
                        for (int i = 0; i < list.Count; i++)
                        {
                            list[i] = list[i] is string ? FromLdap((string)list[i], syntaxes[name]) : list[i];
                        }
                    }
                }

                lossy = lossy.Where(n => syntaxes.ContainsKey(n) && !IsTextTyped(syntaxes[n])).ToArray();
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

        /// <summary>
        /// The attribute with the values as LDAP has them, for the server (host:port): byte[] as bytes, bool as TRUE or FALSE,
        /// DateTime as the attribute's time (UTC time or generalized time; local times are turned into UTC, others are taken as
        /// UTC), other values as their invariant text. With no values, it takes the attribute's values away.
        /// </summary>
        public static LdapAttribute ToLdap(string name, IEnumerable values, string server, Func<LdapConnection> connect)
        {
            LdapAttribute attribute = new LdapAttribute(name);
            foreach (object value in values)
            {
                byte[] bytes = value as byte[];
                if (bytes != null)
                {
                    sbyte[] signed = new sbyte[bytes.Length];
                    Buffer.BlockCopy(bytes, 0, signed, 0, bytes.Length);
                    attribute.addValue(signed);
                }
                else if (value is bool)
                {
                    attribute.addValue((bool)value ? "TRUE" : "FALSE");
                }
                else if (value is DateTime)
                {
                    string syntax;
                    bool utcTime = TypedAttributesOf(server, connect).TryGetValue(name, out syntax) && syntax == TimeSyntax + ":" + UtcTimeOMSyntax;
                    DateTime time = (DateTime)value;
                    time = time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time;
                    attribute.addValue(time.ToString(utcTime ? "yyMMddHHmmss'Z'" : "yyyyMMddHHmmss'.0Z'", CultureInfo.InvariantCulture));
                }
                else if (value is Guid)
                {
                    byte[] guid = ((Guid)value).ToByteArray();
                    sbyte[] signed = new sbyte[guid.Length];
                    Buffer.BlockCopy(guid, 0, signed, 0, guid.Length);
                    attribute.addValue(signed);
                }
                else if (value != null)
                {
                    attribute.addValue(Convert.ToString(value, CultureInfo.InvariantCulture));
                }
            }

            return attribute;
        }

        /// <summary>A value for an LDAP search filter, with its special characters escaped.</summary>
        public static string EscapeFilterValue(string value)
        {
            StringBuilder escaped = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c == '\\' || c == '*' || c == '(' || c == ')' || c == '\0')
                {
                    escaped.AppendFormat(CultureInfo.InvariantCulture, "\\{0:x2}", (int)c);
                }
                else
                {
                    escaped.Append(c);
                }
            }

            return escaped.ToString();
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

        /// <summary>
        /// The typed attributes (binary, Boolean, Integer, time) in the schema of the server (host:port), read once per server:
        /// each name with its attributeSyntax, and for time ":" and its oMSyntax.
        /// </summary>
        private static Dictionary<string, string> TypedAttributesOf(string server, Func<LdapConnection> connect)
        {
            lock (TypedAttributes)
            {
                Dictionary<string, string> syntaxes;
                if (!TypedAttributes.TryGetValue(server, out syntaxes))
                {
                    LdapConnection connection = connect();
                    string schema = Value(connection.Read(string.Empty, new[] { "schemaNamingContext" }), "schemaNamingContext");
                    syntaxes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (LdapEntry attribute in Search(connection, schema, LdapConnection.SCOPE_ONE, TypedSyntaxFilter, "lDAPDisplayName", "attributeSyntax", "oMSyntax"))
                    {
                        string name = Value(attribute, "lDAPDisplayName"), syntax = Value(attribute, "attributeSyntax");
                        if (name != null && syntax != null)
                        {
                            syntaxes[name] = syntax == TimeSyntax ? syntax + ":" + Value(attribute, "oMSyntax") : syntax;
                        }
                    }

                    TypedAttributes[server] = syntaxes;
                }

                return syntaxes;
            }
        }

        /// <summary>Whether the values of the syntax are text that .NET types (Boolean, Integer, time) rather than bytes.</summary>
        private static bool IsTextTyped(string syntax)
        {
            return syntax == BooleanSyntax || syntax == IntegerSyntax || syntax.StartsWith(TimeSyntax, StringComparison.Ordinal);
        }

        /// <summary>The value of LDAP's text in the syntax: bool, int or DateTime (UTC); the text itself where it does not parse.</summary>
        private static object FromLdap(string text, string syntax)
        {
            if (syntax == BooleanSyntax)
            {
                return string.Equals(text, "TRUE", StringComparison.OrdinalIgnoreCase) ? true : string.Equals(text, "FALSE", StringComparison.OrdinalIgnoreCase) ? (object)false : text;
            }

            if (syntax == IntegerSyntax)
            {
                int number;
                return int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number) ? number : (object)text;
            }

            // Generalized time (yyyyMMddHHmmss[.f][Z]) or UTC time (yyMMddHHmm[ss]Z).
            DateTime time;
            string[] formats = { "yyyyMMddHHmmss.FFFFFFF'Z'", "yyyyMMddHHmmss'Z'", "yyyyMMddHHmmss.FFFFFFF", "yyyyMMddHHmmss", "yyMMddHHmmss'Z'", "yyMMddHHmm'Z'" };
            return DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time)
                ? DateTime.SpecifyKind(time, DateTimeKind.Unspecified) : (object)text;
        }
    }
}
