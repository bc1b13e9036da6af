/*
 * Builds a catalog of users from Active Directory and SharePoint and arranges them into domain and
 * OU groups. LoadUsersXml handles the SharePoint-site and container modes: it fills a
 * UserCatalogXmlStructs document from cached rows, from a global-catalog search by SID, from
 * configured AD containers and from trusted domains. GetUsers instead fills a flat UsersDataTable
 * for one group from the containers. The directory work runs in RequestUsers or
 * RequestUserSiteAlpab, either inline or on a new thread when earlier data already exists, and
 * ends by raising UsersDNLoaded with the table, its XML and the unreachable-DN list (RequestUsers
 * skips this when _WebAppLocal is set). That list is the caller's own and is changed in place, and
 * OUID carries the parent group from ExtractOUsFromUserDN to AddGroupAndUsers, so users are
 * processed one at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Principal;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Text;
using Microsoft.SharePoint;
using HarePoint.UserCatalog;
using System.IO;
using System.Web.Hosting;
using System.Linq;
using System.Data;
using HarePoint.UserCatalog.OnlineStatus;
using System.Threading;


namespace HarePoint.UserCatalog
{
    /// <summary>
    /// One instance carries the settings for a single load plus the working state (xmlstructs,
    /// newusers, OUID, _dtcurrent) that the background thread started by LoadUsersXml or GetUsers
    /// keeps writing after the starting call has returned.
    /// </summary>
    [Serializable()]
    class ADHelper
    {
        private usercatalogDS UserCatalogDataSet = new usercatalogDS();
        /// <summary>
        /// When true, RequestUsers returns at once without querying AD or raising UsersDNLoaded.
        /// </summary>
        private bool _WebAppLocal;

        /// <summary>
        /// Read in AddGroupAndUsers to look up the SharePoint ID for a SID; only the first
        /// constructor sets it.
        /// </summary>
        private SPUserCollection _SPUsers;       
        private Domain _domain;
        /// <summary>
        /// Account-domain SIDs of the SharePoint users in string form, filled once by GetSPSIDList
        /// in the first constructor.
        /// </summary>
        private List<string> _spuserssids = new List<string>();
        /// <summary>
        /// Catalog document that LoadUsersXml creates and that AddGroupAndUsers,
        /// ExtractOUsFromUserDN and RequestUsers write into; it must exist before any of them runs.
        /// </summary>
        private UserCatalogXmlStructs xmlstructs;
        /// <summary>
        /// OR filter of objectSid terms for SharePoint SIDs missing from the XML; left empty when
        /// there are none, which makes RequestUsers skip the global-catalog search.
        /// </summary>
        private string _adquery = "";
        public event UsersDNLoadeddelegate UsersDNLoaded;
        /// <summary>
        /// Group key of the parent for the next user added; ExtractOUsFromUserDN sets it to the
        /// innermost OU DN it handled, and AddGroupAndUsers reads it right afterwards.
        /// </summary>
        private String OUID = "-1";
        private SPWeb _currentweb;

        /// <summary>
        /// SIDs still waiting to be resolved; AddGroupAndUsers removes each SID it adds, so
        /// whatever is left after a search goes to the trusted-domain lookup.
        /// </summary>
        List<string> newusers; 
        // not Site
        private UserListSource _userlistsource ;
        private List<string> _ADcontainers;
        private List<string> _IncludeDn;
        private List<string> _ExludeDN;
        private bool _forceupdate;

        //Site
        private usercatalogDS.UsersDataTable _dtcurrent;        
        private int _groupid;
        private UserCatalogViewType _viewtype;

        /// <summary>
        /// Caller's list of DNs that failed; it is shared, not copied, so additions and removals
        /// made here, including those from the background thread, are visible to the caller.
        /// </summary>
        private List<string> _unreachabledns;

        /// <summary>
        /// Logon activity entries used to pick the online or offline icon; when this is null,
        /// RequestUsers turns presence icons off for global-catalog results.
        /// </summary>
        private List<UserLogItem> _activeusers = new List<UserLogItem>();

        private Credentials _userAD = new Credentials();
        /// <summary>
        /// Extra LDAP clause placed inside the (&amp;...) of the container searches, so it must be
        /// empty or a complete parenthesised filter such as (department=Sales).
        /// </summary>
        private string _LDAPFilter = "";

        /// <summary>
        /// Set only on the synchronous paths; while true, the container loops skip DNs already
        /// marked unreachable, while background runs try every container again.
        /// </summary>
        bool IsInMainThread = false;

        /// <summary>
        /// Full setup for LoadUsersXml. It collects the SharePoint SIDs immediately, so a malformed
        /// SID string on any SharePoint user throws from this constructor.
        /// </summary>
        public ADHelper(SPUserCollection SPUsers, SPWeb CurrentWeb, string ouxml, bool IsWebAppLocal, UserListSource ListSource
        , List<string> ADDNContainers, List<string> IncludeDN, List<string> ExncludeDN, bool forceupdate, UserCatalogViewType viewtype, List<string> unreachabledns, List<UserLogItem> Activeusers, Credentials userAD, string LDAPFilter )
        {
            _userAD = userAD;
            _WebAppLocal = IsWebAppLocal;
            _SPUsers = SPUsers;
            _currentweb = CurrentWeb;
            string xmlraw = ouxml;
            _viewtype = viewtype;
            // Whether or not the XML is empty, the dataset ends up as a fresh usercatalogDS.
            if (string.IsNullOrEmpty(xmlraw))
            {
                UserCatalogDataSet = null;
            }
            if (UserCatalogDataSet == null)
            { UserCatalogDataSet = new usercatalogDS(); }
            GetSPSIDList(_SPUsers);

            _userlistsource = ListSource;
            _ADcontainers = ADDNContainers;
            _IncludeDn = IncludeDN;
            _ExludeDN = ExncludeDN;
            _forceupdate = forceupdate;
            _unreachabledns = unreachabledns;
            _activeusers = Activeusers;
            _LDAPFilter = LDAPFilter;

        }
        /// <summary>
        /// Setup for GetUsers only: it leaves _SPUsers, _userlistsource, _activeusers and
        /// _spuserssids unset, and the GetUsers path never reads any of them.
        /// </summary>
        public ADHelper(List<string> ADDNContainers, List<string> IncludeDN, List<string> ExncludeDN, bool forceupdate, UserCatalogViewType viewtype, List<string> Unreachabledns, Credentials userAD, string LDAPFilter)
        {
            _userAD = userAD;
            _ADcontainers = ADDNContainers;
            _IncludeDn = IncludeDN;
            _ExludeDN = ExncludeDN;
            _viewtype = viewtype;
            _forceupdate = forceupdate;
            _unreachabledns = Unreachabledns;
            _LDAPFilter = LDAPFilter;
        }       

        /// <summary>
        /// Load Users Xml
        /// </summary>
        /// <param name="xml">string</param>
        public usercatalogDS.UsersDataTable LoadUsersXml(string xml, usercatalogDS.UsersDataTable cachedusers, bool FeatureActiveated)
        {
            // A non-null cache means the users come only from cachedusers, with no directory
            // query, thread or event; otherwise the XML is rebuilt from AD.
            if (cachedusers != null)
            {                
                xmlstructs = new UserCatalogXmlStructs();
                newusers = new List<string>();
                bool HasMultiplyDomains = false;                
                switch (_userlistsource)
                {
                    //includes sharepoint site users                    
                    case (UserListSource.Site):
                        // A failure to reach the forest leaves HasMultiplyDomains false, so site
                        // users are then grouped without a domain level.
                        try
                        {
                            Forest domains = System.DirectoryServices.ActiveDirectory.Forest.GetCurrentForest();
                            if (domains.Domains.Count > 1)
                            {
                                HasMultiplyDomains = true;
                            }
                        }
                        catch (System.Exception) { }
                        LoadUserCachedSite(cachedusers, HasMultiplyDomains, FeatureActiveated);
                        break;

                    //not sharepoint users
                    case (UserListSource.Containers):
                        HasMultiplyDomains = LoadUserCached(cachedusers, HasMultiplyDomains, "");
                        break;

                    //include sharepoint and AD users
                    case (UserListSource.Both):
                        // Both mode always groups users under their domain, and the container pass
                        // inherits the flag returned after the site pass.
                        HasMultiplyDomains = true;
                        LoadUserCachedSite(cachedusers, HasMultiplyDomains, FeatureActiveated);
                        HasMultiplyDomains = LoadUserCached(cachedusers, HasMultiplyDomains, "");

                        break;
                }

            }
            else
            {
                // Forcing an update discards the saved XML, so every user and group is rebuilt
                // from AD.
                if (_forceupdate)
                {
                    xml = "";
                }

                xmlstructs = new UserCatalogXmlStructs(xml);

                int usercount = xmlstructs.GetUsersCount();

                //if we want to get user incuding sharepoint list users
                if (_userlistsource == UserListSource.Site || _userlistsource == UserListSource.Both)
                {

                    if (_userlistsource == UserListSource.Both)
                    {
                        // Setting usercount to 0 in Both mode means any SharePoint SID at all
                        // triggers the comparison below, and each SID missing from the XML is
                        // searched for.
                        usercount = 0;
                    }
                    else if (_userlistsource == UserListSource.Site)
                    {
                        // Fewer SharePoint SIDs than XML users means some users left the site;
                        // their XML entries are flagged deleted (status 1), not removed.
                        if (_spuserssids.Count < usercount)
                        {
                            //remove users which were deleted from sharepoint in the meantime
                            List<string> usersinxml = xmlstructs.GetUsersIDSIDS();
                            List<string> exceptresult = usersinxml.Except(_spuserssids).ToList();

                            for (int i = 0; i < exceptresult.Count; i++)
                            {
                                xmlstructs.UpdateUserDeleteStatus(exceptresult[i], 1);

                            }
                        }

                    }

                    //if in ouxml ealier ome users were added (site users)
                    //eg. usercount = 1942 and sitesiids.count = 2000 we mus get last 58 users by sid

                    if (_spuserssids.Count > usercount)
                    {
                        // The new SIDs are those in SharePoint but absent from the XML, for
                        // example 2000 site SIDs against 1942 XML users leaves 58 to look up.
                        List<string> userinxml = xmlstructs.GetUsersIDSIDS();
                        newusers = _spuserssids.Except(userinxml).ToList();



                        // Builds an LDAP OR filter, e.g. SIDs S1 and S2 give
                        // "(|(objectSid=S1)(objectSid=S2))".
                        StringBuilder querystring = new StringBuilder("(|");

                        for (int i = 0; i < newusers.Count; i++)
                        {
                            querystring.Append("(objectSid="); querystring.Append(newusers[i]); querystring.Append(")");
                        }
                        querystring.Append(")");
                        _adquery = querystring.ToString();

                        // All SharePoint SIDs already appear in the XML, so the empty OR is
                        // cleared and RequestUsers does no global-catalog search.
                        if (_adquery == "(|)")
                        {
                            _adquery = "";
                        }

                        // When the XML already holds groups, the refresh runs on a new thread and
                        // this call returns the existing catalog; on a first load it runs inline
                        // so the returned table already holds the results.
                        if (xmlstructs.GetOUCount() > 0)
                        {
                            Thread t = new System.Threading.Thread(new System.Threading.ThreadStart(RequestUsers));
                            t.Start();
                        }
                        else
                        {
                            IsInMainThread = true;
                            RequestUsers();
                        }

                    }
                }
                //if we want to get user from only ad containers
                else if (_userlistsource == UserListSource.Containers)
                {
                    if (xmlstructs.GetOUCount() > 0)
                    {
                        Thread t = new System.Threading.Thread(new System.Threading.ThreadStart(RequestUsers));
                        t.Start();
                    }
                    else
                    {
                        IsInMainThread = true;
                        RequestUsers();
                    }
                }
            }
            //returns notloaded users if som users are notloaded from ds or ADDN
            usercatalogDS.UsersDataTable newx = xmlstructs.GetDataTableFromXmlDocument();
            return newx;
        }

        /// <summary>
        /// Adds every cached row whose lowercased DN passes the EndWith test against _ADcontainers,
        /// and returns the multi-domain flag, which is forced to true when more than one container
        /// is configured.
        /// </summary>
        private bool LoadUserCached(usercatalogDS.UsersDataTable cachedusers, bool HasMultiplyDomains, string imgUrl)
        {

            if (_ADcontainers.Count > 1)
            {
                HasMultiplyDomains = true;
            }

            usercatalogDS.UsersRow[] users = cachedusers.Where(user => user.DN.ToLowerInvariant().EndWith(_ADcontainers)).ToArray();

            for (int i = 0; i < users.Length; i++)
            {
                var user = users[i];
                AddGroupAndUsers(HasMultiplyDomains, user.SID, user.DN, user.CN, user.Name, imgUrl);

            }
            return HasMultiplyDomains;
        }

        /// <summary>
        /// For each SharePoint SID, looks up the matching cached row and adds it with a presence
        /// icon; SIDs not in the cache are skipped, and a SID cached twice makes Single throw.
        /// </summary>
        private void LoadUserCachedSite(usercatalogDS.UsersDataTable cachedusers, bool HasMultiplyDomains,bool  FeatureEnabled)
        {
            for (int i = 0; i < _spuserssids.Count; i++)
            {
                usercatalogDS.UsersRow[] users = cachedusers.Where(user => user.SID == _spuserssids[i]).ToArray();

                if (users.Length > 0)
                {
                    usercatalogDS.UsersRow userr = users.Single();
                    SetOnlineStatusAndAdd(HasMultiplyDomains, FeatureEnabled, userr.SID, userr.DN, "", userr.Name);
                }
            }
        }

        /// <summary>
        /// With the feature on, a user counts as online when any activity entry for the SID is no
        /// more than 5 minutes older than DateTime.Now, e.g. an entry 4 minutes old gives the
        /// colour icon and one 6 minutes old gives the grey one; with the feature off no image is
        /// stored.
        /// </summary>
        private void SetOnlineStatusAndAdd(bool HasMultiplyDomains, bool FeatureEnabled, string SID, string DN, string CN, string Name)
        {            
            if (FeatureEnabled)
            {
                IEnumerable<UserLogItem> activeentries = _activeusers.Where(entry => entry.UserSID == SID && (DateTime.Now - entry.LastActivity).TotalMinutes <= 5);

                if (activeentries.Count() > 0)
                {
                    AddGroupAndUsers(HasMultiplyDomains, SID, DN, CN, Name, "~/_layouts/images/HarePointUserCatalog/usericon16.png");
                }
                else
                {
                    AddGroupAndUsers(HasMultiplyDomains, SID, DN, CN, Name, "~/_layouts/images/HarePointUserCatalog/usericon16bw.png");
                }
            }
            else
            {
                AddGroupAndUsers(HasMultiplyDomains, SID, DN, CN, Name, string.Empty);
            }
            
            
        }

        /// <summary>
        /// Get Users
        /// </summary>
        /// <param name="dtcurrent">usercatalogDS.UsersDataTable</param> User Datatable with groups
        /// <returns>usercatalogDS.UsersDataTable</returns>
        public usercatalogDS.UsersDataTable GetUsers(usercatalogDS.UsersDataTable dtcurrent, int groupid, string xml, usercatalogDS.UsersDataTable userscahed)
        {

            // Builds the user list for one group from the AD containers, either from the cache or
            // from a directory search. The saved XML is read first to decide whether the search
            // can run in the background.
            usercatalogDS.UsersDataTable dtnew = new usercatalogDS.UsersDataTable();
            if (_forceupdate)
            {
                xml = "";
            }
            // Empty or unreadable XML, including the empty string forced by _forceupdate, is
            // swallowed here and leaves dtnew empty, which selects the synchronous search below.
            StringReader strrdr = new StringReader(xml);
            try
            {
                dtnew.ReadXml(strrdr);
            }
            catch { }
            
            // The search appends to this copy rather than to the caller's table; the thread later
            // delivers the copy through UsersDNLoaded.
            _dtcurrent = dtcurrent.Copy() as usercatalogDS.UsersDataTable;
            _groupid = groupid;

            if (userscahed == null)
            {
                // With saved rows and no forced update, the saved rows are merged now and the
                // fresh search finishes in the background.
                if (dtnew.Rows.Count > 0 && _forceupdate == false)
                {
                    Thread t = new System.Threading.Thread(new System.Threading.ThreadStart(RequestUserSiteAlpab));
                    t.Start();
                }
                else
                {
                    IsInMainThread = true;
                    RequestUserSiteAlpab();
                    // On the synchronous path the search has already filled _dtcurrent, so merging
                    // it brings the results into the caller's table before return.
                    dtnew = _dtcurrent;
                }
                // Merge with preserveChanges true keeps the caller's pending values on matching
                // rows.
                dtcurrent.Merge(dtnew, true);
            }
            else
            {
                //merge users from cache base with datatable with groups               
                usercatalogDS.UsersDataTable cacheduserscopy = userscahed.Copy() as usercatalogDS.UsersDataTable;


                // Cache path: cached users from the configured containers whose SID is not yet in
                // the group table are appended with the current group id and no image; no
                // directory query runs and no event is raised.
                var users = cacheduserscopy.Where(user => user.DN.ToLowerInvariant().EndWith(_ADcontainers)).ToArray();

                for (int i = 0; i < users.Length; i++)
                {
                    var currentUser = users[i];
                    var matchingGroup = _dtcurrent.Where(user => user.SID == currentUser.SID);// users where sid equals

                    if (matchingGroup.Count() == 0)
                    {
                        _dtcurrent.AddUsersRow(0, currentUser.Name, false, currentUser.SID, currentUser.DN.ToLowerInvariant(), _groupid, "User", "", currentUser.CN);
                    }
                }
                dtcurrent = _dtcurrent;
            }
            return dtcurrent;
        }

        #region Account Catalog Site Users

        delegate void RequestUserSiteAlpa(usercatalogDS.UsersDataTable dtcurrent, int groupid);
        
        /// <summary>
        /// Request the users of the AD containers that are not yet in the current table
        /// </summary>
        private void RequestUserSiteAlpab()
        {

            // Impersonate runs the directory calls as the application's process identity, and the
            // using block reverts it at the end.
            using (IDisposable identity = HostingEnvironment.Impersonate())
            {
                for (int i = 0; i < _ADcontainers.Count; i++)
                {
                    if (_ADcontainers.Count > 0)
                    {
                        // The main-thread run skips containers already marked unreachable; a
                        // background run tries them again, and a successful search clears them
                        // from the list.
                        if (!IsInMainThread || !_unreachabledns.Contains(_ADcontainers[i]))
                        {
                            try
                            {
                                DirectoryEntry de = null;
                                try
                                {
                                    de = Helpers.GetDirectoryEntryByDN(_ADcontainers[i], _userAD);
                                }
                                catch (Exception)
                                {
                                    
                                }
                                // Binding failed or threw, so the container is recorded as
                                // unreachable and the loop moves to the next one.
                                if (de == null)
                                {
                                    if (!_unreachabledns.Contains(_ADcontainers[i]))
                                    {
                                        _unreachabledns.Add(_ADcontainers[i]);
                                    }
                                    continue;
                                }


                                // The filter keeps enabled person accounts: the AD bitwise-AND
                                // matching rule excludes objects whose userAccountControl has the
                                // account-disabled bit (2) set, and _LDAPFilter is ANDed in.
                                DirectorySearcher ds = new DirectorySearcher(de)
                                {
                                    CacheResults = true, Asynchronous = true, 
                                    Filter = string.Format("(&(objectClass=user)(objectCategory=person)(!(userAccountControl:1.2.840.113556.1.4.803:=2)){0})", _LDAPFilter )
                                };
                                // The entry and the searcher are disposed even when the search
                                // throws and the catches below handle it.
                                using (de)
                                using (ds)
                                {

                                ds.PropertiesToLoad.Add("distinguishedName");
                                ds.PropertiesToLoad.Add("cn");
                                ds.PropertiesToLoad.Add("objectSid");
                                ds.PropertiesToLoad.Add("displayName");
                                using (SearchResultCollection results = ds.FindAll())
                                {

                                // A successful search proves the container reachable again, so it
                                // leaves the unreachable list.
                                if (_unreachabledns.Contains(_ADcontainers[i]))
                                {
                                    _unreachabledns.Remove(_ADcontainers[i]);
                                }

                                foreach (SearchResult sr in results)
                                {
                                    string DN, CN, ssid;
                                    string Name;
                                    Helpers.GetUserPropertiesFromLDAPResults(sr, out DN, out CN, out ssid, out Name);
                                    // Users whose SID is already in the table are skipped, so
                                    // running again or with overlapping containers adds no
                                    // duplicates.
                                    var matchingSID = _dtcurrent.Where(user => user.SID == ssid);

                                    if (matchingSID.Count() == 0)
                                    {
                                        string dn = DN.ToLowerInvariant();
                                        _dtcurrent.AddUsersRow(0, Name, false, ssid, dn, _groupid, "User", "~/_layouts/images/HarePointUserCatalog/usericon16bw.png", CN);
                                    }
                                }
                                }
                                }
                            }
                            catch (ActiveDirectoryOperationException)
                            {
                                if (!_unreachabledns.Contains(_ADcontainers[i]))
                                {
                                    _unreachabledns.Add(_ADcontainers[i]);
                                }                            
                                continue;
                            }
                            catch (System.DirectoryServices.ActiveDirectory.ActiveDirectoryServerDownException ex1)
                            {
                                if (!_unreachabledns.Contains(_ADcontainers[i]))
                                {
                                    _unreachabledns.Add(_ADcontainers[i]);
                                }

                                continue;
                            }
                            catch (ActiveDirectoryObjectNotFoundException ex2)
                            {
                                if (!_unreachabledns.Contains(_ADcontainers[i]))
                                {
                                    _unreachabledns.Add(_ADcontainers[i]);
                                }

                                continue;
                            }
                            catch (System.Exception ex)
                            {
                                if (!_unreachabledns.Contains(_ADcontainers[i]))
                                {
                                    _unreachabledns.Add(_ADcontainers[i]);
                                }
                                continue;
                            }
                        }
                    }
                }
            }
            // The table is serialized and the event raised after every container has been tried,
            // on whichever thread ran the search; on the synchronous path this happens before
            // GetUsers returns.
            StringBuilder strbuilder = new StringBuilder();
            using (var sw = new StringWriter(strbuilder))
            {
                _dtcurrent.WriteXml(sw);

                RaiseLoadedEvent(_dtcurrent, strbuilder.ToString(), _unreachabledns);
            }
        }

        #endregion

        #region Account Catalog not sp users      
        /// <summary>
        /// First looks up SharePoint users by SID in the forest global catalog (Site or Both), then
        /// searches the configured containers (Containers or Both), writing everything into
        /// xmlstructs and finally raising UsersDNLoaded.
        /// </summary>
        private void RequestUsers()
        {
            if (_WebAppLocal)
            {
                return;
            }
            using (IDisposable identity = HostingEnvironment.Impersonate())
            {
                bool HasMultiplyDomains = false;

                if (_userlistsource == UserListSource.Site || _userlistsource == UserListSource.Both)
                {
                    try
                    {

                        // _domain is assigned before the searches so the catch blocks can record
                        // the root domain's DN as unreachable.
                        _domain = System.DirectoryServices.ActiveDirectory.Forest.GetCurrentForest().RootDomain;
                        _domain.GetDirectoryEntry().Dispose();

                        Forest currentForest = Forest.GetCurrentForest();
                        // The global catalog spans every domain in the forest, so one SID search
                        // covers users from all of them.
                        GlobalCatalog gc = currentForest.FindGlobalCatalog();

                        using (DirectorySearcher searcher = gc.GetDirectorySearcher())
                        {


                        if (currentForest.Domains.Count > 1)
                        {
                            HasMultiplyDomains = true;
                        }
                        searcher.CacheResults = true;
                        searcher.Asynchronous = true;

                        // An empty _adquery means LoadUsersXml found no new SIDs, so the search is
                        // skipped.
                        if (_adquery != "")
                        {

                            searcher.Filter = _adquery;

                            searcher.PropertiesToLoad.Add("distinguishedName");
                            searcher.PropertiesToLoad.Add("cn");
                            searcher.PropertiesToLoad.Add("objectSid");
                            searcher.PropertiesToLoad.Add("displayName");
                            using (SearchResultCollection results = searcher.FindAll())
                            {
                            // Presence icons are applied only when an activity list was supplied.
                            if (_activeusers == null)
                            {
                                AddUserDataIntFromResults(HasMultiplyDomains, results, false);
                            }
                            else
                            {
                                AddUserDataIntFromResults(HasMultiplyDomains, results, true);
                            }
                            }
                                                           
                        }
                        }
                    }

                    catch (ActiveDirectoryOperationException ex)
                    {
                        if (_domain != null && !_unreachabledns.Contains(GetDNFromDomainName(_domain.Name)))
                        {
                            _unreachabledns.Add(GetDNFromDomainName(_domain.Name));
                        }
                    }
                    catch (System.DirectoryServices.ActiveDirectory.ActiveDirectoryServerDownException ex1)
                    {
                        // The server-down exception carries its own name, which is turned into the
                        // DN recorded here instead of _domain's.
                        if (!_unreachabledns.Contains(GetDNFromDomainName(ex1.Name)))
                        {
                            _unreachabledns.Add(GetDNFromDomainName(ex1.Name));
                        }
                    }
                    catch (ActiveDirectoryObjectNotFoundException ex2)
                    {
                        if (_domain != null && !_unreachabledns.Contains(GetDNFromDomainName(_domain.Name)))
                        {
                            _unreachabledns.Add(GetDNFromDomainName(_domain.Name));
                        }
                    }
                    catch (System.Exception)
                    {
                        if (_domain != null && !_unreachabledns.Contains(GetDNFromDomainName(_domain.Name)))
                        {
                            _unreachabledns.Add(GetDNFromDomainName(_domain.Name));
                        }
                    }
                }

                if (_userlistsource == UserListSource.Containers || _userlistsource == UserListSource.Both)
                {

                    // Clearing newusers means the trusted-domain lookup in
                    // AddUserDataIntFromResults does not run for container results, and any SIDs
                    // the global-catalog pass left unresolved in Both mode are dropped here.
                    newusers = new List<string>();
                    // More than one container puts users under per-domain groups.
                    if (_ADcontainers.Count > 1)
                    {
                        HasMultiplyDomains = true;
                    }
                    for (int i = 0; i < _ADcontainers.Count; i++)
                    {
                        try
                        {
                            if (!IsInMainThread || !_unreachabledns.Contains(_ADcontainers[i]))
                            {

                                DirectoryEntry de = null;
                                try
                                {
                                    de = Helpers.GetDirectoryEntryByDN(_ADcontainers[i], _userAD);
                                }
                                catch (Exception)
                                {

                                }
                                if (de == null)
                                {
                                    if (!_unreachabledns.Contains(_ADcontainers[i]))
                                    {
                                        _unreachabledns.Add(_ADcontainers[i]);
                                    }
                                    continue;
                                }


                                DirectorySearcher ds = new DirectorySearcher(de)
                                {
                                    CacheResults = true, Asynchronous = true, 
                                    Filter = string.Format("(&(objectClass=user)(objectCategory=person)(!(userAccountControl:1.2.840.113556.1.4.803:=2)){0})", _LDAPFilter)

                                };
                                using (de)
                                using (ds)
                                {

                                ds.PropertiesToLoad.Add("distinguishedName");
                                ds.PropertiesToLoad.Add("objectSid");
                                ds.PropertiesToLoad.Add("displayName");
                                ds.PropertiesToLoad.Add("cn");
                                using (SearchResultCollection results = ds.FindAll())
                                {

                                if (_unreachabledns.Contains(_ADcontainers[i]))
                                {
                                    _unreachabledns.Remove(_ADcontainers[i]);
                                }
                                // Container users are added without presence, so their image is
                                // empty.
                                AddUserDataIntFromResults(HasMultiplyDomains, results,false);
                                }
                                }
                            }
                        }
                        catch (ActiveDirectoryOperationException)
                        {
                            if (!_unreachabledns.Contains(_ADcontainers[i]))
                            {
                                _unreachabledns.Add(_ADcontainers[i]);
                            }
                            continue;
                        }
                        catch (System.DirectoryServices.ActiveDirectory.ActiveDirectoryServerDownException ex1)
                        {
                            if (!_unreachabledns.Contains(_ADcontainers[i]))
                            {
                                _unreachabledns.Add(_ADcontainers[i]);
                            }

                            continue;
                        }
                        catch (ActiveDirectoryObjectNotFoundException ex2)
                        {
                            if (!_unreachabledns.Contains(_ADcontainers[i]))
                            {
                                _unreachabledns.Add(_ADcontainers[i]);
                            }

                            continue;
                        }
                        catch (System.Exception)
                        {
                            if (!_unreachabledns.Contains(_ADcontainers[i]))
                            {
                                _unreachabledns.Add(_ADcontainers[i]);
                            }
                            continue;
                        }
                    }
                }
                // The final table and XML come from xmlstructs after both passes, whether or not
                // any search succeeded.
                usercatalogDS.UsersDataTable newx = xmlstructs.GetDataTableFromXmlDocument();
                RaiseLoadedEvent(newx, xmlstructs.GetXmlData(), _unreachabledns);
            }
        }

        /// <summary>
        /// Adds each search result, then tries to resolve any SIDs still left in newusers through
        /// the forest's trusted domains.
        /// </summary>
        private void AddUserDataIntFromResults(bool HasMultiplyDomains, SearchResultCollection results, bool FeatureActive)
        {
            for (int i = 0; i < results.Count; i++)
            {
                SearchResult sr = results[i];

                string DN, CN, displayname;
                // distinguishedName, cn and objectSid must be present on every result; displayName
                // is optional and defaults to empty.
                DN = sr.Properties["distinguishedName"][0].ToString();
                displayname = "";
                CN = sr.Properties["cn"][0].ToString();
                if (sr.Properties.Contains("displayName"))
                {
                    displayname = sr.Properties["displayName"][0].ToString();
                }
                var objsid = sr.Properties["objectSid"][0] as byte[];

                // The binary objectSid becomes the S-1-... string form, the same form as
                // _spuserssids, so SetOnlineStatusAndAdd matches activity entries and
                // AddGroupAndUsers removes the right SID from newusers.
                SecurityIdentifier secid = new SecurityIdentifier(objsid, 0);

                var sid = secid.Value;
                SetOnlineStatusAndAdd(HasMultiplyDomains, FeatureActive, sid, DN, CN, displayname);
            }
            // SIDs still listed here were not returned by the search, so each is offered to the
            // trusted domains in turn.
            if (newusers.Count > 0)
            {
                for (int j = 0; j < newusers.Count; j++)
                {
                    // Returns an empty array when the trust list cannot be read, so unresolved
                    // SIDs are then left unresolved.
                    string[] trusteddomanin = GetTrustedDomainsNames();
                    for (int t = 0; t < trusteddomanin.Length; t++)
                    {
                        try
                        {
                            IntPtr handle;
                            // Binds to the trusted domain and asks it to convert the SID, or a SID
                            // in an account's SID history, into an RFC 1779 distinguished name,
                            // following trust referrals.
                            Wrappers.DsBind(trusteddomanin[t], trusteddomanin[t], out handle);
                            Wrappers.DS_NAME_RESULT_ITEM[] dsres = Wrappers.HandleDsCrackNames(handle,
                                                Wrappers.DS_NAME_FLAGS.DS_NAME_FLAG_TRUST_REFERRAL,
                                                Wrappers.DS_NAME_FORMAT.DS_SID_OR_SID_HISTORY_NAME, Wrappers.DS_NAME_FORMAT.DS_FQDN_1779_NAME,
                                                new string[] { newusers[j] });
                            string DN = "";
                            // Status 0 means the name was resolved. AddGroupAndUsers removes the
                            // SID from newusers, so j-- makes the next SID, now moved into slot j,
                            // the next one processed, e.g. [A,B] with A resolved becomes [B] and j
                            // returns to 0.
                            if (dsres[0].status == 0)
                            {
                                DN = dsres[0].pName;
                                SetOnlineStatusAndAdd(HasMultiplyDomains, FeatureActive, newusers[j], DN, "", "");
                                Wrappers.DsUnBind(ref handle);
                                j--;
                                break;
                            }
                            Wrappers.DsUnBind(ref handle);
                        }
                        catch (ActiveDirectoryOperationException)
                        {
                            if (!_unreachabledns.Contains(GetDNFromDomainName(trusteddomanin[t])))
                            {
                                _unreachabledns.Add(GetDNFromDomainName(trusteddomanin[t]));
                            }
                            continue;
                        }
                        catch (System.DirectoryServices.ActiveDirectory.ActiveDirectoryServerDownException)
                        {
                            if (!_unreachabledns.Contains(GetDNFromDomainName(trusteddomanin[t])))
                            {
                                _unreachabledns.Add(GetDNFromDomainName(trusteddomanin[t]));
                            }

                            continue;
                        }
                        catch (ActiveDirectoryObjectNotFoundException)
                        {
                            if (!_unreachabledns.Contains(GetDNFromDomainName(trusteddomanin[t])))
                            {
                                _unreachabledns.Add(GetDNFromDomainName(trusteddomanin[t]));
                            }

                            continue;
                        }
                        catch (System.Exception)
                        {
                            if (!_unreachabledns.Contains(GetDNFromDomainName(trusteddomanin[t])))
                            {
                                _unreachabledns.Add(GetDNFromDomainName(trusteddomanin[t]));
                            }
                            continue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Processes every User found 
        /// </summary>
        /// <param name="DN">string userdn</param>
        /// <param name="ssid">string SID</param>
        private void AddGroupAndUsers(bool HasMultiplyDomains, string ssid, string DN, string CN, string Name, string ImgUrl)
        {

            // The index is greater than 0 only when the DN holds an OU after its leading RDN, e.g.
            // "CN=Ann,OU=Sales,DC=corp,DC=example"; a DN without OU, or one that starts with OU=,
            // goes to the else branch.
            int start = DN.IndexOf("OU=", StringComparison.InvariantCultureIgnoreCase);
            if (start > 0)
            {
                //if user contain any organizational unit
                int end = 0;
                // Creates any missing OU groups for this DN and leaves OUID set to the innermost
                // OU's DN, which becomes the user's parent below.
                ExtractOUsFromUserDN(DN, start, out end, HasMultiplyDomains);//extract OUs from user distinguished name=UD 
                string username = "";
               
              
                Helpers.GetUserNameFromDNCN(DN, CN, Name, out username);
                newusers.Remove(ssid);
                StringWriter dtuser = new StringWriter();
                // SingleOrDefault gives 0 when the SID is not a SharePoint user, so the stored ID
                // is then "0"; two SharePoint users with the same SID make it throw.
                string ID = _SPUsers.OfType<SPUser>().Where(user => user.Sid == ssid).Select(user => user.ID).SingleOrDefault().ToString();
                
                xmlstructs.AddUpdateUsersUniq(username, ID, OUID, ssid, DN.ToLowerInvariant(), ImgUrl);
               
                newusers.Remove(ssid);
            }
            else
            {
                string username = "";
                Helpers.GetUserNameFromDNCN(DN, CN, Name, out username);
                newusers.Remove(ssid);
                StringWriter dtuser = new StringWriter();
                string ID = _SPUsers.OfType<SPUser>().Where(user => user.Sid == ssid).Select(user => user.ID).SingleOrDefault().ToString();
                // Without an OU, the user goes under a group for its domain, created from the DC
                // components if missing, or into the ungrouped list when the catalog has a single
                // domain.
                if (HasMultiplyDomains)
                {
                    int end = 0, start2 = 0;
                    string DName = "";
                    string dc = GetDC(DN, ref start2, ref end, out DName);
                    if (!xmlstructs.IsGroupExist(dc))
                    {
                        xmlstructs.AddGroup(DName, dc, null);
                    }
                    xmlstructs.AddUpdateUsersUniq(username, ID, dc, ssid, DN.ToLowerInvariant(), ImgUrl);
                }
                else
                {

                    xmlstructs.AddUpdateUsersWithouOU(username, ID, ssid, DN.ToLowerInvariant(), ImgUrl);
                }
            }
            
        }

        /// <summary>
        /// Creates groups for the OUs in a user DN, outermost first, by recursing on the rest of
        /// the DN whenever another OU follows, and returns the OU prefix. E.g.
        /// "CN=Ann,OU=Sales,OU=East,DC=corp,DC=example": the recursion on
        /// "OU=East,DC=corp,DC=example" adds East and sets OUID to its DN; back here, Sales is
        /// added under East, and the method returns "OU=Sales,OU=East,".
        /// </summary>
        private string ExtractOUsFromUserDN(string DN, int start, out int end, bool hasMultyDomains)
        {
            start = 0;
            end = 0;
            start = DN.IndexOf("OU=", StringComparison.InvariantCultureIgnoreCase);
            end = DN.IndexOf(',', start);
            string currentOU = DN.Substring(start + 3, end - (start + 3));
            
               
            string prevstring = DN.Substring(start, end - start) + ",";
            bool OUinside = false;
           
            // After a recursive call, end comes back as the length of the shortened DN; adding
            // start turns it into an offset in this DN, which here reaches the end, so the loop
            // stops.
            while ((start = DN.IndexOf("OU=" ,end, StringComparison.InvariantCultureIgnoreCase)) > 0)
            {
                OUinside = true;
               
                 prevstring = prevstring + ExtractOUsFromUserDN(DN.Remove(0, start), start, out end, hasMultyDomains);
                 end = end + start;


            }
            string DName = "";
            string Dc = GetDC(DN,ref start , ref end, out DName);
            string OUDN =prevstring + Dc ;

            // With several domains, a new domain gets its own group and the OU is placed under it;
            // an OU nested inside another OU is hung under the OUID that the recursion left
            // behind.
            if (hasMultyDomains)
            {
                if (!xmlstructs.IsGroupExist(Dc))
                {
                    xmlstructs.AddGroup(DName, Dc, null);
                    if (!xmlstructs.IsGroupExist(OUDN))
                    {
                        xmlstructs.AddGroup(currentOU, OUDN, Dc);
                    }
                }
                else
                {
                    if(!xmlstructs.IsGroupExist(OUDN))
                    {
                        {
                            if (OUinside)
                            {
                                xmlstructs.AddGroup(currentOU, OUDN, OUID);
                            }
                            else
                            {
                                xmlstructs.AddGroup(currentOU, OUDN, Dc);
                                OUID = OUDN;
                            }


                        }
                    }
                }
            }
            
            // Whatever the branch above did, OUID ends up as this OU's DN, so the caller's next
            // group or the user is placed under it.
            if (xmlstructs.IsGroupExist(OUDN))
            {
                OUID = OUDN;
            }
            else
            {
                {
                    if (OUinside)
                    {
                        xmlstructs.AddGroup(currentOU, OUDN, OUID);
                        OUID = OUDN;
                    }
                    else
                    {
                        xmlstructs.AddGroup(currentOU, OUDN, null);
                        OUID = OUDN;
                    }
                }
            }


            
            
            return prevstring;
            
        }

        /// <summary>
        /// Collects the DC components of a DN in order, e.g. "CN=Ann,OU=Sales,DC=corp,DC=example"
        /// gives "DC=corp,DC=example" and DCName "corp.example". Matches at index 0 are ignored,
        /// and both refs are reset and finally left at DN.Length.
        /// </summary>
        private static string GetDC(string DN, ref int start, ref int end, out string DCName)
        {
            string Dc = "";
            DCName = "";
            start = 0; end = 0;
            while ((start = DN.IndexOf("DC=", end, StringComparison.InvariantCultureIgnoreCase)) > 0)
            {
                end = DN.IndexOf(',', start);
                if (end > 0)
                {
                    Dc = Dc + DN.Substring(start, end - start) + ",";
                    DCName = DCName + DN.Substring(start + 3, end - (start + 3)) + ".";
                }
                else
                {
                    end = DN.Length;
                    Dc = Dc + DN.Substring(start, end - start);
                    DCName = DCName + DN.Substring(start + 3, end - (start + 3));
                }

            }
            return Dc;
        }

        /// <summary>
        /// Turns a DN into a dotted domain name: "CN=Ann,OU=Sales,DC=corp,DC=example" splits into
        /// "CN=Ann,OU=Sales,", "corp," and "example"; the piece with '=' is dropped, commas are
        /// trimmed, and the result is "corp.example". Only "DC=" and "dc=" are split on.
        /// </summary>
        public static string GetDomainNameFromDN(string DN)
        {

            List<string> list = new List<string>(DN.Split(new string[] { "DC=", "dc=" }, StringSplitOptions.RemoveEmptyEntries));
            if (list.Count > 0)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].Contains('='))
                    {
                        list.RemoveAt(i);
                        i--;
                    }
                    else
                    {
                        list[i] = list[i].TrimEnd(new char[] { ',' });
                    }
                }
                return String.Join(".", list.ToArray());
            }
            else
            {
                return DN;
            }
        }


        #endregion

        /// <summary>
        /// Does nothing when no handler is attached; on threaded runs the handlers run on the
        /// worker thread.
        /// </summary>
        private void RaiseLoadedEvent(usercatalogDS.UsersDataTable dt, string xml, List<string> unreachabledns)
        {
            if (UsersDNLoaded != null)
            {
                UsersDNLoaded(dt, xml, _viewtype, _unreachabledns);
            }
        }


        /// <summary>
        /// Converts Domain name to dn e.g. corp.example to DC=corp,DC=example 
        /// </summary>
        /// <param name="DomainName">string</param>
        /// <returns>string</returns>
        public static string GetDNFromDomainName(string DomainName)
        {
            // "corp.example" gives "DC=corp,DC=example"; anything after a slash in the last label
            // is dropped, so "corp.example/x" gives the same, and an input with no labels is just
            // prefixed with "DC=".
            string[] parts = DomainName.Split(new Char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return "DC=" + DomainName;
            }
            string firstpart = parts[parts.Length - 1];
            int slashindex = -1;
            if ((slashindex = firstpart.IndexOf('/')) > 0)
            {
                firstpart = firstpart.Remove(slashindex);
                parts[parts.Length - 1] = firstpart;
            }
            string s = String.Join(",DC=", parts);
            s = "DC=" + s;

            return s;
        }

        #region security utils

        /// <summary>
        /// Get list of users SID as string
        /// </summary>
        private void GetSPSIDList(SPUserCollection SPUsers)
        {
            // Users without a SID are skipped, and AccountDomainSid is null for SIDs that are not
            // Windows account-domain SIDs, so built-in and well-known identities are left out.
            for (int i = 0; i < SPUsers.Count; i++)
            {
                if (string.IsNullOrEmpty(SPUsers[i].Sid)) continue;
                SecurityIdentifier s = new SecurityIdentifier(SPUsers[i].Sid);
                if (s.AccountDomainSid != null)
                {
                    _spuserssids.Add(s.Value);
                }
            }
        }

        /// <summary>
        /// Lists the target names of every trust held by the forest root domain; any failure gives
        /// an empty array instead of an exception.
        /// </summary>
        public static string[] GetTrustedDomainsNames()
        {
            try
            {


                Forest f = Forest.GetCurrentForest();
                TrustRelationshipInformationCollection trust = f.RootDomain.GetAllTrustRelationships();
                string[] list = new string[trust.Count];

                for (int i = 0; i < trust.Count; i++)
                {
                    list[i] = trust[i].TargetName;
                }
                return list;
            }
            catch (System.Exception)
            {
                
                return new string[] { };
            }
        }


        #endregion


        /// <summary>
        /// Handlers receive the finished table, its XML serialization, the view type given at
        /// construction and the shared unreachable-DN list.
        /// </summary>
        public delegate void UsersDNLoadeddelegate(usercatalogDS.UsersDataTable usersdt, string xml, UserCatalogViewType vtype, List<string> UnreacbleDns);
        static ManualResetEvent doneEvent = new ManualResetEvent(false);
    }
}
