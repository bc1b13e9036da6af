using System.Collections.Generic;
using System.Linq;
using HarePoint.WorkflowManagement.Lists.Models;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Utilities;

namespace HarePoint.WorkflowManagement.Base
{
    /// <summary>
    /// The role assignments (principal and permission level ids) of a list or an item.
    /// </summary>
    public class RoleAssignmentCollection : List<RoleAssignment>
    {
        public RoleAssignmentCollection()
        {
        }

        /// <summary>Reads the role assignments of the given list or item.</summary>
        public RoleAssignmentCollection(ClientContextEx context, SecurableObject securable)
        {
            var assignments = securable.RoleAssignments;
            context.Execute(() => context.Load(assignments, ras => ras.Include(
                ra => ra.Member.Id,
                ra => ra.Member.LoginName,
                ra => ra.Member.Title,
                ra => ra.Member.PrincipalType,
                ra => ra.RoleDefinitionBindings.Include(rd => rd.Id))));

            foreach (var assignment in assignments.ToArray())
            {
                var member = assignment.Member;
                SharePointPrincipal principal;
                if (member.PrincipalType == PrincipalType.SharePointGroup)
                {
                    principal = new SharePointGroup(member.Id, member.LoginName, member.Title);
                }
                else
                {
                    principal = new SharePointUser(member.Id, member.LoginName, member.Title, string.Empty);
                }

                Add(new RoleAssignment
                {
                    Member = principal,
                    RoleDefinitionIds = assignment.RoleDefinitionBindings.ToArray().Select(d => d.Id).ToArray()
                });
            }
        }
    }
}
