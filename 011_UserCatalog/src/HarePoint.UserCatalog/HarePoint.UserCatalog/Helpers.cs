using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Web;
using Microsoft.SharePoint;

namespace HarePoint.UserCatalog
{
    /// <summary>The catalog's directory lookups and the rendering of a user's details.</summary>
    public static class Helpers
    {
        private const string PropertyListTitle = "Harepoint User Catalog Property List";
        private const string LayoutListTitle = "UserCatalog User Properties Layout";

        /// <summary>
        /// Whether the directory is out of reach: no administrator credentials are set and the application pool runs
        /// as an account of this machine rather than of a domain.
        /// </summary>
        public static bool IsAppPoolUserLocal(Credentials credentials)
        {
            if (!Credentials.IsNullOrEmpty(credentials))
            {
                return false;
            }

            string name = WindowsIdentity.GetCurrent().Name;
            int slash = name.IndexOf('\\');
            return slash < 0 || name.Substring(0, slash).Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The directory entry of the distinguished name, on a server of its domain; with the credentials when there are some.</summary>
        public static DirectoryEntry GetDirectoryEntryByDN(string dn, Credentials credentials)
        {
            string path = string.Format("LDAP://{0}/{1}", DomainOf(dn), dn);
            return Credentials.IsNullOrEmpty(credentials)
                ? new DirectoryEntry(path)
                : new DirectoryEntry(path, credentials.Login, credentials.Password);
        }

        /// <summary>The distinguished name of the account with that SID, or an empty string.</summary>
        public static string GetUserDn(string sid, bool isWebAppUserLocal, Credentials credentials)
        {
            if (isWebAppUserLocal || string.IsNullOrEmpty(sid))
            {
                return string.Empty;
            }

            try
            {
                string root = "DC=" + Forest.GetCurrentForest().RootDomain.Name.Replace(".", ",DC=");
                using (DirectoryEntry rootEntry = GetDirectoryEntryByDN(root, credentials))
                using (DirectorySearcher searcher = new DirectorySearcher(rootEntry, string.Format("(objectSid={0})", sid), new[] { "distinguishedName" }))
                {
                    SearchResult result = searcher.FindOne();
                    return result == null ? string.Empty : result.Properties["distinguishedName"][0].ToString();
                }
            }
            catch (Exception ex)
            {
                Logging.LogError("Error", string.Format("Unable to find the user with SID {0}. {1}", sid, ex.Message), ex.StackTrace);
                return string.Empty;
            }
        }

        /// <summary>A user's DN, CN, SID and display name (the CN where there is none) from a directory search result.</summary>
        public static void GetUserPropertiesFromLDAPResults(SearchResult result, out string DN, out string CN, out string SID, out string displayName)
        {
            DN = result.Properties["distinguishedName"][0].ToString();
            CN = result.Properties["cn"][0].ToString();
            SID = result.Properties.Contains("objectSid") ? new SecurityIdentifier((byte[])result.Properties["objectSid"][0], 0).Value : string.Empty;
            displayName = result.Properties.Contains("displayName") ? result.Properties["displayName"][0].ToString() : CN;
        }

        /// <summary>The name to show: the display name, else the CN, else the first part of the DN.</summary>
        public static void GetUserNameFromDNCN(string DN, string CN, string Name, out string userName)
        {
            userName = !string.IsNullOrEmpty(Name) ? Name
                : !string.IsNullOrEmpty(CN) ? CN
                : (DN ?? string.Empty).Split(',')[0].Split('=').Last();
        }

        /// <summary>The user's thumbnailPhoto, or null.</summary>
        public static byte[] GetADUserPhoto(string dn, Credentials credentials)
        {
            using (DirectoryEntry entry = GetDirectoryEntryByDN(dn, credentials))
            {
                return entry.Properties.Contains("thumbnailPhoto") ? entry.Properties["thumbnailPhoto"].Value as byte[] : null;
            }
        }

        /// <summary>
        /// The user's details as the layout list groups them: a table per group (its title in customHeaders), each
        /// property's name and value, Active Directory ones from the user's entry and SharePoint ones from the site's
        /// user information list. columnWidths holds each group's width of the name column.
        /// </summary>
        public static List<usercatalogDS.UserDetailsInnerDataTable> GetUserDetails(int spid, string sid, string dn, bool isWebAppUserLocal, out List<string> customHeaders,
            List<string> unreachableDNs, int photoHeight, out Dictionary<string, string> columnWidths, Credentials credentials, bool showUPStub)
        {
            List<usercatalogDS.UserDetailsInnerDataTable> tables = new List<usercatalogDS.UserDetailsInnerDataTable>();
            customHeaders = new List<string>();
            columnWidths = new Dictionary<string, string>();
            SPWeb web = SPContext.Current.Site.RootWeb;
            SPList propertyList = web.Lists.TryGetList(PropertyListTitle);
            SPList layoutList = web.Lists.TryGetList(LayoutListTitle);
            if (propertyList == null || layoutList == null)
            {
                return tables;
            }

            Dictionary<string, SPListItem> properties = new Dictionary<string, SPListItem>();
            foreach (SPListItem item in propertyList.Items)
            {
                properties[Convert.ToString(item["PropertyInternalID"])] = item;
            }

            DirectoryEntry entry = null;
            if (!isWebAppUserLocal && !string.IsNullOrEmpty(dn) && !unreachableDNs.Any(u => dn.EndsWith(u, StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    entry = GetDirectoryEntryByDN(dn, credentials);
                    entry.RefreshCache();
                }
                catch (Exception ex)
                {
                    Logging.LogError("Error", string.Format("Unable to read the directory entry {0}. {1}", dn, ex.Message), ex.StackTrace);
                    unreachableDNs.Add("DC=" + DomainOf(dn).Replace(".", ",DC="));
                    entry = null;
                }
            }

            SPListItem userItem = null;
            if (spid > 0)
            {
                try
                {
                    userItem = web.SiteUserInfoList.GetItemById(spid);
                }
                catch (ArgumentException)
                {
                }
            }

            foreach (SPListItem group in layoutList.Items)
            {
                usercatalogDS.UserDetailsInnerDataTable table = new usercatalogDS.UserDetailsInnerDataTable { TableName = Convert.ToString(group["Title"]) };
                foreach (string id in Convert.ToString(group["UserProperies"]).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    SPListItem property;
                    if (!properties.TryGetValue(id.Trim(), out property))
                    {
                        continue;
                    }

                    string name = Convert.ToString(property["PropertyDispalyName"]);
                    string attribute = Convert.ToString(property["PropertyInternalName"]);
                    string value;
                    if (Convert.ToString(property["PropertyType"]) == "SharePoint")
                    {
                        ListItemHelpers.TryGetValue(userItem, attribute, out value);
                        value = HttpUtility.HtmlEncode(value ?? string.Empty);
                    }
                    else if (attribute == "thumbnailPhoto")
                    {
                        bool hasPhoto = entry != null && entry.Properties.Contains("thumbnailPhoto");
                        value = hasPhoto || showUPStub
                            ? string.Format("<img src=\"{0}\" height=\"{1}\" alt=\"\" />", hasPhoto ? "/_layouts/HarepointUserCatalog/GetImage.ashx?dn=" + HttpUtility.UrlEncode(dn) : "/_layouts/images/person.gif", photoHeight)
                            : string.Empty;
                    }
                    else
                    {
                        value = entry == null ? string.Empty : HttpUtility.HtmlEncode(new ADPropertyHelper(entry, credentials)[attribute]);
                    }

                    if (!string.IsNullOrEmpty(value))
                    {
                        table.AddUserDetailsInnerRow(name, value);
                    }
                }

                if (table.Rows.Count > 0)
                {
                    tables.Add(table);
                    customHeaders.Add(table.TableName);
                    columnWidths[table.TableName] = string.Format("{0}em", table.Rows.Cast<System.Data.DataRow>().Max(r => r[0].ToString().Length) / 2 + 2);
                }
            }

            return tables;
        }

        /// <summary>A sample user's details, for the settings page's preview.</summary>
        public static List<usercatalogDS.UserDetailsInnerDataTable> GetUserDetailsDemo(out List<string> properties)
        {
            usercatalogDS.UserDetailsInnerDataTable general = new usercatalogDS.UserDetailsInnerDataTable { TableName = "General" };
            general.AddUserDetailsInnerRow("First Name", "John");
            general.AddUserDetailsInnerRow("Last Name", "Smith");
            general.AddUserDetailsInnerRow("Title", "Sales Manager");
            general.AddUserDetailsInnerRow("Department", "Sales");
            usercatalogDS.UserDetailsInnerDataTable telephones = new usercatalogDS.UserDetailsInnerDataTable { TableName = "Telephones" };
            telephones.AddUserDetailsInnerRow("Telephone", "+1 555 0100");
            telephones.AddUserDetailsInnerRow("Mobile", "+1 555 0101");
            properties = new List<string> { general.TableName, telephones.TableName };
            return new List<usercatalogDS.UserDetailsInnerDataTable> { general, telephones };
        }

        /// <summary>The details as an HTML table: each group's title row, then a row per property, in the colours given (none where empty).</summary>
        public static StringBuilder RenderProperties(List<usercatalogDS.UserDetailsInnerDataTable> tables, List<string> headers, Dictionary<string, string> columnWidths,
            string groupRowBackground, string rowBackground, string titleRowBackground)
        {
            StringBuilder html = new StringBuilder("<table class=\"hpuc-details\" cellspacing=\"0\" cellpadding=\"2\">");
            for (int i = 0; i < tables.Count; i++)
            {
                string header = i < headers.Count ? headers[i] : tables[i].TableName;
                string width;
                columnWidths.TryGetValue(header, out width);
                html.AppendFormat("<tr{0}><th colspan=\"2\" align=\"left\">{1}</th></tr>", Background(groupRowBackground), HttpUtility.HtmlEncode(header));
                foreach (System.Data.DataRow row in tables[i].Rows)
                {
                    html.AppendFormat("<tr{0}><td{1}{2}>{3}</td><td>{4}</td></tr>", Background(rowBackground), Background(titleRowBackground),
                        string.IsNullOrEmpty(width) ? string.Empty : " style=\"width:" + width + "\"", HttpUtility.HtmlEncode(row[0].ToString()), row[1]);
                }
            }
            return html.Append("</table>");
        }

        private static string Background(string color)
        {
            return string.IsNullOrEmpty(color) ? string.Empty : string.Format(" bgcolor=\"{0}\"", color);
        }

        private static string DomainOf(string dn)
        {
            return string.Join(".", dn.Split(',').Select(p => p.Trim()).Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p.Substring(3)).ToArray());
        }
    }
}
