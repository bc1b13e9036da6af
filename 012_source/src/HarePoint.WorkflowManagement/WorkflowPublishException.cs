using System;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// Thrown when a workflow could not be validated or published on the target site. The first commit declares it
    /// in Core/WorkflowPackage.cs, with the legacy v1 package, which is left out of the build (README).
    /// </summary>
    public class WorkflowPublishException : Exception
    {
        public WorkflowPublishException()
        {
        }

        public WorkflowPublishException(string message)
            : base(message)
        {
        }

        public WorkflowPublishException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
