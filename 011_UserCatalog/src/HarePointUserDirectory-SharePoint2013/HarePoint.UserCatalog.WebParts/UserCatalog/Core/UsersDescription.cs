/*
 * Merges the users of every site collection in a web application into existing user-details XML.
 * For each root web it walks all users and reads account, e-mail, mobile number, about-me and SIP
 * address from the site's user information list. The display name comes from the user object
 * itself. Each value goes through AddUpdateProperty with the user's SID and the root web ID, and
 * the combined XML string is returned.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;

namespace HarePoint.UserCatalog
{
    public static class UsersDesc
    {
        public static string Load(SPWebApplication spWebApp, string xmldata, bool DebugMode)
        {

            // Starts from the XML built by the directory loads, so site users are added to or
            // update those entries.
            XmlUserDetails xmlud = new XmlUserDetails(xmldata);

            // The using disposes each SPSite as the loop moves on.
            foreach (SPSite site in spWebApp.Sites)
            using (site)
            {
                SPWeb spWeb = site.RootWeb;
                SPUserCollection users = spWeb.AllUsers;
                SPList UIList = null;
                UIList = spWeb.SiteUserInfoList;
                int iCounter = users.Count;
                int i, t = 0;

                if (DebugMode)
                    Logging.LogMessage("Info", String.Format("{0} site collection {1} users have been found.", iCounter, site.Url));

                for (i = 0; i < users.Count; i++)
                {
                    SPUser user = users[i];
                    SPListItem userInfoItem = null;
                    try
                    {
                        // If the lookup throws, userInfoItem stays null and every list-based value
                        // below starts from an empty string.
                        userInfoItem = UIList.GetItemById(user.ID);
                    }
                    catch (Exception)
                    {
                        if (DebugMode)
                            Logging.LogMessage("Error", String.Format("{0} Unable to get user with SPID {0}!", user.Name));
                    }

                    #region get user props
                    string property = "Account";
                    string propertyValue = "";
                    ListItemHelpers.TryGetValue<string>(userInfoItem, property, out propertyValue);
                    xmlud.AddUpdateProperty(user.Sid, spWeb.ID.ToString(), property, propertyValue);

                    property = "Name";
                    // Taken from the SPUser rather than the list item, so it is set even when the
                    // item lookup failed.
                    propertyValue = user.Name;
                    xmlud.AddUpdateProperty(user.Sid, spWeb.ID.ToString(), property, propertyValue);

                    property = "E-Mail";
                    propertyValue = "";
                    ListItemHelpers.TryGetValue<string>(userInfoItem, property, out propertyValue);
                    xmlud.AddUpdateProperty(user.Sid, spWeb.ID.ToString(), property, propertyValue);

                    property = "Mobile Number";
                    propertyValue = "";
                    ListItemHelpers.TryGetValue<string>(userInfoItem, property, out propertyValue);
                    xmlud.AddUpdateProperty(user.Sid, spWeb.ID.ToString(), property, propertyValue);

                    property = "About Me";
                    propertyValue = "";
                    ListItemHelpers.TryGetValue<string>(userInfoItem, property, out propertyValue);
                    xmlud.AddUpdateProperty(user.Sid, spWeb.ID.ToString(), property, propertyValue);

                    property = "SIP Address";
                    propertyValue = "";
                    ListItemHelpers.TryGetValue<string>(userInfoItem, property, out propertyValue);
                    xmlud.AddUpdateProperty(user.Sid, spWeb.ID.ToString(), property, propertyValue);
                    #endregion

                    // Counts users for the debug summary; no user is skipped, so it ends equal to
                    // users.Count.
                    t++;

                    if (DebugMode)
                        Logging.LogMessage("Info", String.Format("Site collection user {0} have been added to cache.", user.Name));
                }

                if (DebugMode)
                    Logging.LogMessage("Info", String.Format("{0} site collection users have been added to cache.", t));
            }

            return xmlud.GetXmlData();
        }
    }
}
