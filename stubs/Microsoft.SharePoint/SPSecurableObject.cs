// Stand-in for SharePoint's permissions on webs, lists and items (securable objects) and their role assignments,
// kept in the farm's data: an object inherits its parent's assignments (item, list, web, parent web) until its
// inheritance is broken. Not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>A web, list or item: its own role assignments, or its parent's until its inheritance is broken.</summary>
    public abstract class SPSecurableObject
    {
        /// <summary>Whether the object has role assignments of its own (a site collection's root web always has).</summary>
        public virtual bool HasUniqueRoleAssignments
        {
            get { return OwnRoleAssignments != null; }
        }

        /// <summary>The object whose role assignments apply to this one: itself, or the first parent with its own.</summary>
        public virtual SPSecurableObject FirstUniqueAncestorSecurableObject
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    SPSecurableObject scope = this;
                    while (scope.OwnRoleAssignments == null)
                    {
                        scope = scope.SecurableParent;
                    }

                    return scope;
                }
            }
        }

        /// <summary>The role assignments that apply: the object's own, else those it inherits (which it cannot change).</summary>
        public virtual SPRoleAssignmentCollection RoleAssignments
        {
            get { return new SPRoleAssignmentCollection(this); }
        }

        /// <summary>The object this one inherits from: an item's list, a list's web, a web's parent web (null for a root web).</summary>
        internal abstract SPSecurableObject SecurableParent { get; }

        /// <summary>The web whose users, groups and permission levels the assignments name.</summary>
        internal abstract SPWeb SecurableWeb { get; }

        /// <summary>The object's own assignments; null where it inherits them.</summary>
        internal abstract List<RoleAssignmentData> OwnRoleAssignments { get; set; }

        public virtual void BreakRoleInheritance(bool CopyRoleAssignments)
        {
            BreakRoleInheritance(CopyRoleAssignments, true);
        }

        /// <summary>
        /// Gives an inheriting object role assignments of its own: a copy of those it inherited, or, without the copy, the
        /// current user's Full Control only (SharePoint keeps the user from locking himself out). With clearSubscopes the
        /// objects below it that have their own assignments inherit them from it again. Nothing changes on an object that
        /// has its own already.
        /// </summary>
        public virtual void BreakRoleInheritance(bool copyRoleAssignments, bool clearSubscopes)
        {
            lock (FarmData.Current.SyncRoot)
            {
                if (HasUniqueRoleAssignments)
                {
                    return;
                }

                OwnRoleAssignments = copyRoleAssignments
                    ? FirstUniqueAncestorSecurableObject.OwnRoleAssignments.Select(a => a.Copy()).ToList()
                    : new List<RoleAssignmentData>();
                if (clearSubscopes)
                {
                    ClearSubscopes();
                }
            }

            SPUser user = copyRoleAssignments ? null : SecurableWeb.CurrentUser;
            if (user != null)
            {
                SPRoleAssignment assignment = new SPRoleAssignment(user);
                assignment.RoleDefinitionBindings.Add(SecurableWeb.RoleDefinitions.GetByType(SPRoleType.Administrator));
                RoleAssignments.Add(assignment);
            }
        }

        /// <summary>Drops the object's own role assignments: it inherits its parent's again.</summary>
        public virtual void ResetRoleInheritance()
        {
            lock (FarmData.Current.SyncRoot)
            {
                if (SecurableParent == null)
                {
                    throw new SPException("The top-level site of a site collection has no parent to inherit permissions from.");
                }

                OwnRoleAssignments = null;
            }
        }

        /// <summary>Makes the objects below this one that have their own assignments inherit again.</summary>
        internal virtual void ClearSubscopes()
        {
        }

        /// <summary>The user or group of the site collection with the id; null where there is none.</summary>
        internal static SPPrincipal FindPrincipal(SPWeb web, int id)
        {
            lock (FarmData.Current.SyncRoot)
            {
                UserData user = web.Site.Data.Users.FirstOrDefault(u => u.Id == id);
                if (user != null)
                {
                    return new SPUser(user, web);
                }

                GroupData group = web.Site.Data.Groups.FirstOrDefault(g => g.Id == id);
                return group == null ? null : new SPGroup(group, web);
            }
        }
    }

    /// <summary>A user's or group's permission levels on a web, list or item.</summary>
    public class SPRoleAssignment
    {
        private readonly RoleAssignmentData data;
        private readonly SPSecurableObject parent;
        private readonly SPPrincipal member;
        private readonly SPRoleDefinitionBindingCollection bindings;

        /// <summary>A new role assignment of the user or group: bind its permission levels, then add it to an object's RoleAssignments.</summary>
        public SPRoleAssignment(SPPrincipal principal)
        {
            if (principal == null)
            {
                throw new ArgumentNullException("principal");
            }

            member = principal;
            data = new RoleAssignmentData { PrincipalId = principal.ID };
            bindings = new SPRoleDefinitionBindingCollection(data.RoleDefinitionIds, null);
        }

        /// <summary>A kept role assignment, as the object's RoleAssignments list it (bindings changed on it are kept at once).</summary>
        internal SPRoleAssignment(RoleAssignmentData data, SPSecurableObject parent)
        {
            this.data = data;
            this.parent = parent;
            SPWeb web = parent.SecurableWeb;
            bindings = new SPRoleDefinitionBindingCollection(data.RoleDefinitionIds, id => web.RoleDefinitions.GetById(id));
        }

        /// <summary>The user or group (null where it was deleted since).</summary>
        public SPPrincipal Member
        {
            get { return member ?? SPSecurableObject.FindPrincipal(parent.SecurableWeb, data.PrincipalId); }
        }

        public SPRoleDefinitionBindingCollection RoleDefinitionBindings
        {
            get { return bindings; }
        }

        /// <summary>The web, list or item whose RoleAssignments listed the assignment (null for a new one).</summary>
        public SPSecurableObject Parent
        {
            get { return parent; }
        }

        internal int PrincipalId
        {
            get { return data.PrincipalId; }
        }
    }

    /// <summary>The role assignments of a web, list or item: its own, or (read only) those it inherits.</summary>
    public class SPRoleAssignmentCollection : IEnumerable<SPRoleAssignment>
    {
        private readonly SPSecurableObject parent;

        internal SPRoleAssignmentCollection(SPSecurableObject parent)
        {
            this.parent = parent;
        }

        public SPSecurableObject ParentSecurableObject
        {
            get { return parent; }
        }

        public int Count
        {
            get { return Assignments.Count; }
        }

        public SPRoleAssignment this[int index]
        {
            get { return new SPRoleAssignment(Assignments[index], parent); }
        }

        /// <summary>Gives the assignment's user or group its permission levels here (added to those it has already).</summary>
        public void Add(SPRoleAssignment roleAssignment)
        {
            if (roleAssignment == null)
            {
                throw new ArgumentNullException("roleAssignment");
            }

            lock (FarmData.Current.SyncRoot)
            {
                List<RoleAssignmentData> own = Own();
                RoleAssignmentData data = own.FirstOrDefault(a => a.PrincipalId == roleAssignment.PrincipalId);
                if (data == null)
                {
                    data = new RoleAssignmentData { PrincipalId = roleAssignment.PrincipalId };
                    own.Add(data);
                }

                foreach (int id in roleAssignment.RoleDefinitionBindings.Ids.Where(i => !data.RoleDefinitionIds.Contains(i)).ToList())
                {
                    data.RoleDefinitionIds.Add(id);
                }
            }
        }

        /// <summary>The assignment of the user or group; an error where it has none here.</summary>
        public SPRoleAssignment GetAssignmentByPrincipal(SPPrincipal principalToFind)
        {
            if (principalToFind == null)
            {
                throw new ArgumentNullException("principalToFind");
            }

            lock (FarmData.Current.SyncRoot)
            {
                RoleAssignmentData data = Assignments.FirstOrDefault(a => a.PrincipalId == principalToFind.ID);
                if (data == null)
                {
                    throw new ArgumentException(string.Format("Can not find the principal with id: {0}.", principalToFind.ID));
                }

                return new SPRoleAssignment(data, parent);
            }
        }

        public void Remove(SPPrincipal member)
        {
            if (member == null)
            {
                throw new ArgumentNullException("member");
            }

            RemoveById(member.ID);
        }

        /// <summary>Removes the assignment of the user or group with the id.</summary>
        public void RemoveById(int id)
        {
            lock (FarmData.Current.SyncRoot)
            {
                Own().RemoveAll(a => a.PrincipalId == id);
            }
        }

        public IEnumerator<SPRoleAssignment> GetEnumerator()
        {
            lock (FarmData.Current.SyncRoot)
            {
                return Assignments.Select(a => new SPRoleAssignment(a, parent)).ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private List<RoleAssignmentData> Assignments
        {
            get { return parent.FirstUniqueAncestorSecurableObject.OwnRoleAssignments; }
        }

        private List<RoleAssignmentData> Own()
        {
            List<RoleAssignmentData> own = parent.OwnRoleAssignments;
            if (own == null)
            {
                throw new InvalidOperationException("This operation is not allowed on an object that inherits permissions.");
            }

            return own;
        }
    }
}
