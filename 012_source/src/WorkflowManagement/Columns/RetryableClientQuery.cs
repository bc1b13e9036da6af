/*
 * Runs a client context's queued requests through the RetryableQuery base. It holds a monitor lock
 * on the context from PreExecute to PostExecute, so that executions on the same context do not
 * overlap. The attempt index passed to the execute methods is ignored.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Threading.Tasks;

namespace HarePoint.WorkflowManagement.CsomHelpers
{
    public class RetryableClientQuery : RetryableQuery
    {
        public RetryableClientQuery(ClientRuntimeContext context)
        {
            if (context == null) { throw new ArgumentNullException("context"); }
            _context = context;
        }

        protected readonly ClientRuntimeContext _context;

        public ClientRuntimeContext ClientRuntimeContext
        {
            get { return _context; }
        }

        protected override async Task ExecuteNowAsync(int i)
        {
            await _context.ExecuteQueryAsync();
        }

        protected override void ExecuteNow(int i)
        {
            _context.ExecuteQuery();
        }

        /// <summary>
        /// Monitor requires Enter and Exit to pair on the same thread.
        /// </summary>
        protected override void PreExecute()
        {
            System.Threading.Monitor.Enter(_context);
        }

        protected override void PostExecute()
        {
            System.Threading.Monitor.Exit(_context);
        }
    }
}
