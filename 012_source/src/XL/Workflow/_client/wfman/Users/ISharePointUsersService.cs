using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement.Users
{
    /// <summary>
    /// Access to the users of a site.
    /// </summary>
    public interface ISharePointUsersService
    {
        /// <summary>
        /// Resolves display and login names to the site's users and groups.
        /// </summary>
        UsersResolver UsersResolver { get; }

        /// <summary>
        /// Ensures the user with the login name on the site and returns it (loaded).
        /// </summary>
        User EnsureUser(string loginName);
    }
}
