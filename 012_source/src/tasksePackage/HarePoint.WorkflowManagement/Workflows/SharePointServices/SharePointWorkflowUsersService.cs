using System;
using HarePoint.WorkflowManagement.Users;
using Microsoft.SharePoint.Client;
using NLog;

namespace HarePoint.WorkflowManagement.Workflows
{
    internal class SharePointWorkflowUsersService : ISharePointUsersService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly ISharePointUsersService sharePointUsersService;

        public SharePointWorkflowUsersService(ISharePointUsersService sharePointUsersService)
        {
            this.sharePointUsersService = sharePointUsersService ?? throw new ArgumentNullException(nameof(sharePointUsersService));
        }

        /// <summary>
        ///     Gets the users resolver.
        /// </summary>
        /// <value>The users resolver.</value>
        public UsersResolver UsersResolver => sharePointUsersService.UsersResolver;

        /// <summary>
        ///     Ensures the user.
        /// </summary>
        /// <param name="loginName">Name of the login.</param>
        /// <returns>The <see cref="User" />.</returns>
        public User EnsureUser(string loginName) => sharePointUsersService.EnsureUser(loginName);

        /// <summary>
        ///     Parses the contributor.
        /// </summary>
        /// <param name="workflowUserIdString">The workflow user id string.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentException">The user id string cannot be null or empty.</exception>
        /// <exception cref="System.Exception">The specified user id string has invalid format</exception>
        public WorkflowContributor ParseContributor(string workflowUserIdString)
        {
            if (string.IsNullOrWhiteSpace(workflowUserIdString))
            {
                throw new ArgumentException("The user id string cannot be null or empty.");
            }

            // The Contributor string is in format: id;#PrincipalAccountType.User,#claim|domain\user,#display name,#server url
            var contributorParts = workflowUserIdString.Split(new[] { ",#" }, StringSplitOptions.None);

            if (contributorParts.Length < 4)
            {
                logger.Warn("Warning, the user id string is too short: " + workflowUserIdString);
            }

            if (contributorParts.Length == 0)
            {
                logger.Error("Could not parse user id string: " + workflowUserIdString);
                throw new Exception("The specified user id string has invalid format: " + workflowUserIdString);
            }

            var loginName = contributorParts.Length > 1 ? contributorParts[1] : contributorParts[0];
            var displayName = contributorParts.Length > 2 ? contributorParts[2] : string.Empty;
            var email = contributorParts.Length > 3 ? contributorParts[3] : string.Empty;

            var loginNameParts = loginName.Split(new[] { ";#" }, StringSplitOptions.None);

            int id;
            if (loginNameParts.Length == 2 && int.TryParse(loginNameParts[0], out id))
            {
                loginName = loginNameParts[1];
                if (string.IsNullOrEmpty(displayName))
                {
                    displayName = loginName;
                }
            }

            return new WorkflowContributor(loginName, displayName, email);
        }
    }
}
