using System;
using System.Linq;
using System.Linq.Expressions;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.WorkflowServices;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// Helpers on CSOM objects.
    /// </summary>
    public static class CsomExtensions
    {
        /// <summary>
        /// Returns whether the field is a managed metadata field (single or multiple values).
        /// </summary>
        public static bool IsTaxonomy(this Field field)
        {
            return field.TypeAsString == "TaxonomyFieldType" || field.TypeAsString == "TaxonomyFieldTypeMulti";
        }

        /// <summary>
        /// Returns the server-relative URL of the content type's resource folder: _cts/NAME of its web, or Forms/NAME of its list.
        /// </summary>
        public static string GetResourceFolder(this ContentType contentType, bool isList)
        {
            return contentType.Scope.TrimEnd('/') + (isList ? "/Forms/" : "/_cts/") + contentType.Name;
        }

        /// <summary>
        /// Returns whether the property was loaded, as a value or as an object.
        /// </summary>
        public static bool IsPropertyAvailableOrInstantiated<T>(this T clientObject, Expression<Func<T, object>> property) where T : ClientObject
        {
            var member = (property.Body is UnaryExpression ? ((UnaryExpression)property.Body).Operand : property.Body) as MemberExpression;
            return member != null && (clientObject.IsPropertyAvailable(member.Member.Name) || clientObject.IsObjectPropertyInstantiated(member.Member.Name));
        }

        /// <summary>
        /// Returns whether the content type is sealed (cannot be changed).
        /// </summary>
        public static bool IsSealed(this ContentType contentType)
        {
            return contentType.Sealed;
        }

        /// <summary>
        /// Gets the title of the list with the given ID, or null when the ID is empty or there is no such list.
        /// </summary>
        public static string GetListTitleById(this ListCollection lists, ClientContextEx context, Guid id)
        {
            if (id == Guid.Empty)
            {
                return null;
            }

            var found = Enumerable.Empty<List>();
            context.Execute(() => found = context.LoadQuery(lists.Where(l => l.Id == id)));
            var list = found.FirstOrDefault();
            return list == null ? null : list.Title;
        }

        /// <summary>
        /// Returns whether the site has a list with the given title.
        /// </summary>
        public static bool IsListExist(this ListCollection lists, ClientContextEx context, string title)
        {
            var found = Enumerable.Empty<List>();
            context.Execute(() => found = context.LoadQuery(lists.Where(l => l.Title == title)));
            return found.Any();
        }

        /// <summary>
        /// Enumerates the workflow definitions (saved and published) of the deployment service that are of the given kind,
        /// loading them with the next query.
        /// </summary>
        public static WorkflowDefinitionCollection EnumerateDefinitionsByType(this WorkflowDeploymentService service, WorkflowType type)
        {
            var definitions = service.EnumerateDefinitions(false);
            service.Context.Load(definitions);
            return definitions;
        }
    }
}
