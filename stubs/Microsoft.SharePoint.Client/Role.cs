// Stand-in for SharePoint's client object model (CSOM): role definitions and role assignments. Not the real product.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>A permission level, resolved to the server stand-in's SPRoleDefinition.</summary>
    public class RoleDefinition : ClientObject
    {
        internal RoleDefinition(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public int Id
        {
            get { return Read<SPRoleDefinition>().Id; }
        }

        public string Name
        {
            get { return Read<SPRoleDefinition>().Name; }
        }

        public string Description
        {
            get { return Read<SPRoleDefinition>().Description; }
        }

        public int Order
        {
            get { return Read<SPRoleDefinition>().Order; }
        }

        public bool Hidden
        {
            get { return Read<SPRoleDefinition>().Hidden; }
        }

        public RoleType RoleTypeKind
        {
            get { return (RoleType)(int)Read<SPRoleDefinition>().Type; }
        }

        public BasePermissions BasePermissions
        {
            get { return BasePermissions.FromServer(Read<SPRoleDefinition>().BasePermissions); }
        }
    }

    /// <summary>The permission levels of a web (the server's SPRoleDefinitionCollection).</summary>
    public class RoleDefinitionCollection : ClientObjectCollection<RoleDefinition>
    {
        internal RoleDefinitionCollection(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        /// <summary>The permission level with the id; a missing one is an error when loaded.</summary>
        public RoleDefinition GetById(int id)
        {
            return new RoleDefinition(Context, () => Server<SPRoleDefinitionCollection>().GetById(id));
        }

        /// <summary>SharePoint's own permission level of the type.</summary>
        public RoleDefinition GetByType(RoleType roleType)
        {
            return new RoleDefinition(Context, () => Server<SPRoleDefinitionCollection>().GetByType((SPRoleType)(int)roleType));
        }

        public RoleDefinition GetByName(string name)
        {
            return new RoleDefinition(Context, () => Server<SPRoleDefinitionCollection>()[name]);
        }

        /// <summary>Adds a permission level to the web (one with permission levels of its own).</summary>
        public RoleDefinition Add(RoleDefinitionCreationInformation parameters)
        {
            var definition = new RoleDefinition(Context, null);
            AddAction(() =>
            {
                var role = new SPRoleDefinition
                {
                    Name = parameters.Name,
                    Description = parameters.Description ?? string.Empty,
                    Order = parameters.Order,
                    BasePermissions = parameters.BasePermissions != null ? parameters.BasePermissions.ToServer() : SPBasePermissions.EmptyMask
                };
                Server<SPRoleDefinitionCollection>().Add(role);
                int id = role.Id;
                definition.SetResolver(() => Server<SPRoleDefinitionCollection>().GetById(id));
            });
            return definition;
        }

        protected internal override RoleDefinition CreateItem(object serverItem)
        {
            int id = ((SPRoleDefinition)serverItem).Id;
            return new RoleDefinition(Context, () => Server<SPRoleDefinitionCollection>().GetById(id));
        }
    }

    /// <summary>The properties of a permission level to create.</summary>
    public sealed class RoleDefinitionCreationInformation : ClientValueObject
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public int Order { get; set; }

        public BasePermissions BasePermissions { get; set; }
    }

    /// <summary>A principal's permission levels on a securable object, resolved to the server stand-in's SPRoleAssignment.</summary>
    public class RoleAssignment : ClientObject
    {
        internal RoleAssignment(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public int PrincipalId
        {
            get { return Read<SPRoleAssignment>().PrincipalId; }
        }

        public Principal Member
        {
            get { return GetChild("Member", () => new Principal(Context, () => Read<SPRoleAssignment>().Member)); }
        }

        public RoleDefinitionBindingCollection RoleDefinitionBindings
        {
            get { return GetChild("RoleDefinitionBindings", () => new RoleDefinitionBindingCollection(Context, () => Read<SPRoleAssignment>().RoleDefinitionBindings)); }
        }

        /// <summary>Removes the assignment from its object (which must have role assignments of its own).</summary>
        public void DeleteObject()
        {
            AddAction(() =>
            {
                SPRoleAssignment assignment = Server<SPRoleAssignment>();
                assignment.Parent.RoleAssignments.RemoveById(assignment.PrincipalId);
            });
        }
    }

    /// <summary>The role assignments of a securable object (the server's SPRoleAssignmentCollection).</summary>
    public class RoleAssignmentCollection : ClientObjectCollection<RoleAssignment>
    {
        internal RoleAssignmentCollection(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        /// <summary>Gives the user or group the permission levels on the object (added to those it has there).</summary>
        public RoleAssignment Add(Principal principal, RoleDefinitionBindingCollection roleBindings)
        {
            var assignment = new RoleAssignment(Context, null);
            AddAction(() =>
            {
                SPPrincipal member = principal.Server<SPPrincipal>();
                var added = new SPRoleAssignment(member);
                foreach (RoleDefinition definition in roleBindings.Items)
                {
                    added.RoleDefinitionBindings.Add(definition.Server<SPRoleDefinition>());
                }

                Server<SPRoleAssignmentCollection>().Add(added);
                int id = member.ID;
                assignment.SetResolver(() => Find(Server<SPRoleAssignmentCollection>(), id));
            });
            return assignment;
        }

        /// <summary>The assignment of the user or group with the id; a missing one is an error when loaded.</summary>
        public RoleAssignment GetByPrincipalId(int principalId)
        {
            return new RoleAssignment(Context, () => Find(Server<SPRoleAssignmentCollection>(), principalId));
        }

        protected internal override RoleAssignment CreateItem(object serverItem)
        {
            int id = ((SPRoleAssignment)serverItem).PrincipalId;
            return new RoleAssignment(Context, () => Find(Server<SPRoleAssignmentCollection>(), id));
        }

        private static SPRoleAssignment Find(SPRoleAssignmentCollection assignments, int principalId)
        {
            SPRoleAssignment assignment = assignments.FirstOrDefault(a => a.PrincipalId == principalId);
            if (assignment == null)
            {
                throw new ArgumentException(string.Format("Can not find the principal with id: {0}.", principalId));
            }

            return assignment;
        }
    }

    /// <summary>
    /// The permission levels of a role assignment: made on the client to pass to RoleAssignments.Add, or an
    /// assignment's own (its server bindings).
    /// </summary>
    public class RoleDefinitionBindingCollection : ClientObjectCollection<RoleDefinition>
    {
        private readonly List<RoleDefinition> added = new List<RoleDefinition>();

        public RoleDefinitionBindingCollection(ClientRuntimeContext context)
            : base(context, null)
        {
            SetResolver(() => added);
        }

        internal RoleDefinitionBindingCollection(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public void Add(RoleDefinition roleDefinition)
        {
            added.Add(roleDefinition);
            AddLoadedItem(roleDefinition);
        }

        protected internal override RoleDefinition CreateItem(object serverItem)
        {
            return serverItem as RoleDefinition ?? new RoleDefinition(Context, () => serverItem);
        }
    }
}
