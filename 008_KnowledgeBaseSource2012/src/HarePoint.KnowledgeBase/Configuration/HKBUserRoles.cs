/*
 * Stores, for each role, a list of SharePoint principal IDs, which may be user or group IDs, and
 * answers whether a given user or the current user holds a role. It also decides whether someone
 * may manage settings or edit articles, categories and templates. SetUserIdsForRole fills
 * RoleGroups by reusing the role's existing entry or appending a new one, and every lookup takes
 * the first entry with a matching role. Role checks run from IsCurrentUserInRole through
 * IsUserInRole(SPUser) to RoleGroupInfo.Contains, which depends on UserInfo equality by Id. Static
 * helpers convert between account names and principal IDs, trying site groups before users.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Xml.Serialization;
using Microsoft.SharePoint.WebControls;
using HarePoint.KnowledgeBase.Utils;

namespace HarePoint.KnowledgeBase.Configuration
{
    public class HKBUserRoles
    {
        public enum UserRole
        {
            Unknown,
            Administrator,
            Editor,
            Manager,
            MyPages
        }

        public class UserInfo
        {
            public int Id { get; set; }

            public UserInfo() { }

            public UserInfo(int id) { this.Id = id; }

            /// <summary>
            /// Hashing and equality both use only Id, so List.Contains in RoleGroupInfo.Contains
            /// matches a fresh UserInfo with the same Id; changing one of these methods without the
            /// other breaks membership lookup.
            /// </summary>
            public override int GetHashCode()
            {
                return  this.Id.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                UserInfo ui = obj as UserInfo;
                if (ui == null)
                    return false;

                return this.Id == ui.Id;
            }

            public override string ToString() { return this.Id.ToString(); }
        }

        public class RoleGroupInfo
        {
            [XmlAttribute]
            public UserRole Role;
            public List<UserInfo> Users;

            /// <summary>
            /// XmlSerializer needs a public parameterless constructor to rebuild instances; this
            /// one gives the role Unknown and an empty, non-null Users list.
            /// </summary>
            public RoleGroupInfo() : this(UserRole.Unknown) { }
            
            public RoleGroupInfo(UserRole role)
            {
                this.Role = role;
                this.Users = new List<UserInfo>();
            }

            public bool Contains(int userId)
            {
                return this.Users.Contains(new UserInfo(userId));
            }
        }

        public class RoleGroupInfoCollection : List<RoleGroupInfo> { }

        private RoleGroupInfoCollection roleGroups;

        public RoleGroupInfoCollection RoleGroups
        {
            get { return this.roleGroups; }
            set { this.roleGroups = value; }
        }

        public HKBUserRoles()
        {
            RoleGroups = new RoleGroupInfoCollection();
        }

        public bool ContainsRole(UserRole role)
        { 
            foreach (RoleGroupInfo rg in this.RoleGroups)
                if (rg.Role == role)
                    return true;

            return false;
        }

        /// <summary>
        /// Returns the first group with this role, or null; callers treat null as a role with no
        /// members.
        /// </summary>
        public RoleGroupInfo TryGetRole(UserRole role)
        {
            foreach (RoleGroupInfo rg in this.RoleGroups)
                if (rg.Role == role)
                    return rg;

            return null;
        }
      
        public void Clear()
        {
            this.RoleGroups.Clear();
        }

        /// <summary>
        /// Builds a new list, so changing it does not touch the stored users; a missing role yields
        /// an empty list rather than null.
        /// </summary>
        public List<int> GetUserIdsForRole(UserRole role)
        {
            List<int> userIds = new List<int>();
            RoleGroupInfo rg = this.TryGetRole(role);
            if (rg == null)
                return userIds;

            foreach (UserInfo ui in rg.Users)
                userIds.Add(ui.Id);

            return userIds;
        }

        /// <summary>
        /// Replaces the role's members, adding the role group when missing; duplicate IDs in
        /// userIds are stored as separate entries. Example: setting Editor to [5, 7] and then
        /// reading it back gives [5, 7].
        /// </summary>
        public void SetUserIdsForRole(UserRole role, List<int> userIds)
        {
            RoleGroupInfo rg = this.TryGetRole(role);
            if (rg == null)
            {
                rg = new RoleGroupInfo(role);
                this.RoleGroups.Add(rg);
            }

            rg.Users.Clear();
            foreach (int Id in userIds)
                rg.Users.Add(new UserInfo(Id));
        }

        public bool IsUserInRole(int userId, UserRole role)
        {
            RoleGroupInfo rg = this.TryGetRole(role);
            if (rg == null)
                return false;

            return rg.Contains(userId);
        }

        public bool IsUserInRole(SPUser user, UserRole role)
        {
            if (user == null)
                return false;

            if (this.IsUserInRole(user.ID, role))
                return true;

            // Stored IDs may be group IDs, so a user is in the role through any SharePoint group
            // listed for it. Example: group 12 is listed for Editor and user 40 belongs to group
            // 12, so the result is true.
            foreach (SPGroup group in user.Groups)
                if (this.IsUserInRole(group.ID, role))
                    return true;

            return false;
        }

        public bool IsCurrentUserInRole(UserRole role)
        {
            if (SPContext.Current == null || SPContext.Current.Web == null || SPContext.Current.Web.CurrentUser == null)
                return false;

            return this.IsUserInRole(SPContext.Current.Web.CurrentUser, role);
        }

        public bool CanUserManageSettings(SPContext context)
        {
            if (context == null)
                return false;

            // Any one of three grants access: site collection admin, ManageWeb permission on the
            // context web, or the Administrator role; the |= operator evaluates all three checks.
            bool canManage = (context.Web.CurrentUser != null && context.Web.CurrentUser.IsSiteAdmin);
            canManage |= context.Web.DoesUserHavePermissions(Microsoft.SharePoint.SPBasePermissions.ManageWeb);
            canManage |= this.IsCurrentUserInRole(UserRole.Administrator);

            return canManage;
        }

        public bool CanCurrentUserViewArticles()
        {
            return true;
        }

        public bool CanCurrentUserEditArticles()
        {
            return this.IsCurrentUserInRole(UserRole.Administrator) || this.IsCurrentUserInRole(UserRole.Editor); 
        }

        public bool CanCurrentUserEditCategories()
        {
            return this.IsCurrentUserInRole(UserRole.Administrator) || this.IsCurrentUserInRole(UserRole.Editor);
        }

        public bool CanCurrentUserEditArticleTemplates()
        {
            return this.IsCurrentUserInRole(UserRole.Administrator) || this.IsCurrentUserInRole(UserRole.Editor);
        }

        /// <summary>
        /// The group lookup comes first, and a missing group or a thrown error falls through to
        /// EnsureUser, which resolves the account and adds it to the web's users if needed.
        /// </summary>
        public static int ConvertAccountToId(SPWeb web, string account)
        {
            try
            {
                SPGroup group = web.SiteGroups[account];
                if (group != null)
                {
                    return group.ID;
                }
            }
            catch
            {
                // Not supported when two principals with same name exists
            }
            SPUser user = web.EnsureUser(account);
            return user.ID;
        }

        /// <summary>
        /// Tries the ID as a site group, then as a site user, and returns an empty string when
        /// neither lookup succeeds.
        /// </summary>
        public static string ConvertIdToAccount(SPWeb web, int Id)
        {
            string retValue;
            try
            {
                SPGroup group = web.SiteGroups.GetByID(Id);
                retValue = group.LoginName;
            }
            catch
            {
                try
                {
                    SPUser user = web.SiteUsers.GetByID(Id);
                    retValue = user.LoginName;
                }
                catch
                {
                    retValue = string.Empty;
                }
            }
 
            return retValue;
        }
    }
}
