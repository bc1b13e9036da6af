// Stand-in for SharePoint's user (SPUser). Not the real product.
using System;

namespace Microsoft.SharePoint
{
    public class SPUser : SPMember
    {
        private readonly UserData data;
        private readonly SPWeb web;

        internal SPUser(UserData data, SPWeb web)
        {
            this.data = data;
            this.web = web;
        }

        public int ID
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

        public string Name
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

        public SPAlertCollection Alerts
        {
            get { return new SPAlertCollection(web, this); }
        }
    }
}
