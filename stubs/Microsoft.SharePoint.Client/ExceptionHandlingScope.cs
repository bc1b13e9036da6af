// Stand-in for SharePoint's client object model (CSOM): try/catch/finally around queued actions. Not the real product.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// Runs the actions queued in its try part inside a try/catch when ExecuteQuery reaches it: on an error
    /// HasException and the error properties are set, the catch actions run, and ExecuteQuery does not throw.
    /// </summary>
    public sealed class ExceptionHandlingScope
    {
        private readonly ClientRuntimeContext context;
        private readonly List<Action> tryActions = new List<Action>();
        private readonly List<Action> catchActions = new List<Action>();
        private readonly List<Action> finallyActions = new List<Action>();
        private bool started;

        public ExceptionHandlingScope(ClientRuntimeContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            this.context = context;
        }

        public bool HasException { get; private set; }

        public string ErrorMessage { get; private set; }

        public int ServerErrorCode { get; private set; }

        public string ServerErrorTypeName { get; private set; }

        public string ServerErrorValue { get; private set; }

        public string ServerStackTrace { get; private set; }

        public object ServerErrorDetails { get; private set; }

        /// <summary>Whether ExecuteQuery reached the scope.</summary>
        public bool Processed { get; private set; }

        public IDisposable StartScope()
        {
            if (started)
            {
                throw new InvalidOperationException("The scope has already been started.");
            }

            started = true;
            context.AddAction(Run);
            return context.PushTarget(new List<Action>(), null);
        }

        public IDisposable StartTry()
        {
            return context.PushTarget(tryActions, null);
        }

        public IDisposable StartCatch()
        {
            return context.PushTarget(catchActions, null);
        }

        public IDisposable StartFinally()
        {
            return context.PushTarget(finallyActions, null);
        }

        private void Run()
        {
            Processed = true;
            HasException = false;
            try
            {
                context.Run(tryActions);
            }
            catch (Exception e)
            {
                ServerException error = ServerException.FromServer(e);
                HasException = true;
                ErrorMessage = error.Message;
                ServerErrorCode = error.ServerErrorCode;
                ServerErrorTypeName = error.ServerErrorTypeName;
                ServerErrorValue = error.ServerErrorValue;
                ServerStackTrace = error.ServerStackTrace;
                ServerErrorDetails = error.ServerErrorDetails;
                context.Run(catchActions);
            }
            finally
            {
                context.Run(finallyActions);
            }
        }
    }
}
