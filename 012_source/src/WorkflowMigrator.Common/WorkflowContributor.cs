/*
 * Serializable record of a SharePoint user's login name, display name and e-mail, built either
 * from a client object model User or from plain strings.
 */
using System;
using System.Runtime.Serialization;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement
{
    [Serializable]
    [DataContract]
    public class WorkflowContributor
    {
        internal WorkflowContributor(User user)
        {
            // Only properties that the client context actually loaded are read; reading an
            // unloaded one would throw, so each missing value becomes Resource.StrNA instead.
            LoginName = (user.IsPropertyAvailable("LoginName")) ? user.LoginName : Resource.StrNA;
            DisplayName = (user.IsPropertyAvailable("Title")) ? user.Title : Resource.StrNA;
            Email = (user.IsPropertyAvailable("Email")) ? user.Email : Resource.StrNA;
        }

        internal WorkflowContributor(string loginName, string displayName, string email)
        {
            LoginName = loginName;
            DisplayName = displayName;
            Email = email;
        }

        [DataMember]
        public string LoginName { get; private set; }

        [DataMember]
        public string DisplayName { get; private set; }

        [DataMember]
        public string Email { get; private set; }

        public override string ToString()
        {
            // Shows the display name, or the login name when the display name is null or empty.
            return !String.IsNullOrEmpty(DisplayName) ? DisplayName : LoginName;
        }
    }
}
