using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Xml.Linq;
using DevExpress.Web.ASPxTreeList;
using HarePoint.Licensing;
using System.Security.Principal;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Security.Cryptography.X509Certificates;
using System.Drawing;
using Microsoft.SharePoint.Administration;
using System.Data;
using System.Web;
namespace HarePoint.UserCatalog
{
    public class Settings
    {
        private const string FeatureDefinitionID = "b6630ad8-4b25-4e37-a557-cf30c3e9209a";
        public static string PluginId = FeatureDefinitionID;

        public Credentials AdminCredentials { get; set; }
        public SearchType UserCatalogSearchType { get; set; }
        public string UserFilter { get; set; }
        public UserFilterType UserFilterType { get; set; }
        public bool IsWebAppUserLocal { get; private set; }
        public UserCatalogViewType ViewType { get; set; }
        public string SelectedNode { get; set; }
        public GroupingSettimgs GroupingSettings { get; set; }
        public List<string> UserListADContainers { get; set; }
        public List<string> UserListADDNContainers { get; set; }
        public UserListSource UserListSourceType { get; set; }
        public bool ForceUpdateOU { get; set; }
        public bool ForceUpdateSite { get; set; }
        public bool ForceUpdateAl { get; set; }
        public List<string> UncreachableDNS { get; set; }
        public string Version { get; set; }
        public int PhotoHeight { get; set; }
        public bool ShowUPStub { get; set; }
        public bool DebugMode { get; set; }
        public string Theme { get; set; }
        public KnownColor GroupRowBackGround { get; set; }
        public KnownColor RowBackGround { get; set; }
        public KnownColor TitleRowBackGround { get; set; }
        public LicenseInfo LicenseInfo { get; set; }
        public string LDAPFilter { get; set; }

        public Settings()
        {
            UserFilterType = UserFilterType.Exclude;
            UserFilter = "";
        }
        public string GetSavedXml(UserCatalogViewType CurrentViewType)
        {
            string result = "";
            string key = "";
            SPSite siteColection = SPContext.Current.Site;
            SPWeb spWeb = siteColection.RootWeb;

           switch (CurrentViewType)
            {
                case UserCatalogViewType.Site:
                    key = string.Format("{0}_UserCatalogSiteXMl", FeatureDefinitionID.ToString());
                    break;
                case UserCatalogViewType.OrganizationUnit:
                    key = string.Format("{0}_UserCatalogOUXMl", FeatureDefinitionID.ToString());
                    break;
                case UserCatalogViewType.Alphabetical:
                    key = string.Format("{0}_UserCatalogAplXMl", FeatureDefinitionID.ToString());
                    break;
                default:
                    break;
            }
            if (spWeb.Properties.ContainsKey(key))
            {
                result = spWeb.Properties[key];
            }
            else
            {
                result = "";
            }

            return result;
        }

