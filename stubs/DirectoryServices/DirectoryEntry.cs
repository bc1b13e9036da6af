// Stand-in for the members of System.DirectoryServices' DirectoryEntry, SearchResult and DirectorySearcher that Mono gets
// wrong or lacks: DirectoryEntry.NativeObject (not implemented), DirectorySearcher.Asynchronous (missing), the entries of
// search results (Mono's share the searcher's connection, which its Dispose closes, and have no credentials of their own,
// where .NET's have the search root's), binary attribute values (objectSid, thumbnailPhoto, ...), which Mono
// turns into lossy text where .NET gives byte[], a DirectoryEntry's Boolean, Integer and time values, which Mono leaves as
// text where .NET gives bool, int and DateTime, and DirectoryEntry.CommitChanges, where Mono writes text only (a byte[], an
// int or a bool throws InvalidCastException) and lets a cleared property be. The parts' calls of these members are pointed
// here at build (DirectoryServices.targets): each becomes a call of the static method of the same name, with the instance
// first; Mono's types keep the rest. Not Microsoft's code.
extern alias sds;

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using DirectoryServices;
using Novell.Directory.Ldap;
using DirectoryServicesCOMException = sds::System.DirectoryServices.DirectoryServicesCOMException;
using Entry = sds::System.DirectoryServices.DirectoryEntry;
using PropertyCollection = sds::System.DirectoryServices.PropertyCollection;
using PropertyValueCollection = sds::System.DirectoryServices.PropertyValueCollection;
using ResultPropertyCollection = sds::System.DirectoryServices.ResultPropertyCollection;
using Result = sds::System.DirectoryServices.SearchResult;
using Searcher = sds::System.DirectoryServices.DirectorySearcher;
using SearchResultCollection = sds::System.DirectoryServices.SearchResultCollection;

namespace System.DirectoryServices
{
    /// <summary>The members of DirectoryEntry that Mono lacks.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServices)]
    public static class DirectoryEntry
    {
        // The properties of entries that had values on the server when the part last saw them: once cleared (Mono's Clear
        // marks nothing for the server), CommitChanges takes their values away, as .NET does.
        private static readonly ConditionalWeakTable<PropertyValueCollection, object> Loaded = new ConditionalWeakTable<PropertyValueCollection, object>();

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
        /// connection (or, once it is closed, a new one with the entry's credentials), and those of its Boolean, Integer and
        /// time attributes as bool, int and DateTime.
        /// </summary>
        public static PropertyCollection get_Properties(Entry entry)
        {
            MachineDirectory.Reconnect(entry);
            PropertyCollection properties = entry.Properties;
            if (!(bool)MachineDirectory.Get(entry, "Nflag"))
            {
                // Values set since they were read are the caller's, to be written as they are.
                string[] read = properties.PropertyNames.Cast<string>().Where(n => !(bool)MachineDirectory.Get(properties[n], "Mbit")).ToArray();
                MachineDirectory.ReadBinaryValues(read, n => MachineDirectory.InnerList(properties[n]), (LdapConnection)MachineDirectory.Get(entry, "conn"),
                    (string)MachineDirectory.Get(entry, "ADsPath"), (string)MachineDirectory.Get(entry, "Fdn"), entry.Username, (string)MachineDirectory.Get(entry, "_Password"), true);
                foreach (string name in properties.PropertyNames)
                {
                    PropertyValueCollection values = properties[name];
                    if (values.Count > 0 && !(bool)MachineDirectory.Get(values, "Mbit"))
                    {
                        Loaded.Remove(values);
                        Loaded.Add(values, null);
                    }
                }
            }

            return properties;
        }

