// Stand-in for SharePoint's client object model (CSOM): Include and IncludeWithDefaultProperties for client queries. Not the real product.
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Microsoft.SharePoint.Client
{
    /// <summary>Include / IncludeWithDefaultProperties: the query as it is, with the retrievals its items get when loaded.</summary>
    public static class ClientQueryableExtensions
    {
        public static IQueryable<TSource> Include<TSource>(this IQueryable<TSource> clientObjects, params Expression<Func<TSource, object>>[] retrievals)
            where TSource : ClientObject
        {
            return Wrap("Include", clientObjects, retrievals);
        }

        public static IQueryable<TSource> IncludeWithDefaultProperties<TSource>(this IQueryable<TSource> clientObjects, params Expression<Func<TSource, object>>[] retrievals)
            where TSource : ClientObject
        {
            return Wrap("IncludeWithDefaultProperties", clientObjects, retrievals);
        }

        private static IQueryable<TSource> Wrap<TSource>(string name, IQueryable<TSource> clientObjects, Expression<Func<TSource, object>>[] retrievals)
            where TSource : ClientObject
        {
            if (!(clientObjects.Provider is ClientQueryProvider))
            {
                return clientObjects;
            }

            MethodInfo method = typeof(ClientQueryableExtensions).GetMethod(name).MakeGenericMethod(typeof(TSource));
            Expression array = Expression.NewArrayInit(
                typeof(Expression<Func<TSource, object>>),
                (retrievals ?? new Expression<Func<TSource, object>>[0]).Select(r => (Expression)Expression.Quote(r)));
            return clientObjects.Provider.CreateQuery<TSource>(Expression.Call(method, clientObjects.Expression, array));
        }
    }
}
