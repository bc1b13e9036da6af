/*
 * Serializable principal identity models: SharePointPrincipal carries the id, login name and
 * display name, and SharePointUser adds an email.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace HarePoint.WorkflowManagement.Lists.Models
{
    [DebuggerDisplay("DisplayName = {DisplayName}")]
    [DataContract(Namespace = "")]
    public class SharePointPrincipal : SharePointItemBasic
    {
        /// <summary>
        /// Null names throw at construction, but empty strings are accepted and the public setters
        /// allow null later.
        /// </summary>
        public SharePointPrincipal(int id, string loginName, string displayName)
            : base(id)
        {
            LoginName = loginName ?? throw new ArgumentNullException("loginName");
            DisplayName = displayName ?? throw new ArgumentNullException("displayName");
        }

        [DataMember]
        public string LoginName { get; set; }

        [DataMember]
        public string DisplayName { get; set; }
    }

    [DataContract(Namespace = "")]
    public class SharePointUser : SharePointPrincipal
    {
        public SharePointUser(int id, string loginName, string displayName, string email)
            : base(id, loginName, displayName)
        {
            // Null is rejected here too, so an unknown email has to be given as an empty string.
            Email = email ?? throw new ArgumentNullException("email");
        }

        [DataMember]
        public string Email { get; set; }
    }
}
