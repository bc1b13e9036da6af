/*
 * A serializable pairing of a principal with the ids of its source role definitions.
 * PermissionUploader resolves the principal and maps each id to a target definition.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using HarePoint.WorkflowManagement.Lists.Models;

namespace HarePoint.WorkflowManagement.Base
{
    /// <summary>
    /// A serializable role assignment for a principal
    /// </summary>
    /// <seealso cref="RoleDefinition"/>
    /// <seealso cref="SharePointPrincipal"/>
    [DataContract(Namespace = "")]
    public class RoleAssignment
    {
        public RoleAssignment(SharePointUser member) : this()
        {
            if (member == null) throw new System.ArgumentNullException("member");

            Member = member;
        }

        public RoleAssignment()
        {
            // Starts with an empty array, so a new assignment enumerates without a null check.
            RoleDefinitionIds = new int[0];
        }

        [DataMember]
        public SharePointPrincipal Member { get; set; }

        [DataMember]
        public IEnumerable<int> RoleDefinitionIds { get; set; }
    }
}
