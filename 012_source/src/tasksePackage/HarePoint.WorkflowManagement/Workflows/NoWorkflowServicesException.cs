/*
 * An exception whose message comes from the StrNoWorkflowServices resource string.
 */
using System;

namespace HarePoint.WorkflowManagement.Workflows
{
    public class NoWorkflowServicesException : Exception
    {
        public NoWorkflowServicesException() : base(Resource.StrNoWorkflowServices)
        {
        }
    }
}
