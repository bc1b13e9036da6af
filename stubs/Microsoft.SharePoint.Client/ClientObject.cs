// Stand-in for SharePoint's client object model (CSOM): the base of client objects, resolved to server objects when the queue runs. Not the real product.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// A client object: a resolver finds its server object (of the server stand-in) when needed; getters read it,
    /// setters keep their values until Update writes them; loads record which properties are available.
    /// </summary>
    public class ClientObject
    {
        private readonly Dictionary<string, object> children = new Dictionary<string, object>();
        private readonly Dictionary<string, object> pendingValues = new Dictionary<string, object>();
        private readonly List<KeyValuePair<string, Action<object>>> pendingSetters = new List<KeyValuePair<string, Action<object>>>();
        private readonly Dictionary<string, object> locals = new Dictionary<string, object>();
        private readonly HashSet<string> available = new HashSet<string>();
        private readonly HashSet<string> instantiated = new HashSet<string>();
        private Func<object> resolver;
        private FarmData resolverFarm = FarmData.Current;
        private object cached;
        private int cachedGeneration = -1;
        private bool allScalarsAvailable;

        /// <summary>Creates a client object whose server object the resolver finds (null: found by nothing yet).</summary>
        protected internal ClientObject(ClientRuntimeContext context, Func<object> resolver)
        {
            Context = context;
            this.resolver = resolver;
        }

        public ClientRuntimeContext Context { get; private set; }

        /// <summary>Set by a load: true when the server object does not exist, false when it does; null before.</summary>
        public bool? ServerObjectIsNull { get; internal set; }

        public object Tag { get; set; }

        /// <summary>Whether the property was loaded (a load without retrievals loads all scalar properties).</summary>
        public bool IsPropertyAvailable(string propertyName)
        {
            return available.Contains(propertyName) || (allScalarsAvailable && !IsObjectProperty(propertyName));
        }

        /// <summary>Whether the object property was loaded or retrieved.</summary>
        public bool IsObjectPropertyInstantiated(string propertyName)
        {
            return instantiated.Contains(propertyName) || available.Contains(propertyName);
        }

        /// <summary>Enqueues a reload of the object's loaded properties.</summary>
        public void RefreshLoad()
        {
            Context.AddAction(() => LoadNow(new LambdaExpression[0], allScalarsAvailable));
        }

        /// <summary>Replaces the resolver (objects created by an action resolve to what the action made).</summary>
        protected internal void SetResolver(Func<object> value)
        {
            resolver = value;
            resolverFarm = FarmData.Current;
            cached = null;
            cachedGeneration = -1;
        }

        /// <summary>Binds the object to a server object (an action that created it).</summary>
        protected internal void SetServerObject(object serverObject)
        {
            SetResolver(() => serverObject);
        }

        /// <summary>Enqueues an action, run in order by ExecuteQuery.</summary>
        protected internal void AddAction(Action action)
        {
            Context.AddAction(action);
        }

        /// <summary>The server object, or null when the resolver finds none; errors of the server pass through.</summary>
        protected internal object ResolveServerObject()
        {
            if (cached != null && cachedGeneration == Context.Generation)
            {
                return cached;
            }

            object value = resolver == null ? null : resolver();
            if (value != null && resolverFarm != FarmData.Current)
            {
                value = Relocate(value);
            }

            cached = value;
            cachedGeneration = Context.Generation;
            return value;
        }

        /// <summary>
        /// The server object as the farm holds it now: one found before another process changed the farm (and this
        /// process read it again) is found again by its URL or id; null when it is gone.
        /// </summary>
        private static object Relocate(object stale)
        {
            SPWeb web = stale as SPWeb;
            if (web != null)
            {
                return new SPSite(web.Url).OpenWeb();
            }

            SPList list = stale as SPList;
            if (list != null)
            {
                return ((SPWeb)Relocate(list.ParentWeb)).Lists.Cast<SPList>().FirstOrDefault(l => l.ID == list.ID);
            }

            SPListItem item = stale as SPListItem;
            if (item != null)
            {
                SPList parent = (SPList)Relocate(item.ParentList);
                return parent == null ? null : parent.Items.Cast<SPListItem>().FirstOrDefault(i => i.ID == item.ID);
            }

            SPFolder folder = stale as SPFolder;
            if (folder != null)
            {
                return ((SPWeb)Relocate(folder.ParentWeb)).GetFolder(folder.ServerRelativeUrl);
            }

            SPFile file = stale as SPFile;
            return file != null ? ((SPWeb)Relocate(file.Web)).GetFile(file.ServerRelativeUrl) : stale;
        }

        /// <summary>The server object for an action: a missing one is a server error.</summary>
        protected internal TServer Server<TServer>()
            where TServer : class
        {
            object value = ResolveServerObject();
            if (value == null)
            {
                throw new ServerException(string.Format("The {0} does not exist. It may have been deleted by another user.", GetType().Name), -2146232832, "Microsoft.SharePoint.SPException");
            }

            return (TServer)value;
        }

        /// <summary>The server object for a getter: a missing one means the property was not initialized.</summary>
        protected internal TServer Read<TServer>()
            where TServer : class
        {
            object value;
            try
            {
                value = ResolveServerObject();
            }
            catch (Exception) when (Context.Running)
            {
                throw;
            }
            catch (Exception)
            {
                throw new PropertyOrFieldNotInitializedException();
            }

            if (value == null)
            {
                throw new PropertyOrFieldNotInitializedException();
            }

            return (TServer)value;
        }

        /// <summary>The value a setter kept, else the one read from the server object.</summary>
        protected internal TValue GetValue<TValue>(string name, Func<TValue> read)
        {
            object value;
            if (pendingValues.TryGetValue(name, out value))
            {
                return (TValue)value;
            }

            return read();
        }

        /// <summary>Keeps a value set on the client; Update writes it to the server object with the apply action.</summary>
        protected internal void SetValue<TValue>(string name, TValue value, Action<TValue> apply)
        {
            pendingValues[name] = value;
            pendingSetters.RemoveAll(p => p.Key == name);
            pendingSetters.Add(new KeyValuePair<string, Action<object>>(name, v => apply((TValue)v)));
            available.Add(name);
        }

        /// <summary>Takes the kept values: the returned action writes them to the server object (call it inside the Update action).</summary>
        protected internal Action TakePendingValues()
        {
            var setters = pendingSetters.Select(p => new KeyValuePair<Action<object>, object>(p.Value, pendingValues[p.Key])).ToList();
            var names = pendingSetters.Select(p => p.Key).ToList();
            pendingSetters.Clear();
            return () =>
            {
                foreach (var setter in setters)
                {
                    setter.Key(setter.Value);
                }

                foreach (string name in names)
                {
                    pendingValues.Remove(name);
                }
            };
        }

        /// <summary>A value the server stand-in does not keep: the one set on this client object, else the default.</summary>
        protected internal TValue GetLocal<TValue>(string name, TValue defaultValue)
        {
            object value;
            return locals.TryGetValue(name, out value) ? (TValue)value : defaultValue;
        }

        /// <summary>Sets a value the server stand-in does not keep (kept on this client object).</summary>
        protected internal void SetLocal<TValue>(string name, TValue value)
        {
            locals[name] = value;
            available.Add(name);
        }

        /// <summary>The object property's client object, made once.</summary>
        protected internal TChild GetChild<TChild>(string name, Func<TChild> create)
        {
            object child;
            if (!children.TryGetValue(name, out child))
            {
                child = create();
                children[name] = child;
            }

            return (TChild)child;
        }

        /// <summary>Marks a property as available (loaded).</summary>
        protected internal void MarkAvailable(string propertyName)
        {
            available.Add(propertyName);
        }

        /// <summary>Marks an object property as instantiated.</summary>
        protected internal void MarkInstantiated(string propertyName)
        {
            instantiated.Add(propertyName);
        }

        /// <summary>Runs a load (inside ExecuteQuery): resolves the object and applies the retrievals.</summary>
        internal virtual void LoadNow(IList<LambdaExpression> retrievals, bool allScalars)
        {
            if (!ResolveForLoad())
            {
                return;
            }

            if (allScalars)
            {
                allScalarsAvailable = true;
            }

            foreach (LambdaExpression retrieval in retrievals)
            {
                ApplyRetrieval(this, retrieval);
            }
        }

        /// <summary>Resolves the object for a load and sets ServerObjectIsNull; false when it does not exist.</summary>
        internal bool ResolveForLoad()
        {
            cachedGeneration = -1;
            bool isNull = ResolveServerObject() == null;
            ServerObjectIsNull = isNull;
            return !isNull;
        }

        /// <summary>Applies one retrieval (x => x.Prop, x => x.Child.Prop, x => x.Items.Include(...), x => x["Field"]) to the object.</summary>
        internal static void ApplyRetrieval(ClientObject target, LambdaExpression retrieval)
        {
            Expression body = Strip(retrieval.Body);
            ParameterExpression parameter = retrieval.Parameters[0];
            var call = body as MethodCallExpression;
            if (call != null && (call.Method.Name == "Include" || call.Method.Name == "IncludeWithDefaultProperties"))
            {
                var collection = Walk(call.Arguments[0], parameter, target) as ClientObjectCollection;
                if (collection != null)
                {
                    collection.LoadItems(Retrievals(call.Arguments[1]), call.Method.Name == "IncludeWithDefaultProperties" || Retrievals(call.Arguments[1]).Count == 0);
                }

                return;
            }

            if (call != null && call.Method.Name == "get_Item" && call.Object != null && call.Arguments.Count == 1)
            {
                ClientObject owner = Walk(call.Object, parameter, target);
                object key = Expression.Lambda(call.Arguments[0]).Compile().DynamicInvoke();
                if (owner != null && key != null)
                {
                    owner.MarkAvailable(key.ToString());
                }

                return;
            }

            if (call != null && call.Arguments.Count > 0)
            {
                ClientObject source = Walk(call.Object ?? call.Arguments[0], parameter, target);
                var collection = source as ClientObjectCollection;
                if (collection != null)
                {
                    collection.LoadItems(new List<LambdaExpression>(), true);
                }

                return;
            }

            var member = body as MemberExpression;
            if (member == null)
            {
                return;
            }

            ClientObject parent = Walk(member.Expression, parameter, target);
            if (parent == null)
            {
                return;
            }

            var property = member.Member as PropertyInfo;
            if (property != null && typeof(ClientObject).IsAssignableFrom(property.PropertyType))
            {
                parent.MarkInstantiated(property.Name);
                var child = (ClientObject)property.GetValue(parent, null);
                if (child == null)
                {
                    return;
                }

                var childCollection = child as ClientObjectCollection;
                if (childCollection != null)
                {
                    childCollection.LoadItems(new List<LambdaExpression>(), true);
                }
                else
                {
                    child.LoadNow(new LambdaExpression[0], true);
                }

                return;
            }

            parent.MarkAvailable(member.Member.Name);
        }

        /// <summary>The client object the expression leads to from the parameter, resolving and marking the path.</summary>
        private static ClientObject Walk(Expression expression, ParameterExpression parameter, ClientObject root)
        {
            expression = Strip(expression);
            if (expression == parameter)
            {
                return root;
            }

            var member = expression as MemberExpression;
            if (member != null && member.Member is PropertyInfo)
            {
                ClientObject parent = Walk(member.Expression, parameter, root);
                if (parent == null)
                {
                    return null;
                }

                var child = ((PropertyInfo)member.Member).GetValue(parent, null) as ClientObject;
                if (child != null)
                {
                    parent.MarkInstantiated(member.Member.Name);
                    child.ResolveForLoad();
                }

                return child;
            }

            return null;
        }

        /// <summary>The lambdas of an Include call's argument.</summary>
        internal static List<LambdaExpression> Retrievals(Expression argument)
        {
            var result = new List<LambdaExpression>();
            var array = argument as NewArrayExpression;
            if (array != null)
            {
                foreach (Expression item in array.Expressions)
                {
                    var lambda = Strip(item) as LambdaExpression;
                    if (lambda != null)
                    {
                        result.Add(lambda);
                    }
                }
            }
            else
            {
                var constant = argument as ConstantExpression;
                var lambdas = constant == null ? null : constant.Value as System.Collections.IEnumerable;
                if (lambdas != null)
                {
                    result.AddRange(lambdas.OfType<LambdaExpression>());
                }
            }

            return result;
        }

        private static Expression Strip(Expression expression)
        {
            while (expression != null && (expression.NodeType == ExpressionType.Convert || expression.NodeType == ExpressionType.ConvertChecked
                || expression.NodeType == ExpressionType.Quote || expression.NodeType == ExpressionType.TypeAs))
            {
                expression = ((UnaryExpression)expression).Operand;
            }

            return expression;
        }

        private bool IsObjectProperty(string propertyName)
        {
            PropertyInfo property = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(p => p.Name == propertyName);
            return property != null && typeof(ClientObject).IsAssignableFrom(property.PropertyType);
        }
    }
}
