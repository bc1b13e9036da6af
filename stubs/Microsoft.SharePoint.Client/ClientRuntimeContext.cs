// Stand-in for SharePoint's client object model (CSOM): the client runtime context with its queue of pending actions. Not the real product.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Threading.Tasks;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// The client runtime context: Load, LoadQuery and the objects' changes enqueue actions; ExecuteQuery runs them
    /// in order on the in-process farm of the server stand-in, then clears the queue.
    /// </summary>
    public class ClientRuntimeContext : IDisposable
    {
        private readonly object queueLock = new object();
        private readonly List<Action> queue = new List<Action>();
        private readonly Stack<List<Action>> targets = new Stack<List<Action>>();
        private int generation;

        /// <summary>The farm as this context last read it: another context of the process may have read it again since.</summary>
        private FarmData farm = FarmData.Current;

        public ClientRuntimeContext(string webFullUrl)
        {
            if (webFullUrl == null)
            {
                throw new ArgumentNullException("webFullUrl");
            }

            Url = webFullUrl;
            RequestTimeout = 180000;
            targets.Push(queue);
        }

        /// <summary>The URL of the web the context was opened for.</summary>
        public string Url { get; private set; }

        public ICredentials Credentials { get; set; }

        public int RequestTimeout { get; set; }

        public string ApplicationName { get; set; }

        public object Tag { get; set; }

        /// <summary>The version of the farm (SharePoint 2013: 15).</summary>
        public Version ServerVersion
        {
            get { return SPFarm.Local.BuildVersion; }
        }

        /// <summary>The version of the server's client library: the farm's version.</summary>
        public Version ServerLibraryVersion
        {
            get { return SPFarm.Local.BuildVersion; }
        }

        public Version ServerSchemaVersion
        {
            get { return new Version(15, 0, 0, 0); }
        }

        /// <summary>Whether actions are waiting for ExecuteQuery.</summary>
        public bool HasPendingRequest
        {
            get
            {
                lock (queueLock)
                {
                    return queue.Count > 0;
                }
            }
        }

        /// <summary>Bumped after every action that ran: client objects re-resolve their server object after it.</summary>
        internal int Generation
        {
            get { return generation; }
        }

        /// <summary>Whether actions are being added inside a scope (try, catch, finally or a condition).</summary>
        internal bool InScope
        {
            get { return targets.Count > 1; }
        }

        /// <summary>Enqueues a load of the object with the retrievals (none: its scalar properties).</summary>
        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals)
            where T : ClientObject
        {
            if (clientObject == null)
            {
                throw new ArgumentNullException("clientObject");
            }

            LambdaExpression[] list = retrievals == null ? new LambdaExpression[0] : retrievals.Cast<LambdaExpression>().ToArray();
            AddAction(() => clientObject.LoadNow(list, list.Length == 0));
        }

        /// <summary>Enqueues a load of the collection's items; the result is filled by ExecuteQuery.</summary>
        public IEnumerable<T> LoadQuery<T>(ClientObjectCollection<T> clientObjects)
            where T : ClientObject
        {
            return LoadQuery((IQueryable<T>)clientObjects);
        }

        /// <summary>Enqueues a query over client collections (LINQ to objects); the result is filled by ExecuteQuery.</summary>
        public IEnumerable<T> LoadQuery<T>(IQueryable<T> clientObjects)
            where T : ClientObject
        {
            if (clientObjects == null)
            {
                throw new ArgumentNullException("clientObjects");
            }

            var result = new ClientQueryResult<T>();
            AddAction(() => result.Fill(ClientQueryProvider.Load(clientObjects)));
            return result;
        }

        /// <summary>
        /// Runs the pending actions in order, then clears the queue; a server error is thrown as ServerException. The
        /// farm is read again first where another process (the host) saved it, and saved after, as the server's
        /// databases keep every request's changes; no other request on the farm runs meanwhile.
        /// </summary>
        public virtual void ExecuteQuery()
        {
            List<Action> actions;
            lock (queueLock)
            {
                actions = new List<Action>(queue);
                queue.Clear();
            }

            try
            {
                FarmData.Exclusive(() =>
                {
                    FarmData.Refresh();
                    if (farm != FarmData.Current)
                    {
                        farm = FarmData.Current;
                        OnFarmReloaded();
                        generation++;
                    }

                    Run(actions);
                    FarmData.Current.Save();
                    return true;
                });
            }
            catch (ServerException)
            {
                throw;
            }
            catch (ClientRequestException)
            {
                throw;
            }
            catch (WebException)
            {
                throw;
            }
            catch (PropertyOrFieldNotInitializedException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw ServerException.FromServer(e);
            }
            finally
            {
                generation++;
            }
        }

        /// <summary>Forgets the server objects read from the farm before another process changed it.</summary>
        internal virtual void OnFarmReloaded()
        {
        }

        public virtual Task ExecuteQueryAsync()
        {
            return Task.Run(() => ExecuteQuery());
        }

        /// <summary>Adds an action to the queue (or to the scope being built).</summary>
        internal void AddAction(Action action)
        {
            lock (queueLock)
            {
                targets.Peek().Add(action);
            }
        }

        /// <summary>Makes the actions added until the result is disposed go into the list (a scope's part).</summary>
        internal IDisposable PushTarget(List<Action> list, Action onEnd)
        {
            lock (queueLock)
            {
                targets.Push(list);
            }

            return new ScopeEnd(() =>
            {
                lock (queueLock)
                {
                    if (targets.Count > 1)
                    {
                        targets.Pop();
                    }
                }

                if (onEnd != null)
                {
                    onEnd();
                }
            });
        }

        /// <summary>Runs actions in order.</summary>
        /// <summary>Whether the queue is running: a server error met then is the query's error.</summary>
        internal bool Running { get; private set; }

        internal void Run(IEnumerable<Action> actions)
        {
            bool running = Running;
            Running = true;
            try
            {
                foreach (Action action in actions)
                {
                    try
                    {
                        action();
                    }
                    finally
                    {
                        generation++;
                    }
                }
            }
            finally
            {
                Running = running;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        private sealed class ScopeEnd : IDisposable
        {
            private Action end;

            public ScopeEnd(Action end)
            {
                this.end = end;
            }

            public void Dispose()
            {
                Action run = end;
                end = null;
                if (run != null)
                {
                    run();
                }
            }
        }
    }
}
