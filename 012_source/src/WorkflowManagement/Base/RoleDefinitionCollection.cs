using System.Collections.Generic;
using System.Linq;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;

namespace HarePoint.WorkflowManagement.Base
{
    /// <summary>
    /// The permission levels of a site.
    /// </summary>
    public class RoleDefinitionCollection : List<RoleDefinition>
    {
        public RoleDefinitionCollection()
        {
        }

        /// <summary>Reads the permission levels of the context's web.</summary>
        public RoleDefinitionCollection(ClientContextEx context)
        {
            var definitions = context.Web.RoleDefinitions;
            context.Execute(() => context.Load(definitions));
            AddRange(definitions.ToArray().Select(d => new RoleDefinition(d)));
        }
    }
}
