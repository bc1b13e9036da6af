// Stand-in for SharePoint's client object model (CSOM): queued actions that run only when a condition holds. Not the real product.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Microsoft.SharePoint.Client
{
    /// <summary>The actions queued inside the scope run only when the condition, evaluated when ExecuteQuery reaches it, is true.</summary>
    public sealed class ConditionalScope
    {
        private readonly ClientRuntimeContext context;
        private readonly Func<bool> condition;
        private readonly List<Action> actions = new List<Action>();
        private bool started;

        public ConditionalScope(ClientRuntimeContext context, Expression<Func<bool>> condition)
            : this(context, condition, false)
        {
        }

        public ConditionalScope(ClientRuntimeContext context, Expression<Func<bool>> condition, bool allowAllActions)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            if (condition == null)
            {
                throw new ArgumentNullException("condition");
            }

            this.context = context;
            this.condition = condition.Compile();
            new NullTests(tested).Visit(condition.Body);
        }

        /// <summary>The objects whose ServerObjectIsNull the condition tests: the server resolves them first, as it evaluates the condition.</summary>
        private readonly List<Func<object>> tested = new List<Func<object>>();

        /// <summary>The condition's value when ExecuteQuery reached the scope; null before.</summary>
        public bool? TestResult { get; private set; }

        public IDisposable StartScope()
        {
            if (started)
            {
                throw new InvalidOperationException("The scope has already been started.");
            }

            started = true;
            context.AddAction(Run);
            return context.PushTarget(actions, null);
        }

        private void Run()
        {
            bool result;
            try
            {
                foreach (Func<object> test in tested)
                {
                    var target = test() as ClientObject;
                    if (target != null)
                    {
                        target.ResolveForLoad();
                    }
                }

                result = condition();
            }
            catch (InvalidOperationException)
            {
                result = false;
            }

            TestResult = result;
            if (result)
            {
                context.Run(actions);
            }
        }

        /// <summary>Finds the objects whose ServerObjectIsNull an expression reads.</summary>
        private sealed class NullTests : ExpressionVisitor
        {
            private readonly List<Func<object>> found;

            public NullTests(List<Func<object>> found)
            {
                this.found = found;
            }

            protected override Expression VisitMember(MemberExpression node)
            {
                if (node.Member.Name == "ServerObjectIsNull" && node.Expression != null)
                {
                    found.Add(Expression.Lambda<Func<object>>(Expression.Convert(node.Expression, typeof(object))).Compile());
                }

                return base.VisitMember(node);
            }
        }
    }
}
