/*
 * Collects enabled person accounts from the current forest's global catalog and from each trusted
 * domain into one users table, and records their attributes in an XmlUserDetails store keyed by
 * SID. LoadUsers runs the searches, AddUsersToDT adds a row for each unseen SID and copies every
 * returned attribute, and GetDNFromCNDomain turns DNS domain names into DC= paths. The table is
 * returned as XML text, and the attribute store goes out through xmls. Domains whose search failed
 * are appended to the caller's unreachabledn list. No search runs when the application pool
 * account is reported as local.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Text;
using System.IO;

namespace HarePoint.UserCatalog
{
    public static class ADUsersLoader
    {
        /// <summary>
        /// xml is parsed into the store that AddUsersToDT fills. LDAPFilter is placed inside the
        /// search's AND clause, so it must be empty or made of parenthesized LDAP conditions such
        /// as "(department=Sales)".
        /// </summary>
        public static string LoadUsers(List<string> unreachabledn, string xml,out string xmls, Credentials useradmin, string LDAPFilter, bool DebugMode)
        {
            XmlUserDetails d = new XmlUserDetails(xml);

            // Returns empty outputs without searching when Helpers reports the application pool
            // account as local. The warning is logged only in debug mode.
            if (Helpers.IsAppPoolUserLocal(useradmin))
            {
                xmls = "";
                if (DebugMode)            
                    Logging.LogMessage("Warning", string.Format("Can't load Active directory users, because application pool user account is local!"));
                return "";
            }
            else
            {
                usercatalogDS.UsersDataTable dt = new usercatalogDS.UsersDataTable();
                // Stays empty if the forest lookup fails before it is set, and in that case
                // nothing is added to unreachabledn.
                string dn = "";
                try
                {
                    Forest currentForest = Forest.GetCurrentForest();
                    // A root domain "corp.example.com" gives "DC=corp,DC=example,DC=com". This
                    // path is used only to report the forest as unreachable.
                    dn = GetDNFromCNDomain(currentForest.RootDomain.Name);
                    GlobalCatalog gc = currentForest.FindGlobalCatalog();

                    if (DebugMode)
                        Logging.LogMessage("Info", string.Format("Starting directory search in forest {0}.", gc.Forest.Name));

                    DirectorySearcher searcher = gc.GetDirectorySearcher();
                    searcher.CacheResults = true;
                    searcher.Asynchronous = true;
                    // A page size turns on paged retrieval, so results beyond the server's
                    // per-query limit are still returned. The trusted-domain search below sets no
                    // page size.
                    searcher.PageSize = 1000;
                    // The bitwise-AND matching rule leaves out accounts whose userAccountControl
                    // has the ACCOUNTDISABLE flag (2) set, so only enabled person objects match.
                    searcher.Filter = string.Format("(&(objectClass=user)(objectCategory=person)(!(userAccountControl:1.2.840.113556.1.4.803:=2)){0})", LDAPFilter);
                    // Each attribute listed here that a user has a value for ends up in the
                    // attribute store under that user's SID.
                    searcher.PropertiesToLoad.Add("distinguishedName");
                    searcher.PropertiesToLoad.Add("cn");
                    searcher.PropertiesToLoad.Add("objectSid");
                    searcher.PropertiesToLoad.Add("objectSid");
                    searcher.PropertiesToLoad.Add("givenName");
                    searcher.PropertiesToLoad.Add("initials");
                    searcher.PropertiesToLoad.Add("sn");
                    searcher.PropertiesToLoad.Add("displayName");
                    searcher.PropertiesToLoad.Add("description");
                    searcher.PropertiesToLoad.Add("physicalDeliveryOfficeName");
                    searcher.PropertiesToLoad.Add("telephoneNumber");
                    searcher.PropertiesToLoad.Add("mail");
                    searcher.PropertiesToLoad.Add("wWWHomePage");
                    searcher.PropertiesToLoad.Add("streetAddress");
                    searcher.PropertiesToLoad.Add("postOfficeBox");
                    searcher.PropertiesToLoad.Add("l");
                    searcher.PropertiesToLoad.Add("st");
                    searcher.PropertiesToLoad.Add("postalCode");
                    searcher.PropertiesToLoad.Add("co");
                    searcher.PropertiesToLoad.Add("homePhone");
                    searcher.PropertiesToLoad.Add("pager");
                    searcher.PropertiesToLoad.Add("mobile");
                    searcher.PropertiesToLoad.Add("facsimileTelephoneNumber");
                    searcher.PropertiesToLoad.Add("ipPhone");
                    searcher.PropertiesToLoad.Add("info");
                    searcher.PropertiesToLoad.Add("title");
                    searcher.PropertiesToLoad.Add("department");
                    searcher.PropertiesToLoad.Add("company");
                    searcher.PropertiesToLoad.Add("msRTCSIP-PrimaryUserAddress");
                    searcher.PropertiesToLoad.Add("manager");
                    
                    SearchResultCollection searchResultCollection = searcher.FindAll();

                    // Rows and attributes are added to dt and d in place, so later searches see
                    // these SIDs.
                    AddUsersToDT(dt, searchResultCollection, d, DebugMode);
                    searchResultCollection.Dispose();
                }
                catch (Exception problem)
                {
                    // A failure anywhere in the forest search is logged only in debug mode and
                    // does not stop the trusted-domain searches.
                    if (DebugMode)
                        Logging.LogMessage("Error", string.Format("Unable to perform directory search! {0}.", problem.Message));
                    
                    if (dn.Length>0)
                        unreachabledn.Add(dn);
                }

                // Each trusted domain is searched separately. A failure is caught inside the loop,
                // so the remaining domains still run.
                string[] trusteddomains = ADHelper.GetTrustedDomainsNames();

                foreach (var  item in trusteddomains)
                {                   
                    string trusteddn = GetDNFromCNDomain(item);

                    if (DebugMode)
                        Logging.LogMessage("Info", string.Format("Starting directory search in trusted domain {0}.", item));

                    try
                    {
                        DirectoryEntry tde=null;
                        try
                        {
                             // Binds by the domain's DC= path and passes no credentials object.
                             tde = Helpers.GetDirectoryEntryByDN(trusteddn, null);
                        }
                        catch (Exception problem)
                        {
                            // Logged even outside debug mode. With tde left null the domain is
                            // skipped and is not added to unreachabledn.
                            Logging.LogMessage("Error", string.Format("Unable to get DE! {0}.", problem.Message));
                        }

                        if (tde!=null)
                        {
                            // Searches from the domain's root entry and loads only
                            // distinguishedName, cn and objectSid, so users from trusted domains
                            // get just those attributes in the store.
                            DirectorySearcher searcher = new DirectorySearcher(tde);
                            searcher.CacheResults = true;
                            searcher.Asynchronous = true;
                            searcher.Filter = string.Format("(&(objectClass=user)(objectCategory=person)(!(userAccountControl:1.2.840.113556.1.4.803:=2)){0})", LDAPFilter);
                            searcher.PropertiesToLoad.Add("distinguishedName");
                            searcher.PropertiesToLoad.Add("cn");
                            searcher.PropertiesToLoad.Add("objectSid");
                            SearchResultCollection searchResultCollection = searcher.FindAll();

                            AddUsersToDT(dt, searchResultCollection, d, DebugMode);
                            
                            searchResultCollection.Dispose();
                        }
                        
                    }
                    catch(Exception problem)
                    {
                        if (DebugMode)
                            Logging.LogMessage("Error", string.Format("Unable to perform directory search! {0}.",  problem.Message));

                        // Records the domain's DC= path so the caller can see which domain could
                        // not be searched.
                        if (trusteddn.Length > 0)
                            unreachabledn.Add(trusteddn);
                    }
                }
                StringBuilder SB = new StringBuilder();
                using (StringWriter s = new StringWriter(SB))
                {
                    // Serializes the whole table, with users from every searched source, into the
                    // builder behind s. xmls is then taken from the same store the searches
                    // filled.
                    dt.WriteXml(s);
                    xmls = d.GetXmlData();
                    return SB.ToString();
                }
            }
        }
        /// <summary>
        /// Adds the users of one result set. Rows are keyed by SID: a SID that is already in dt,
        /// for example a user found through both the global catalog and a trusted domain, gets no
        /// second row, but its attributes are still written to xud again.
        /// </summary>
        static private void AddUsersToDT(usercatalogDS.UsersDataTable dt, SearchResultCollection resultcollection, XmlUserDetails xud, bool DebugMode)
        {
            int counter = resultcollection.Count;
            if (DebugMode)
                Logging.LogMessage("Info", string.Format("{0} active directory users have been found.", counter));
                     
            int sucess = 0;

            foreach (SearchResult result in resultcollection)
            {
                string accountName;
                string accountFullName;
                string accountSid;
                string accountDN;
                Helpers.GetUserPropertiesFromLDAPResults(result, out accountName, out accountFullName, out accountSid, out accountDN);

                // Scans the whole table for each result, so the cost grows with the square of the
                // user count.
                IEnumerable<usercatalogDS.UsersRow> q = from user in dt where user.SID == accountSid select user;
                if (q.Count() == 0)
                {
                    // The row holds the DN, SID, account name and full name that Helpers took from
                    // the result. The other arguments are fixed values.
                    dt.AddUsersRow(0, accountDN, false, accountSid, accountName, -1, "User", "", accountFullName);
                    if (DebugMode)
                        Logging.LogMessage("Info", string.Format("Active directory user {0} have been added to cache.", accountName));
                }

                // Every attribute returned for this result is stored under the SID, keyed by its
                // attribute name.
                foreach (DictionaryEntry i in result.Properties)
                {
                    ResultPropertyValueCollection Value = (ResultPropertyValueCollection)i.Value;
                    if (Value.Count > 0)
                    {
                        // Only the first value of a multi-valued attribute is kept. Attributes
                        // with no values, or with a null first value, are skipped.
                        if (Value[0] != null)
                        {
                            string val = Value[0].ToString();
                            xud.AddUpdateProperty(accountSid, "None", i.Key.ToString(), val);
                        }
                    }                   
                }
                // Counts every processed result, including SIDs that already had a row.
                sucess++;
            }
            if (DebugMode)
                Logging.LogMessage("Info", string.Format("{0} active directory users have been added to cache.", sucess));
        }

        /// <summary>
        /// Turns a DNS name into a DC= path by splitting on dots, so "a.b.c" gives
        /// "DC=a,DC=b,DC=c". Empty labels from doubled or trailing dots are dropped.
        /// </summary>
        static private string GetDNFromCNDomain(string Domain)
        {
            string[] strs = Domain.Split(new char[] {'.'},StringSplitOptions.RemoveEmptyEntries);
            string DN = string.Join(",DC=",strs);
            DN = "DC=" + DN;
            return DN;
        }
    }
}
