using System;
using System.Collections.Generic;
using System.Linq;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// Collects query builders and executes them in batches, several builders per request; a batch the server
    /// finds too big is executed again in smaller batches.
    /// </summary>
    public class BatchContextQuery
    {
        private readonly ClientContextEx _context;
        private readonly List<Action> _queries = new List<Action>();

        /// <summary>
        /// Initializes a new instance of the <see cref="BatchContextQuery"/> class.
        /// </summary>
        /// <param name="context">The context to execute on.</param>
        public BatchContextQuery(ClientContextEx context)
        {
            if (context == null) throw new ArgumentNullException("context");
            _context = context;
        }

        /// <summary>
        /// Adds a query builder (loads on the context).
        /// </summary>
        public void Add(Action query)
        {
            if (query == null) throw new ArgumentNullException("query");
            _queries.Add(query);
        }

        /// <summary>
        /// Executes the added builders in batches of <see cref="Globals.RowLimit"/>, made smaller by
        /// <see cref="Globals.RowLimitDecrement"/> while the server answers that a request uses too many resources.
        /// </summary>
        public void ExecuteQuery()
        {
            var batchSize = Globals.RowLimit;
            var done = 0;
            while (done < _queries.Count)
            {
                var batch = _queries.Skip(done).Take(batchSize).ToList();
                try
                {
                    _context.Execute(() => batch.ForEach(q => q()));
                }
                catch (TooManyResourcesException)
                {
                    if (batchSize == 1)
                    {
                        throw;
                    }

                    batchSize = Math.Max(1, batchSize - Globals.RowLimitDecrement);
                    continue;
                }

                done += batch.Count;
            }

            _queries.Clear();
        }
    }
}
