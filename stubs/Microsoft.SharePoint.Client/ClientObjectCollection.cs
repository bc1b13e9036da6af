// Stand-in for SharePoint's client object model (CSOM): collections of client objects, enumerable and queryable. Not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Microsoft.SharePoint.Client
{
    /// <summary>A collection of client objects: its items are made from the server collection when it is loaded.</summary>
    public abstract class ClientObjectCollection : ClientObject, IEnumerable
    {
        protected internal ClientObjectCollection(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        /// <summary>Whether the items were loaded.</summary>
        public bool AreItemsAvailable { get; internal set; }

        /// <summary>The items of the last load (or, before any, of the server collection now).</summary>
        internal abstract IList<ClientObject> ClientItems { get; }

        /// <summary>Loads the items (inside ExecuteQuery), applying the retrievals to each.</summary>
        internal abstract void LoadItems(IList<LambdaExpression> itemRetrievals, bool itemDefaults);

        /// <summary>The items as a LINQ to objects query.</summary>
        internal abstract IQueryable ItemsQuery();

        internal override void LoadNow(IList<LambdaExpression> retrievals, bool allScalars)
        {
            base.LoadNow(retrievals, allScalars);
            if (allScalars)
            {
                LoadItems(new List<LambdaExpression>(), true);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ClientItems.GetEnumerator();
        }
    }

    /// <summary>A typed collection of client objects (IEnumerable and IQueryable over its items).</summary>
    public abstract class ClientObjectCollection<T> : ClientObjectCollection, IEnumerable<T>, IQueryable<T>
        where T : ClientObject
    {
        private List<T> items;

        protected internal ClientObjectCollection(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public int Count
        {
            get { return Items.Count; }
        }

        public T this[int index]
        {
            get { return Items[index]; }
        }

        Type IQueryable.ElementType
        {
            get { return typeof(T); }
        }

        Expression IQueryable.Expression
        {
            get { return Expression.Constant(this); }
        }

        IQueryProvider IQueryable.Provider
        {
            get { return ClientQueryProvider.Instance; }
        }

        internal override IList<ClientObject> ClientItems
        {
            get { return Items.Cast<ClientObject>().ToList(); }
        }

        /// <summary>The loaded items; before a load, the items of the server collection now.</summary>
        protected internal List<T> Items
        {
            get { return items ?? MakeItems(); }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        /// <summary>The server objects of the collection (default: the server object enumerated).</summary>
        protected internal virtual IEnumerable GetServerItems()
        {
            return ResolveServerObject() as IEnumerable ?? new object[0];
        }

        /// <summary>The client object of one server item.</summary>
        protected internal abstract T CreateItem(object serverItem);

        /// <summary>Adds an item made on the client (e.g. by Add) to the loaded items.</summary>
        protected internal void AddLoadedItem(T item)
        {
            if (items != null)
            {
                items.Add(item);
            }
        }

        internal override void LoadItems(IList<LambdaExpression> itemRetrievals, bool itemDefaults)
        {
            if (!ResolveForLoad())
            {
                items = new List<T>();
                AreItemsAvailable = true;
                return;
            }

            List<T> loaded = MakeItems();
            foreach (T item in loaded)
            {
                item.LoadNow(itemRetrievals, itemDefaults);
            }

            items = loaded;
            AreItemsAvailable = true;
        }

        internal override IQueryable ItemsQuery()
        {
            return Items.AsQueryable();
        }

        private List<T> MakeItems()
        {
            var result = new List<T>();
            foreach (object serverItem in GetServerItems())
            {
                T item = CreateItem(serverItem);
                if (item != null)
                {
                    result.Add(item);
                }
            }

            return result;
        }
    }

    /// <summary>The result of LoadQuery: empty until ExecuteQuery fills it.</summary>
    internal sealed class ClientQueryResult<T> : IEnumerable<T>
    {
        private List<T> items = new List<T>();

        public void Fill(IEnumerable<T> values)
        {
            items = values.ToList();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>A LINQ query over client collections (Where, Include, ...).</summary>
    internal sealed class ClientQuery<T> : IQueryable<T>, IOrderedQueryable<T>
    {
        public ClientQuery(Expression expression)
        {
            Expression = expression;
        }

        public Expression Expression { get; private set; }

        public Type ElementType
        {
            get { return typeof(T); }
        }

        public IQueryProvider Provider
        {
            get { return ClientQueryProvider.Instance; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ClientQueryProvider.Instance.Execute<IEnumerable<T>>(Expression).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>Runs queries over client collections as LINQ to objects over their items.</summary>
    internal sealed class ClientQueryProvider : IQueryProvider
    {
        public static readonly ClientQueryProvider Instance = new ClientQueryProvider();

        public IQueryable CreateQuery(Expression expression)
        {
            Type elementType = ElementTypeOf(expression.Type);
            return (IQueryable)Activator.CreateInstance(typeof(ClientQuery<>).MakeGenericType(elementType), expression);
        }

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            return new ClientQuery<TElement>(expression);
        }

        public object Execute(Expression expression)
        {
            return Evaluate(expression, false, null);
        }

        public TResult Execute<TResult>(Expression expression)
        {
            return (TResult)Evaluate(expression, false, null);
        }

        /// <summary>Runs a LoadQuery (inside ExecuteQuery): loads the collections, runs the query, loads the items it gives.</summary>
        internal static IEnumerable<T> Load<T>(IQueryable<T> query)
            where T : ClientObject
        {
            var retrievals = new List<LambdaExpression>();
            var defaults = new List<bool>();
            var result = ((IEnumerable)Evaluate(query.Expression, true, (r, d) =>
            {
                retrievals.AddRange(r);
                defaults.Add(d);
            })).Cast<T>().ToList();
            bool withDefaults = retrievals.Count == 0 || defaults.Contains(true);
            foreach (T item in result)
            {
                item.LoadNow(retrievals, withDefaults);
            }

            return result;
        }

        private static object Evaluate(Expression expression, bool load, Action<List<LambdaExpression>, bool> onInclude)
        {
            Expression rewritten = new Rewriter(load, onInclude).Visit(expression);
            return Expression.Lambda(rewritten).Compile().DynamicInvoke();
        }

        private static Type ElementTypeOf(Type sequenceType)
        {
            Type enumerable = sequenceType.IsGenericType && sequenceType.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                ? sequenceType
                : sequenceType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerable == null ? typeof(object) : enumerable.GetGenericArguments()[0];
        }

        /// <summary>Replaces client collections by their items and takes the Include calls out.</summary>
        private sealed class Rewriter : ExpressionVisitor
        {
            private readonly bool load;
            private readonly Action<List<LambdaExpression>, bool> onInclude;

            public Rewriter(bool load, Action<List<LambdaExpression>, bool> onInclude)
            {
                this.load = load;
                this.onInclude = onInclude;
            }

            protected override Expression VisitConstant(ConstantExpression node)
            {
                var collection = node.Value as ClientObjectCollection;
                if (collection == null)
                {
                    return node;
                }

                if (load)
                {
                    collection.LoadItems(new List<LambdaExpression>(), true);
                }

                IQueryable items = collection.ItemsQuery();
                return Expression.Constant(items, typeof(IQueryable<>).MakeGenericType(items.ElementType));
            }

            protected override Expression VisitMethodCall(MethodCallExpression node)
            {
                if (node.Method.DeclaringType == typeof(ClientQueryableExtensions))
                {
                    if (onInclude != null)
                    {
                        onInclude(ClientObject.Retrievals(node.Arguments[1]), node.Method.Name == "IncludeWithDefaultProperties");
                    }

                    return Visit(node.Arguments[0]);
                }

                return base.VisitMethodCall(node);
            }
        }
    }
}
