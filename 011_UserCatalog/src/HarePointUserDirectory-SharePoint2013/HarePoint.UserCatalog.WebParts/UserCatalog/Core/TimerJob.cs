/*
 * Rebuilds the user catalog cache for one web application as a SharePoint timer job. Execute reads
 * LDAP filters, admin credentials and a debug flag from the root web property bags of the
 * application's site collections. It loads directory users once for each distinct filter, then
 * merges the site collections' own users into the XML those loads produced. The results go into
 * the web application's property bag under fixed keys and are saved by a single Update call.
 */
using HarePoint.UserCatalog.OnlineStatus;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Xml.Serialization;

namespace HarePoint.UserCatalog
{
    public class TimerJob : SPJobDefinition
    {
        #region constructors
        public TimerJob()
        {
        }
        /// <summary>
        /// The job name is a fixed prefix plus a suffix, and each instance gets a fresh Id.
        /// </summary>
        public TimerJob(SPWebApplication webApp) : base("24345123-4833-4482-a04f-b798c36a6d32" + "_HarepointUserCatalogJob", webApp, null, SPJobLockType.None)
        {
            this.Title = "HarePoint User Catalog Job";
            this.Id = System.Guid.NewGuid();
            this.CanSelectForRestore = true;
        }
        public TimerJob(string jobName, SPService service, SPServer server, SPJobLockType targetType) : base("24345123-4833-4482-a04f-b798c36a6d32" + "_HarepointUserCatalogJob", service, server, targetType)
        {
        }
        #endregion

        public override string Description
        {
            get
            {
                return "HarePoint User Catalog Timer Job";
            }
        }

        public override void Execute(Guid targetInstanceId)
        {
            try
            {
                // Shared by all filter iterations, so a domain found unreachable while loading one
                // filter is still known to the next.
                List<string> uncreachableDomain = new List<string>();
                string xmludresponse = "";
                List<string> filters = FindLDAPFilters();
                List<UserData> listAD = new List<UserData>();
                bool DebugMode = IsDebugModeActivated();

                foreach (string filter in filters)
                {
                    // The XML response is passed in and handed back, so each call builds on the
                    // previous filter's result and the final value reaches UsersDesc.Load;
                    // credentials are read again on every iteration.
                    string AD = ADUsersLoader.LoadUsers(uncreachableDomain, xmludresponse, out xmludresponse, FindCredentials(), filter, DebugMode);
                    UserData userdata = new UserData(filter, AD);
                    listAD.Add(userdata);
                }
 
                // Each filter keeps its own directory result, paired with the filter string.
                this.WebApplication.Properties[String.Format("HarePointUserCatlog{0}", "b6630ad8-4b25-4e37-a557-cf30c3e9209a")] = XmlSerilizeUtility.Obj2XmlStr(listAD);
                this.WebApplication.Properties[String.Format("HarePointUserCatlogUncreachableDomain{0}", "b6630ad8-4b25-4e37-a557-cf30c3e9209a")] = uncreachableDomain;
                this.WebApplication.Properties[String.Format("HarePointUserCatlogSP{0}", "b6630ad8-4b25-4e37-a557-cf30c3e9209a")] = UsersDesc.Load(this.WebApplication, xmludresponse, DebugMode);
            }
            catch (Exception ex)
            {
                // Only the message is rethrown, and Update below is skipped, so nothing from a
                // failed run is saved.
                throw new Exception(ex.Message);
            }
            // Persists the three property-bag values set above.
            this.WebApplication.Update();
        }

        /// <summary>
        /// The first root web holding credentials wins, otherwise an empty Credentials object is
        /// returned; the using disposes each SPSite, including on an early return.
        /// </summary>
        private Credentials FindCredentials()
        {
            foreach (SPSite SPS in this.WebApplication.Sites)
            using (SPS)
            {
                SPWeb webRoot = SPS.RootWeb;
                string credentialsPropName = String.Format("{0}_AdminCredentials", "b6630ad8-4b25-4e37-a557-cf30c3e9209a");
                if (webRoot.Properties.ContainsKey(credentialsPropName))
                {
                    return XmlSerilizeUtility.XmlStr2Obj<Credentials>((webRoot.Properties[credentialsPropName]));
                }
            }
            return new Credentials();
        }

        /// <summary>
        /// Collects distinct filters from every root web; if none is found, one empty filter is
        /// returned so Execute still runs a single load.
        /// </summary>
        private List<string> FindLDAPFilters()
        {
            List<string> filterList = new List<string>();
            foreach (SPSite SPS in this.WebApplication.Sites)
            using (SPS)
            {
                SPWeb webRoot = SPS.RootWeb;
                string filterPropName = String.Format("{0}_LDAPFilter", "b6630ad8-4b25-4e37-a557-cf30c3e9209a");
                if (webRoot.Properties.ContainsKey(filterPropName))
                {
                    String filter = (webRoot.Properties[filterPropName]);
                    if (!filterList.Contains(filter))
                    {
                        filterList.Add(filter);
                    }
                }
            }
            if (filterList.Count == 0)
            {
                filterList.Add("");
            }
            return filterList;
        }

        /// <summary>
        /// The first root web holding the flag decides; if no root web has it, debug mode is off.
        /// </summary>
        private bool IsDebugModeActivated()
        {
            foreach (SPSite SPS in this.WebApplication.Sites)
            using (SPS)
            {
                SPWeb webRoot = SPS.RootWeb;
                string debugModePropertyName = String.Format("{0}_DebugMode", "b6630ad8-4b25-4e37-a557-cf30c3e9209a");
                if (webRoot.Properties.ContainsKey(debugModePropertyName))
                {
                    return Convert.ToBoolean(webRoot.Properties[debugModePropertyName]);
                }
            }
            return false;
        }
    }
}