        public void SaveXml(string xml, UserCatalogViewType CurrentViewType)
        {
            try
            {
                
                SPSite siteColection = SPContext.Current.Site;
                SPWeb spWeb = siteColection.RootWeb;
                bool catch_access_denied = SPSecurity.CatchAccessDeniedException;
                SPSecurity.CatchAccessDeniedException = false;
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(siteColection.ID))
                    {

                        using (SPWeb web = site.OpenWeb(spWeb.ID))
                        {
                            bool allowunsafeupdatesback = web.AllowUnsafeUpdates;
                            web.AllowUnsafeUpdates = true;
                            switch (CurrentViewType)
                            { case UserCatalogViewType.Site:
                                    web.Properties[string.Format("{0}_UserCatalogSiteXMl", FeatureDefinitionID.ToString())] = xml;
                                    break;
                                case UserCatalogViewType.OrganizationUnit:
                                    web.Properties[string.Format("{0}_UserCatalogOUXMl", FeatureDefinitionID.ToString())] = xml;
                                    break;
                                case UserCatalogViewType.Alphabetical:
                                    web.Properties[string.Format("{0}_UserCatalogAplXMl", FeatureDefinitionID.ToString())] = xml;
                                    break;
                                default:
                                    break;
                            }
                            web.Properties.Update();
                            web.AllowUnsafeUpdates = allowunsafeupdatesback;
                        }
                    }
                });
                SPSecurity.CatchAccessDeniedException = catch_access_denied;
            }
            catch (Exception)
            {
            }
        }
        public void SaveWebAppserType(bool IsWebAppUserLocal)
        {
            SPSite siteColection = SPContext.Current.Site;
            SPWeb spWeb = siteColection.RootWeb;
            bool catch_access_denied = SPSecurity.CatchAccessDeniedException;
            SPSecurity.CatchAccessDeniedException = false;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(siteColection.ID))
                {

                    using (SPWeb web = site.OpenWeb(spWeb.ID))
                    {
                        bool allowunsafeupdatesback = web.AllowUnsafeUpdates;
                        web.AllowUnsafeUpdates = true;
                        web.Properties[string.Format("{0}_WebApplicationUserType", FeatureDefinitionID.ToString())] = IsWebAppUserLocal.ToString();

                        web.Properties.Update();
                        web.AllowUnsafeUpdates = allowunsafeupdatesback;
                        this.IsWebAppUserLocal = IsWebAppUserLocal;
                    }
                }
            });
            SPSecurity.CatchAccessDeniedException = catch_access_denied;
        }

        public void ReverseForceUpdate(UserCatalogViewType ViewType)
        {
            if (SPContext.Current!=null)
            {
            bool catch_access_denied = SPSecurity.CatchAccessDeniedException;
            SPSecurity.CatchAccessDeniedException = false;

            SPSite siteColection = SPContext.Current.Site;
            SPWeb spWeb = siteColection.RootWeb;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(siteColection.ID))
                {

                    using (SPWeb web = site.OpenWeb(spWeb.ID))
                    {
                        bool allowunsafeupdatesback = web.AllowUnsafeUpdates;
                        web.AllowUnsafeUpdates = true;

                        switch (ViewType)
                        {
                            case UserCatalogViewType.Site:
                                web.Properties[string.Format("{0}_ForceUpdateSite", FeatureDefinitionID.ToString())] = false.ToString();

                                break;
                            case UserCatalogViewType.OrganizationUnit:
                                web.Properties[string.Format("{0}_ForceUpdateOU", FeatureDefinitionID.ToString())] = false.ToString();

                                break;
                            case UserCatalogViewType.Alphabetical:
                                web.Properties[string.Format("{0}_ForceUpdateAl", FeatureDefinitionID.ToString())] = false.ToString();
                                break;
                        }
                        web.Properties.Update();
                        web.AllowUnsafeUpdates = allowunsafeupdatesback;
                    }
                }
            });
            SPSecurity.CatchAccessDeniedException = catch_access_denied;
        }
        }

        public void EnableForce()
        {
            if (SPContext.Current!=null)
            {
            bool catch_access_denied = SPSecurity.CatchAccessDeniedException;
            SPSecurity.CatchAccessDeniedException = false;

            SPSite siteColection = SPContext.Current.Site;
            SPWeb spWeb = siteColection.RootWeb;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(siteColection.ID))
                {

                    using (SPWeb web = site.OpenWeb(spWeb.ID))
                    {
                        bool allowunsafeupdatesback = web.AllowUnsafeUpdates;
                        web.AllowUnsafeUpdates = true;
                        web.Properties[string.Format("{0}_ForceUpdateSite", FeatureDefinitionID.ToString())] = true.ToString();
                        web.Properties[string.Format("{0}_ForceUpdateOU", FeatureDefinitionID.ToString())] = true.ToString();
                        web.Properties[string.Format("{0}_ForceUpdateAl", FeatureDefinitionID.ToString())] = true.ToString();
                        web.Properties.Update();
                        web.AllowUnsafeUpdates = allowunsafeupdatesback;
                    }
                }
            });
            SPSecurity.CatchAccessDeniedException = catch_access_denied;
        }
        }

        public void SaveUnreacableDomains(List<string> UnreachableDomains)
        {
            this.UncreachableDNS = UnreachableDomains;
        if (SPContext.Current!=null)
            {
            bool catch_access_denied = SPSecurity.CatchAccessDeniedException;
            SPSecurity.CatchAccessDeniedException = false;

            SPSite siteColection = SPContext.Current.Site;
            SPWeb spWeb = siteColection.RootWeb;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(siteColection.ID))
                {

                    using (SPWeb web = site.OpenWeb(spWeb.ID))
                    {
                        bool allowunsafeupdatesback = web.AllowUnsafeUpdates;
                        web.AllowUnsafeUpdates = true;

                            web.Properties[string.Format("{0}_UnreachableDomains", FeatureDefinitionID.ToString())] = string.Join(";", this.UncreachableDNS.ToArray());
                      
                        web.Properties.Update();
                        web.AllowUnsafeUpdates = allowunsafeupdatesback;
                    }
                }
            });
            SPSecurity.CatchAccessDeniedException = catch_access_denied;
            }

        }
        public void SaveSettings()
        {
            SPSite siteColection = SPContext.Current.Site;
            SPWeb spWeb = siteColection.RootWeb;
            bool catch_access_denied = SPSecurity.CatchAccessDeniedException;
            SPSecurity.CatchAccessDeniedException = false;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(siteColection.ID))
                {

                    using (SPWeb web = site.OpenWeb(spWeb.ID))
                    {
                        bool allowunsafeupdatesback = web.AllowUnsafeUpdates;
                        web.AllowUnsafeUpdates = true;

                        web.Properties[string.Format("{0}_UserCatalogSearchType", FeatureDefinitionID.ToString())] = UserCatalogSearchType.ToString();
                        web.Properties[string.Format("{0}_UserFilter", FeatureDefinitionID.ToString())] = UserFilter;
                        web.Properties[string.Format("{0}_UserFilterType", FeatureDefinitionID.ToString())] = UserFilterType.ToString();

                        web.Properties[string.Format("{0}_Grouping", FeatureDefinitionID.ToString())] = GroupingSettings.ToString();
                        web.Properties[string.Format("{0}_UserListSource", FeatureDefinitionID.ToString())] = string.Join(";", UserListADContainers.ToArray());
                        web.Properties[string.Format("{0}_UserListSourceType", FeatureDefinitionID.ToString())] = UserListSourceType.ToString();
                        web.Properties[string.Format("{0}_UserListDNSource", FeatureDefinitionID.ToString())] = string.Join(";", UserListADDNContainers.ToArray());

                        web.Properties[string.Format("{0}_ForceUpdateSite", FeatureDefinitionID.ToString())] = true.ToString();
                        web.Properties[string.Format("{0}_ForceUpdateOU", FeatureDefinitionID.ToString())] = true.ToString();
                        web.Properties[string.Format("{0}_ForceUpdateAl", FeatureDefinitionID.ToString())] = true.ToString();
                        web.Properties[string.Format("{0}_MaxPhotoHeight", FeatureDefinitionID.ToString())] = PhotoHeight.ToString();
                        web.Properties[string.Format("{0}_AdminCredentials", FeatureDefinitionID.ToString())] = XmlSerilizeUtility.Obj2XmlStr((object)AdminCredentials);

                        web.Properties[string.Format("{0}_DisplayPictureStub", FeatureDefinitionID.ToString())] = Convert.ToString(ShowUPStub);
                        web.Properties[string.Format("{0}_DebugMode", FeatureDefinitionID.ToString())] = Convert.ToString(DebugMode);
                        web.Properties[string.Format("{0}_DebugMode", FeatureDefinitionID.ToString())] = Convert.ToString(DebugMode);
                        web.Properties[string.Format("{0}_Theme", FeatureDefinitionID.ToString())] = Theme;
                        web.Properties[string.Format("{0}_GroupRowBackground", FeatureDefinitionID.ToString())] = GroupRowBackGround.ToString();
                        web.Properties[string.Format("{0}_RowBackground", FeatureDefinitionID.ToString())] = RowBackGround.ToString();
                        web.Properties[string.Format("{0}_TitleRowBackGround", FeatureDefinitionID.ToString())] = TitleRowBackGround.ToString();

                        web.Properties[string.Format("{0}_LicenseInfo", FeatureDefinitionID.ToString())] = XmlSerilizeUtility.Obj2XmlStr((object)LicenseInfo);
                            web.Properties[string.Format("{0}_LDAPFilter", FeatureDefinitionID.ToString())] = LDAPFilter;
                        web.Properties.Update();
                        web.AllowUnsafeUpdates = allowunsafeupdatesback;
                    }
                }
            });
            SPSecurity.CatchAccessDeniedException = catch_access_denied;
        }
        static void RemoveProperty(SPWeb spWeb, string propertyname)
        {
            var isUnsafeAllow = spWeb.AllowUnsafeUpdates;
            spWeb.AllowUnsafeUpdates = true;
            spWeb.Properties[propertyname] = null;
            spWeb.Properties.Update();
            spWeb.AllowUnsafeUpdates = false;

            spWeb.AllowUnsafeUpdates = true;
            spWeb.AllProperties.Remove(propertyname);

            spWeb.AllowUnsafeUpdates = isUnsafeAllow;
        }
        public void UpdateVersionNumberAndInstallDate(SPSite SiteCollection)
        {
            SPWeb spWeb = SiteCollection.RootWeb;
            var isRWasAllowed = spWeb.AllowUnsafeUpdates;
            spWeb.AllowUnsafeUpdates = true;

            spWeb.Properties[string.Format("{0}_LicenseInfo", FeatureDefinitionID.ToString())] = XmlSerilizeUtility.Obj2XmlStr((object)LicenseInfo);
            spWeb.Properties.Update();
            spWeb.AllowUnsafeUpdates = isRWasAllowed;
        }
        public void RestoreSettings(SPSite SiteCollection)
        {
            SPWeb spWeb = SiteCollection.RootWeb;
            string propertyName = "";
            propertyName = string.Format("{0}_Version", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                Version = spWeb.Properties[propertyName];
                if (Version == null)
                    Version = "1.0.0.0";
            }
            else
            {
                Version = "1.3.871.951";
            }
            propertyName = string.Format("{0}_LicenseInfo", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                LicenseInfo = XmlSerilizeUtility.XmlStr2Obj<LicenseInfo>(spWeb.Properties[propertyName].ToString());
            }
            else
            {
                LicenseInfo = new HarePoint.Licensing.LicenseInfo();
            }
            propertyName = string.Format("{0}_InstallDate", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                LicenseInfo.InstallationTime  = Convert.ToDateTime(spWeb.Properties[propertyName]);
                RemoveProperty(spWeb, propertyName);
            }


        }
        public void RestoreSettings()
        {
            SPSite siteColection = SPContext.Current.Site;
            SPWeb spWeb = siteColection.RootWeb;
            string propertyName = "";
            propertyName = string.Format("{0}_UserCatalogSearchType", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                UserCatalogSearchType = (HarePoint.UserCatalog.SearchType)Enum.Parse(typeof(HarePoint.UserCatalog.SearchType), spWeb.Properties[propertyName]);
            }
            else
            {
                UserCatalogSearchType = SearchType.DisplayNameContainsValue;
            }
            propertyName = string.Format("{0}_UserFilter", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                UserFilter = spWeb.Properties[propertyName].ToString();
            }
            else
            {
                UserFilter = "";
            }
            propertyName = string.Format("{0}_UserFilterType", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                UserFilterType = (HarePoint.UserCatalog.UserFilterType)Enum.Parse(typeof(HarePoint.UserCatalog.UserFilterType), spWeb.Properties[propertyName]);
            }
            else
            {
                UserFilterType = UserFilterType.Exclude;
            }
            propertyName = string.Format("{0}_WebApplicationUserType", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                IsWebAppUserLocal = bool.Parse(spWeb.Properties[propertyName]);

            }
            
            propertyName = string.Format("{0}_LicenseInfo", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                LicenseInfo = XmlSerilizeUtility.XmlStr2Obj<LicenseInfo>(spWeb.Properties[propertyName].ToString());
            }
            else
            {
                LicenseInfo = new HarePoint.Licensing.LicenseInfo();
            }
            propertyName = string.Format("{0}_LicenseKeys", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                List<string> KeyList = new List<string>();
                if (KeyList == null)
                    KeyList = new List<string>();
                if (KeyList.Count > 0)
                    KeyList.Clear();
                var keys = spWeb.Properties[propertyName].Split(new char[] { ' ', '\n', '\t', '\r', ';', ',', '.' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                foreach (var key in keys)
                {
                    if (!KeyList.Contains(key))
                        if (CheckLicenseKey(key))
                            KeyList.Add(key);
                }
                LicenseInfo.Keys = KeyList.ToArray();

                RemoveProperty(spWeb, propertyName);
            }
          
            propertyName = string.Format("{0}_UserCatalogViewType", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                ViewType = (HarePoint.UserCatalog.UserCatalogViewType)Enum.Parse(typeof(HarePoint.UserCatalog.UserCatalogViewType), spWeb.Properties[propertyName]);
            }
            else
            {
                ViewType = UserCatalogViewType.Site;
            }
            propertyName = string.Format("{0}_UserCatalogSelectedNode", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                SelectedNode = spWeb.Properties[propertyName];
            }
            else
            {
                SelectedNode = "";
            }
            propertyName = string.Format("{0}_Grouping", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                GroupingSettings = new GroupingSettimgs(spWeb.Properties[propertyName]);
            }
            else
            {
                GroupingSettings = new GroupingSettimgs();
            }
            propertyName = string.Format("{0}_UserListSourceType", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                UserListSourceType = (HarePoint.UserCatalog.UserListSource)Enum.Parse(typeof(HarePoint.UserCatalog.UserListSource), spWeb.Properties[propertyName]);
            }
            else
            {
                UserListSourceType = UserListSource.Site;
            }
            propertyName = string.Format("{0}_UserListSource", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                string[] adcontiners = spWeb.Properties[propertyName].Split(new char[] { '\n', '\t', '\r', ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                UserListADContainers = new List<string>(adcontiners);
            }
            else
            {
                UserListADContainers = new List<string>();
            }
            propertyName = string.Format("{0}_UserListDNSource", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                string[] adcontiners = spWeb.Properties[propertyName].Split(new char[] { '\n', '\t', '\r', ';' }, StringSplitOptions.RemoveEmptyEntries);
                UserListADDNContainers = new List<string>(adcontiners);
            }
            else
            {
                UserListADDNContainers = new List<string>();
            }
            propertyName = string.Format("{0}_ForceUpdateSite", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                ForceUpdateSite = Convert.ToBoolean(spWeb.Properties[propertyName]);
            }
            else
            {
                ForceUpdateSite = false;
            }
            propertyName = string.Format("{0}_ForceUpdateOU", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                ForceUpdateOU = Convert.ToBoolean(spWeb.Properties[propertyName]);
            }
            else
            {
                ForceUpdateOU = false;
            }
            propertyName = string.Format("{0}_ForceUpdateAl", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                ForceUpdateAl = Convert.ToBoolean(spWeb.Properties[propertyName]);
            }
            else
            {
                ForceUpdateAl = false;
            }
            propertyName = string.Format("{0}_UnreachableDomains", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                string[] useragentConfigval = spWeb.Properties[propertyName].Split(new char[] { '\n', '\t', '\r', ';' }, StringSplitOptions.RemoveEmptyEntries);
                UncreachableDNS = new List<string>(useragentConfigval);
            }
            else
            {
                UncreachableDNS = new List<string>();
            }
            propertyName = string.Format("{0}_MaxPhotoHeight", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                PhotoHeight = Convert.ToInt32(spWeb.Properties[propertyName]);
            }
            else
            {
                PhotoHeight = 128;
            }
            propertyName = string.Format("{0}_AdminCredentials", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                AdminCredentials = XmlSerilizeUtility.XmlStr2Obj<Credentials>((string)spWeb.Properties[propertyName]);
            }
            else
            {
                AdminCredentials = new Credentials();
            }
            propertyName = string.Format("{0}_DisplayPictureStub", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                this.ShowUPStub = Convert.ToBoolean(spWeb.Properties[propertyName]);
            }
            else
            {
                this.ShowUPStub = false;
            }
            propertyName = string.Format("{0}_DebugMode", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                DebugMode = Convert.ToBoolean(spWeb.Properties[propertyName]);
            }
            else
            {
                DebugMode = false;
            }
            propertyName = string.Format("{0}_Theme", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                Theme = spWeb.Properties[propertyName].ToString();
            }
            else
            {
                Theme = "";
            }

            propertyName = string.Format("{0}_GroupRowBackground", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                GroupRowBackGround = (KnownColor)Enum.Parse(typeof(KnownColor), spWeb.Properties[propertyName].ToString());

            }
            else
            {
                GroupRowBackGround = default(KnownColor);
            }
            propertyName = string.Format("{0}_RowBackground", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                RowBackGround = (KnownColor)Enum.Parse(typeof(KnownColor), spWeb.Properties[propertyName].ToString());

            }
            else
            {
                RowBackGround = default(KnownColor);
            }
            propertyName = string.Format("{0}_TitleRowBackGround", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                TitleRowBackGround = (KnownColor)Enum.Parse(typeof(KnownColor), spWeb.Properties[propertyName].ToString());

            }
            else
            {
                TitleRowBackGround = default(KnownColor);
            }
            propertyName = string.Format("{0}_LDAPFilter", FeatureDefinitionID.ToString());
            if (spWeb.Properties.ContainsKey(propertyName))
            {
                LDAPFilter = spWeb.Properties[propertyName].ToString();
            }
            else
            {
                LDAPFilter = "";
            }
        }

        public bool Filter(SPUser user)
        {
            bool matchuser = true;
            string[] filterStrings = UserFilter.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var filterString in filterStrings)
            {
                foreach (SPGroup group in user.Groups)
                {
                    if (group.Name == filterString)
                    {
                        matchuser = false;
                    }
                }
                if (user.LoginName == filterString)
                {
                    matchuser = false;
                }
                if (matchuser == false)
                    break;
            }



            return ((matchuser) && (this.UserFilterType == UserFilterType.Exclude)) || ((!matchuser) && (this.UserFilterType == UserFilterType.Include));
        }

        public bool CheckLicenseKey(string key)
        {
            MD5 md5 = new MD5CryptoServiceProvider();

            Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
            System.IO.Stream file = thisExe.GetManifestResourceStream("HarePoint.UserCatalog.Keys.UserCatalogServer.bin");
            string signature = (new StreamReader(thisExe.GetManifestResourceStream("HarePoint.UserCatalog.Keys.UserCatalogServer.sign"))).ReadToEnd();

            byte[] hash = md5.ComputeHash(file);
            StringBuilder hashstring = new StringBuilder();

            for (int i = 0; i < hash.Length; i++)
            {
                if (i != 0) hashstring.Append(", ");
                hashstring.AppendFormat("0x{0:x2}", hash[i]);
            }

            if (!signature.Equals(hashstring.ToString(), StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }

            file = thisExe.GetManifestResourceStream("HarePoint.UserCatalog.Keys.UserCatalogServer.bin");
            byte[] keyHash = md5.ComputeHash(Encoding.ASCII.GetBytes(key));
            byte[] readHash = new byte[keyHash.Length];
            while (file.Read(readHash, 0, 16) == 16)
            {
                if (keyHash.SequenceEqual(readHash))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsOnlineStatusFeatureActivate()
        {
            foreach (SPFeature feature in SPContext.Current.Site.Features)
            {
                if (feature.DefinitionId == new Guid("b2b309a3-294f-476c-b666-181a7b6df632"))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
