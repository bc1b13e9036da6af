// Stand-in for SharePoint's client object model (CSOM): an object with role assignments (web, list, item). Not the real product.
using System;

namespace Microsoft.SharePoint.Client
{
    /// <summary>A securable object: web, list or list item, resolved to the server stand-in's SPSecurableObject.</summary>
    public class SecurableObject : ClientObject
    {
        internal SecurableObject(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        /// <summary>Whether the object has role assignments of its own (not inherited).</summary>
        public bool HasUniqueRoleAssignments
        {
            get { return Read<SPSecurableObject>().HasUniqueRoleAssignments; }
        }

        /// <summary>The object's role assignments: its own, else those it inherits.</summary>
        public RoleAssignmentCollection RoleAssignments
        {
            get { return GetChild("RoleAssignments", () => new RoleAssignmentCollection(Context, () => Read<SPSecurableObject>().RoleAssignments)); }
        }

        /// <summary>
        /// Gives the object role assignments of its own: a copy of its parent's, or none but the current user's Full
        /// Control, as SharePoint does; clearSubscopes makes the objects below it inherit from it again.
        /// </summary>
        public virtual void BreakRoleInheritance(bool copyRoleAssignments, bool clearSubscopes)
        {
            AddAction(() => Server<SPSecurableObject>().BreakRoleInheritance(copyRoleAssignments, clearSubscopes));
        }

        /// <summary>Makes the object inherit its parent's role assignments again.</summary>
        public virtual void ResetRoleInheritance()
        {
            AddAction(() => Server<SPSecurableObject>().ResetRoleInheritance());
        }
    }
}
