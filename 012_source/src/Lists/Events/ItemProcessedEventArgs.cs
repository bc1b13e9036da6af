using System;

namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// Reports how many items have been processed so far and lets the handler stop the processing.
    /// </summary>
    public class ItemProcessedEventArgs : EventArgs
    {
        public ItemProcessedEventArgs(int itemsProcessed)
        {
            ItemsProcessed = itemsProcessed;
        }

        /// <summary>Gets the number of items processed so far.</summary>
        public int ItemsProcessed { get; private set; }

        /// <summary>Gets or sets a value indicating whether the processing should stop.</summary>
        public bool StopProcessing { get; set; }
    }
}
