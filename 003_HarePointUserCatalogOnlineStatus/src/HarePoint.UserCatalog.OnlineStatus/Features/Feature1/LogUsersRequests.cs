/*
 * When this web control loads, it checks whether a site feature with the definition id in
 * Globals.FeatureId is active in the current site collection. If so, it reads an XML list of
 * per-user last-activity entries from the root web's property bag and stamps the signed-in user's
 * entry with the current time, adding an entry if none exists. It then writes the whole list back
 * under elevated privileges. The read must run before the save so that other users' entries
 * survive the rewrite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using Microsoft.SharePoint;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace HarePoint.UserCatalog.OnlineStatus
{
    /// <summary>
    /// Records the time of the current user's last request in the root web's property bag.
    /// </summary>
    internal class LogUsersRequests : WebControl
    {
        /// <summary>
        /// Holds the entries for every user; GetLastUserActivityDictionary replaces it with the
        /// stored list on each load.
        /// </summary>
        private List<UserLogItem> _lastactivitydictionary = new List<UserLogItem>();
        /// <summary>
        /// Property-bag key: the feature id followed by "_lastactivity".
        /// </summary>
        private string lastactivitylog = string.Format("{0}_lastactivity",Globals.FeatureId);


        protected override void OnLoad(EventArgs e)
        {
            if (IsOnlineStatusFeatureActivate())
            {
                try
                {
                    SPUser user = SPContext.Current.Web.CurrentUser;

                    if (user != null)
                    {

                        GetLastUserActivityDictionary();

                        // Users are matched by SID; if duplicates exist, only the first match is
                        // updated.
                        var qu =
                            _lastactivitydictionary.Where(
                                entry => entry.UserSID == user.Sid).ToList();

                        if (qu.Count > 0)
                        {
                            qu[0].LastActivity = DateTime.Now;
                        }
                        else
                        {
                            var ui = new UserLogItem();
                            ui.UserSID = user.Sid;
                            ui.LastActivity = DateTime.Now;
                            _lastactivitydictionary.Add(ui);

                        }

                        SaveChanges();
                    }

                }
                catch
                {
                }
                // The base load runs only when the feature is active.
                base.OnLoad(e);
            }
        }



        private void GetLastUserActivityDictionary()
        {
            SPWeb web = SPContext.Current.Site.RootWeb;
            if (web.Properties.ContainsKey(lastactivitylog))
            {
                // GetObject yields null when the stored XML cannot be parsed, which the null check
                // below turns into an empty list.
                _lastactivitydictionary = XmlSerializerutils<List<UserLogItem>>.GetObject(web.Properties[lastactivitylog]);
            }
            if (_lastactivitydictionary == null)
            {
                _lastactivitydictionary = new List<UserLogItem>();
            }
        }

        private void SaveChanges()
        {
            // Kept so the finally block can restore the global setting whatever happens.
            var oldcatchexception = SPSecurity.CatchAccessDeniedException;

            try
            {
                SPWeb web = SPContext.Current.Site.RootWeb;

                // With this off, an access-denied error is raised to the catch blocks here instead
                // of being handled by SharePoint.
                SPSecurity.CatchAccessDeniedException = false;

                SPSecurity.CodeToRunElevated elevatedCode = delegate
                {

                    // A new SPSite is opened inside the delegate so the site and web objects carry
                    // the elevated identity rather than the caller's context identity.
                    using (SPSite ssite = new SPSite(SPContext.Current.Site.ID))
                    {
                        using (SPWeb sweb = ssite.OpenWeb(SPContext.Current.Site.RootWeb.ID))
                        {

                            // Lets the property bag be updated during a GET page request.
                            sweb.AllowUnsafeUpdates = true;
                            sweb.Properties[lastactivitylog] = XmlSerializerutils<List<UserLogItem>>.GetXmlString(_lastactivitydictionary);
                            sweb.Properties.Update();
                        }
                    }

                };
                SPSecurity.RunWithElevatedPrivileges(elevatedCode);
            }
            catch (UnauthorizedAccessException uae)
            {
            }
            catch (SPException se)
            {
            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = oldcatchexception;
            }
        }

        /// <summary>
        /// Scans the site collection's activated features and returns true on the first definition
        /// id equal to Globals.FeatureId.
        /// </summary>
        private bool IsOnlineStatusFeatureActivate()
        {

            Guid featureId = new Guid(Globals.FeatureId);
            foreach (SPFeature fi in SPContext.Current.Site.Features)
            {
                if (fi.DefinitionId == (featureId))
                {
                    return true;

                }
            }
            return false;
        }
    }
    /// <summary>
    /// Each public field becomes an XML element when the list is serialized.
    /// </summary>
    [Serializable()]
    public class UserLogItem
    {
        public string UserSID;
        public DateTime LastActivity;

    }

    public static class XmlSerializerutils<T>
    {
        /// <summary>
        /// If serialization throws, the exception is swallowed and whatever text was written so
        /// far, possibly none, is returned.
        /// </summary>
        public static string GetXmlString(T ObjectToSerilaze)
        {
            var sb = new StringBuilder();
            try
            {
                var xs = new System.Xml.Serialization.XmlSerializer(typeof(T));
                var writer = new StringWriter(sb);
                xs.Serialize(writer, ObjectToSerilaze);

            }
            catch (Exception exc)
            {
            }
            return sb.ToString();
        }
        /// <summary>
        /// Returns default(T), which is null for the list type, if reading or casting fails.
        /// </summary>
        public static T GetObject(string XmlString)
        {

            try
            {
                var xs = new System.Xml.Serialization.XmlSerializer(typeof(T));
                var stringReader = new StringReader(XmlString);
                return (T)xs.Deserialize(stringReader);
            }
            catch (Exception exc)
            {
            }

            return default(T);
        }
    }
}
