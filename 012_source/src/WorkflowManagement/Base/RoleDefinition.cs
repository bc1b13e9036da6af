using System.Runtime.Serialization;

namespace HarePoint.WorkflowManagement.Base
{
    /// <summary>
    /// A serializable permission level of a site.
    /// </summary>
    [DataContract(Namespace = "")]
    public class RoleDefinition
    {
        public RoleDefinition()
        {
        }

        public RoleDefinition(Microsoft.SharePoint.Client.RoleDefinition definition)
        {
            Id = definition.Id;
            Name = definition.Name;
            Description = definition.Description;
            Order = definition.Order;
            foreach (Microsoft.SharePoint.Client.PermissionKind kind in System.Enum.GetValues(typeof(Microsoft.SharePoint.Client.PermissionKind)))
            {
                if (kind != Microsoft.SharePoint.Client.PermissionKind.EmptyMask && kind != Microsoft.SharePoint.Client.PermissionKind.FullMask && definition.BasePermissions.Has(kind))
                {
                    BasePermissions |= 1L << ((int)kind - 1);
                }
            }

            RoleTypeKind = (RoleType)(int)definition.RoleTypeKind;
        }

        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public int Order { get; set; }

        /// <summary>Gets or sets the permission mask: bit n - 1 for the permission kind n, as SharePoint's mask has it.</summary>
        [DataMember]
        public long BasePermissions { get; set; }

        [DataMember]
        public RoleType RoleTypeKind { get; set; }
    }
}
