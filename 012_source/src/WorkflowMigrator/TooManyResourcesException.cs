/*
 * Wraps a client object model ServerException in its own exception type. It keeps the server's
 * message and holds the original as the inner exception.
 */
using System;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement
{
    public class TooManyResourcesException : Exception
    {
        /// <summary>
        /// The server message text that this exception type stands for.
        /// </summary>
        public static readonly string TooManyResourcesMessage = @"The request uses too many resources.";

        public TooManyResourcesException(ServerException e)
            : base(e.Message, e)
        {
        }
    }
}
