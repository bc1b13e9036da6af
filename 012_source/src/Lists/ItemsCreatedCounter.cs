/*
 * Counts items in two stages: Increment adds to a pending count, Commit moves the pending count
 * into the processed count, and Rollback discards it. Total reports processed plus pending. Every
 * field change goes through an Interlocked call.
 */
using System.Threading;

namespace HarePoint.WorkflowManagement.Lists
{
    internal class ItemsCreatedCounter
    {
        private int _processed;

        private int _currentIncrement;

        public ItemsCreatedCounter()
        {
        }

        /// <summary>
        /// Starts with initialValue already counted as processed and nothing pending.
        /// </summary>
        public ItemsCreatedCounter(int initialValue)
        {
            this.CurrentIncrement = 0;
            this.Processed = initialValue;
        }

        public int Processed
        {
            get
            {
                return _processed;
            }

            protected set
            {
                Interlocked.Exchange(ref _processed, value);
            }
        }

        /// <summary>
        /// For example, 10 processed and 3 pending gives 13; after Commit there are 13 processed
        /// and 0 pending, and Total stays 13.
        /// </summary>
        public int Total => _processed + _currentIncrement;

        public int CurrentIncrement
        {
            get
            {
                return _currentIncrement;
            }

            protected set
            {
                Interlocked.Exchange(ref _currentIncrement, value);
            }
        }

        public void Increment()
        {
            Interlocked.Increment(ref _currentIncrement);
        }

        public void Commit()
        {
            Interlocked.Add(ref _processed, _currentIncrement);
            Interlocked.Exchange(ref _currentIncrement, 0);
        }

        public void Rollback()
        {
            Interlocked.Exchange(ref _currentIncrement, 0);
        }
    }
}
