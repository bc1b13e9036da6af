using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement.Users
{
    /// <summary>
    /// Access to the users of the site of a client context (CSOM).
    /// </summary>
    public class SharePointUsersService : ISharePointUsersService
    {
        private readonly ClientContextEx _context;
        private UsersResolver _usersResolver;

        public SharePointUsersService(ClientContextEx context)
        {
            _context = context;
        }

        public UsersResolver UsersResolver
        {
            get
            {
                if (_usersResolver == null)
                {
                    _usersResolver = new UsersResolver(_context);
                }
                return _usersResolver;
            }
        }

        public User EnsureUser(string loginName)
        {
            User user = null;
            _context.Execute(() =>
            {
                user = _context.Web.EnsureUser(loginName);
                _context.Load(user);
            });
            return user;
        }
    }
}
