using System;
using System.Diagnostics;

namespace HarePoint.WorkflowManagement.Lists.Models
{
    [DebuggerDisplay("DisplayName = {DisplayName}")]
    public class SharePointPrincipal : SharePointItemBasic
    {
        public SharePointPrincipal(int id, string loginName, string displayName)
            : base(id)
        {
            LoginName = loginName ?? throw new ArgumentNullException("loginName");
            DisplayName = displayName ?? throw new ArgumentNullException("displayName");
        }

        public string LoginName { get; set; }

        public string DisplayName { get; set; }
    }

    public class SharePointUser : SharePointPrincipal
    {
        public SharePointUser(int id, string loginName, string displayName, string email)
            : base(id, loginName, displayName)
        {
            Email = email ?? throw new ArgumentNullException("email");
        }

        public string Email { get; set; }
    }
}
