// Stand-in for SharePoint's client object model (CSOM): a set of permissions. Not the real product.
using System;

namespace Microsoft.SharePoint.Client
{
    /// <summary>A set of permissions (PermissionKind bits), as the server's SPBasePermissions mask.</summary>
    public class BasePermissions : ClientValueObject
    {
        private ulong mask;

        public void Set(PermissionKind perm)
        {
            if (perm == PermissionKind.FullMask)
            {
                mask = (ulong)SPBasePermissions.FullMask;
            }
            else if (perm != PermissionKind.EmptyMask)
            {
                mask |= 1UL << ((int)perm - 1);
            }
        }

        public void Clear(PermissionKind perm)
        {
            if (perm != PermissionKind.EmptyMask && perm != PermissionKind.FullMask)
            {
                mask &= ~(1UL << ((int)perm - 1));
            }
        }

        public void ClearAll()
        {
            mask = 0;
        }

        public bool Has(PermissionKind perm)
        {
            ulong full = (ulong)SPBasePermissions.FullMask;
            return perm == PermissionKind.EmptyMask || (perm == PermissionKind.FullMask ? (mask & full) == full : (mask & (1UL << ((int)perm - 1))) != 0);
        }

        internal SPBasePermissions ToServer()
        {
            return (SPBasePermissions)mask;
        }

        internal static BasePermissions FromServer(SPBasePermissions permissions)
        {
            return new BasePermissions { mask = (ulong)permissions };
        }
    }
}
