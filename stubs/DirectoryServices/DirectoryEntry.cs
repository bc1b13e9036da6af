// Stand-in for the members of System.DirectoryServices' DirectoryEntry, SearchResult and DirectorySearcher that Mono gets
// wrong or lacks: DirectoryEntry.NativeObject (not implemented), DirectorySearcher.Asynchronous (missing), and binary attribute values (objectSid, thumbnailPhoto, ...), which Mono
// turns into lossy text where .NET gives byte[]. The parts' calls of these members are pointed here at build
// (DirectoryServices.targets): each becomes a call of the static method of the same name, with the instance first; Mono's
// types keep the rest. Not Microsoft's code.
extern alias sds;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using DirectoryServices;
using Novell.Directory.Ldap;
using DirectoryServicesCOMException = sds::System.DirectoryServices.DirectoryServicesCOMException;
using Entry = sds::System.DirectoryServices.DirectoryEntry;
using PropertyCollection = sds::System.DirectoryServices.PropertyCollection;
using ResultPropertyCollection = sds::System.DirectoryServices.ResultPropertyCollection;
using Result = sds::System.DirectoryServices.SearchResult;
using Searcher = sds::System.DirectoryServices.DirectorySearcher;

namespace System.DirectoryServices
{
    /// <summary>The members of DirectoryEntry that Mono lacks.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServices)]
    public static class DirectoryEntry
    {
        /// <summary>
        /// Binds the entry, as ADSI does: connects to its server with its credentials (the farm account's where it has none,
        /// which the entry then keeps) and reads its object. A serverless path (LDAP://DC=contoso,DC=local) gets its domain
        /// as server; a path without an object (LDAP://CONTOSO) gets the server's domain naming context; the entry's Path
        /// then names them. Returns the object read (Novell's LdapEntry); throws DirectoryServicesCOMException as .NET does
        /// for a wrong password or a missing object, COMException when the server cannot be reached.
        /// </summary>
        public static object get_NativeObject(Entry entry)
        {
            string path = entry.Path ?? string.Empty;
            if (!path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
            {
                throw new COMException("Unknown error (0x80005000)", unchecked((int)0x80005000));
            }

            string server = path.Substring(7), dn = string.Empty;
            if (server.Split('/')[0].IndexOf('=') >= 0)
            {
                dn = server;
                server = MachineDirectory.DnsName(dn);
            }
            else if (server.IndexOf('/') >= 0)
            {
                dn = server.Substring(server.IndexOf('/') + 1);
                server = server.Substring(0, server.IndexOf('/'));
            }

            string host = server;
            int port = MachineDirectory.LdapPort;
            if (server.IndexOf(':') >= 0)
            {
                host = server.Substring(0, server.IndexOf(':'));
                port = int.Parse(server.Substring(server.IndexOf(':') + 1));
            }

            bool rebind = false;
            Account farm = MachineDirectory.FarmAccount;
            if (string.IsNullOrEmpty(entry.Username) && farm != null)
            {
                entry.Username = farm.Login;
                entry.Password = farm.Password;
                rebind = true;
            }

            LdapConnection connection = null;
            try
            {
                // .NET's Password has no getter; Mono keeps it in _Password.
                connection = MachineDirectory.Bind(host, port, entry.Username, (string)MachineDirectory.Get(entry, "_Password"));
                if (dn.Length == 0)
                {
                    dn = MachineDirectory.Value(connection.Read(string.Empty, new[] { "defaultNamingContext" }), "defaultNamingContext");
                }

                LdapEntry bound = connection.Read(dn, new[] { "objectClass" });
                string boundPath = string.Format("LDAP://{0}/{1}", server, dn);
                if (!string.Equals(boundPath, path, StringComparison.Ordinal) || rebind)
                {
                    // Mono connects again with the new path and credentials on its next use of the entry, and loads the object anew.
                    if (!string.Equals(boundPath, path, StringComparison.Ordinal))
                    {
                        entry.Path = boundPath;
                        MachineDirectory.Set(entry, "_Fdn", null);
                        MachineDirectory.Set(entry, "_Properties", null);
                    }

                    MachineDirectory.Close((LdapConnection)MachineDirectory.Get(entry, "_conn"));
                    MachineDirectory.Set(entry, "_conn", null);
                }

                return bound;
            }
            catch (LdapException e)
            {
                switch (e.ResultCode)
                {
                    case LdapException.INVALID_CREDENTIALS:
                        throw new DirectoryServicesCOMException("The user name or password is incorrect.");
                    case LdapException.NO_SUCH_OBJECT:
                        throw new DirectoryServicesCOMException("There is no such object on the server.");
                    case LdapException.CONNECT_ERROR:
                    case LdapException.SERVER_DOWN:
                        throw new COMException("The server is not operational.", unchecked((int)0x8007203A));
                    default:
                        throw new DirectoryServicesCOMException(e.LdapErrorMessage ?? e.Message);
                }
            }
            finally
            {
                MachineDirectory.Close(connection);
            }
        }

        /// <summary>
        /// Mono's properties of the entry, with the values of its binary attributes as byte[], read again over the entry's
        /// connection (or, once it is closed, a new one with the entry's credentials).
        /// </summary>
        public static PropertyCollection get_Properties(Entry entry)
        {
            PropertyCollection properties = entry.Properties;
            if (!(bool)MachineDirectory.Get(entry, "Nflag"))
            {
                MachineDirectory.ReadBinaryValues(properties.PropertyNames, n => MachineDirectory.InnerList(properties[n]), (LdapConnection)MachineDirectory.Get(entry, "conn"),
                    (string)MachineDirectory.Get(entry, "ADsPath"), (string)MachineDirectory.Get(entry, "Fdn"), entry.Username, (string)MachineDirectory.Get(entry, "_Password"));
            }

            return properties;
        }
    }

    /// <summary>The members of SearchResult that Mono gets wrong.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServices)]
    public static class SearchResult
    {
        /// <summary>
        /// Mono's properties of the result, with the values of its binary attributes as byte[], read over the search's
        /// connection (or, once the searcher is disposed, a new one as the farm account).
        /// </summary>
        public static ResultPropertyCollection get_Properties(Result result)
        {
            ResultPropertyCollection properties = result.Properties;
            Entry entry = (Entry)MachineDirectory.Get(result, "_Entry");
            MachineDirectory.ReadBinaryValues(properties.PropertyNames, n => MachineDirectory.InnerList(properties[n]), (LdapConnection)MachineDirectory.Get(entry, "_conn"),
                result.Path, (string)MachineDirectory.Get(entry, "Fdn"), null, null);
            return properties;
        }
    }

    /// <summary>The members of DirectorySearcher that Mono lacks.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServices)]
    public static class DirectorySearcher
    {
        /// <summary>
        /// Whether the server returns the results while the caller reads them rather than all at once: Mono's searcher
        /// reads the whole result (page by page) when asked, which the caller cannot tell apart, so there is nothing to set.
        /// </summary>
        public static void set_Asynchronous(Searcher searcher, bool value)
        {
        }
    }
}
