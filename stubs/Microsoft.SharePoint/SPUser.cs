// Stand-in for SharePoint's user (SPUser). Not the real product.
using System;

namespace Microsoft.SharePoint
{
    public class SPUser : SPPrincipal
    {
        private readonly UserData data;
        private readonly SPWeb web;

        internal SPUser(UserData data, SPWeb web)
        {
            this.data = data;
            this.web = web;
        }

        public override int ID
        {
            get { return data.Id; }
        }

        /// <summary>Whether the user is the site collection's administrator.</summary>
        public bool IsSiteAdmin
        {
            get { return string.Equals(data.LoginName, web.Site.Data.OwnerLogin, StringComparison.OrdinalIgnoreCase); }
        }

        public string LoginName
        {
            get { return data.LoginName; }
        }

        /// <summary>The token to open sites as the user.</summary>
        public SPUserToken UserToken
        {
            get { return new SPUserToken(data.LoginName); }
        }

        public override string Name
        {
            get { return data.Name; }
        }

        public string Sid
        {
            get { return data.Sid; }
        }

        public string Email
        {
            get { return data.Email; }
        }

        /// <summary>The site's groups the user is a member of.</summary>
        public SPGroupCollection Groups
        {
            get { return new SPGroupCollection(web, g => g.UserIds.Contains(data.Id)); }
        }

        public SPAlertCollection Alerts
        {
            get { return new SPAlertCollection(web, this); }
        }
    }

    /// <summary>A user's token: sites opened with it act as the user.</summary>
    public class SPUserToken
    {
        internal SPUserToken(string login)
        {
            Login = login;
        }

        internal string Login { get; private set; }
    }
}