        /// <summary>
        /// Writes the changed properties of the entry to the directory in one modification, as .NET does: a property set
        /// anew replaces the attribute's values (byte[] as bytes, bool, int, DateTime and other values as LDAP's text); a
        /// property emptied, by Clear as well, takes them away. A new entry (Children.Add), or one that writes each change
        /// as it is made (UsePropertyCache false), is Mono's. Throws UnauthorizedAccessException where the account may not
        /// write, DirectoryServicesCOMException where the directory refuses the values, COMException when the server cannot
        /// be reached.
        /// </summary>
        public static void CommitChanges(Entry entry)
        {
            MachineDirectory.Reconnect(entry);
            PropertyCollection properties = (PropertyCollection)MachineDirectory.Get(entry, "_Properties");
            if (!entry.UsePropertyCache || (bool)MachineDirectory.Get(entry, "Nflag") || properties == null)
            {
                entry.CommitChanges();
                return;
            }

            LdapConnection connection = (LdapConnection)MachineDirectory.Get(entry, "conn");
            LdapUrl url = new LdapUrl((string)MachineDirectory.Get(entry, "ADsPath"));
            List<PropertyValueCollection> changed = new List<PropertyValueCollection>();
            List<LdapModification> modifications = new List<LdapModification>();
            foreach (string name in properties.PropertyNames)
            {
                PropertyValueCollection values = properties[name];
                object loaded;
                if ((bool)MachineDirectory.Get(values, "Mbit") || (values.Count == 0 && Loaded.TryGetValue(values, out loaded)))
                {
                    // A replace with no values takes the attribute away, and does nothing where it has none.
                    modifications.Add(new LdapModification(LdapModification.REPLACE, MachineDirectory.ToLdap(name, values, url.Host + ":" + url.Port, () => connection)));
                    changed.Add(values);
                }
            }

            if (modifications.Count == 0)
            {
                return;
            }

            try
            {
                connection.Modify((string)MachineDirectory.Get(entry, "Fdn"), modifications.ToArray());
            }
            catch (LdapException e)
            {
                switch (e.ResultCode)
                {
                    case LdapException.INSUFFICIENT_ACCESS_RIGHTS:
                        throw new UnauthorizedAccessException("Access is denied.", e);
                    case LdapException.CONNECT_ERROR:
                    case LdapException.SERVER_DOWN:
                        throw new COMException("The server is not operational.", unchecked((int)0x8007203A));
                    default:
                        throw new DirectoryServicesCOMException(e.LdapErrorMessage ?? e.Message);
                }
            }

            foreach (PropertyValueCollection values in changed)
            {
                MachineDirectory.Set(values, "_Mbit", false);
                Loaded.Remove(values);
                if (values.Count > 0)
                {
                    Loaded.Add(values, null);
                }
            }
        }
    }

    /// <summary>The members of SearchResult that Mono gets wrong.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServices)]
    public static class SearchResult
    {
        /// <summary>
        /// Mono's properties of the result, with the values of its binary attributes as byte[], read over the search's
        /// connection (or, once it is closed, a new one with the search root's credentials, the farm account's where it had none).
        /// </summary>
        public static ResultPropertyCollection get_Properties(Result result)
        {
            ResultPropertyCollection properties = result.Properties;
            Entry entry = (Entry)MachineDirectory.Get(result, "_Entry");
            MachineDirectory.ReadBinaryValues(properties.PropertyNames, n => MachineDirectory.InnerList(properties[n]), (LdapConnection)MachineDirectory.Get(entry, "_conn"),
                result.Path, (string)MachineDirectory.Get(entry, "Fdn"), entry.Username, (string)MachineDirectory.Get(entry, "_Password"), false);
            return properties;
        }
    }

    /// <summary>The members of DirectorySearcher that Mono lacks or gets wrong.</summary>
    [TypeForwardedFrom(MachineDirectory.SystemDirectoryServices)]
    public static class DirectorySearcher
    {
        /// <summary>
        /// Mono's first result, whose entry has the search root's credentials, as .NET's has; the searcher's connection is
        /// closed once the results are read (MachineDirectory.Close), the entries bind their own (MachineDirectory.Reconnect).
        /// </summary>
        public static Result FindOne(Searcher searcher)
        {
            Result result = searcher.FindOne();
            Credit(searcher, result == null ? new Result[0] : new[] { result });
            return result;
        }

        /// <summary>Mono's results, whose entries have the search root's credentials, as .NET's have; as FindOne.</summary>
        public static SearchResultCollection FindAll(Searcher searcher)
        {
            SearchResultCollection results = searcher.FindAll();
            Credit(searcher, results.Cast<Result>());
            return results;
        }

        private static void Credit(Searcher searcher, IEnumerable<Result> results)
        {
            foreach (Result result in results)
            {
                MachineDirectory.GiveCredentials((Entry)MachineDirectory.Get(result, "_Entry"), searcher.SearchRoot);
            }

            MachineDirectory.Close((LdapConnection)MachineDirectory.Get(searcher, "_conn"));
        }

        /// <summary>
        /// Whether the server returns the results while the caller reads them rather than all at once: Mono's searcher
        /// reads the whole result (page by page) when asked, which the caller cannot tell apart, so there is nothing to set.
        /// </summary>
        public static void set_Asynchronous(Searcher searcher, bool value)
        {
        }
    }
}
