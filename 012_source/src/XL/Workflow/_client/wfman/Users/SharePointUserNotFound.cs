/*
 * Exception whose message names a user and the web it could not be found on.
 */
using System;

namespace HarePoint.WorkflowManagement.Users
{
    internal class SharePointUserNotFound : Exception
    {
        public SharePointUserNotFound(string userName, string webUrl)
            : base(string.Format(messageTemplate, userName, webUrl))
        {
            // The base message is already built before this check runs, since the base initializer
            // executes first.
            if (userName == null) throw new ArgumentNullException("userName");
        }

        private static readonly string messageTemplate = "The specified user '{0}' could not be found on the '{1}'.";
    }
}
