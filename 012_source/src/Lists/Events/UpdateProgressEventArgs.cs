using System;

namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// Reports the progress of a long operation in percent.
    /// </summary>
    public class UpdateProgressEventArgs : EventArgs
    {
        public UpdateProgressEventArgs(int percentDone)
        {
            PercentDone = percentDone;
        }

        /// <summary>Gets the percent done (0-100).</summary>
        public int PercentDone { get; private set; }
    }
}
