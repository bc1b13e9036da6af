// Stand-in for SharePoint's site users and groups (principals of a site collection). Not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint
{
    public class SPGroup : SPPrincipal
    {
        private readonly GroupData data;
        private readonly SPWeb web;

        internal SPGroup(GroupData data, SPWeb web)
        {
            this.data = data;
            this.web = web;
        }

        public override int ID
        {
            get { return data.Id; }
        }

        public override string Name
        {
            get { return data.Name; }
        }

        public string LoginName
        {
            get { return data.Name; }
        }

        public SPUserCollection Users
        {
            get { return new SPUserCollection(web, () => web.Site.Data.Users.Where(u => data.UserIds.Contains(u.Id)).ToList()); }
        }

        public void AddUser(SPUser user)
        {
            lock (FarmData.Current.SyncRoot)
            {
                if (!data.UserIds.Contains(user.ID))
                {
                    data.UserIds.Add(user.ID);
                }
            }
        }
    }

    public class SPGroupCollection : IEnumerable<SPGroup>
    {
        private readonly SPWeb web;
        private readonly Func<GroupData, bool> filter;

        internal SPGroupCollection(SPWeb web, Func<GroupData, bool> filter = null)
        {
            this.web = web;
            this.filter = filter ?? (g => true);
        }

        public SPGroup this[string name]
        {
            get
            {
                GroupData group = web.Site.Data.Groups.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
                if (group == null)
                {
                    throw new SPException("Group cannot be found.");
                }

                return new SPGroup(group, web);
            }
        }

        public int Count
        {
            get { return web.Site.Data.Groups.Count(filter); }
        }

        public SPGroup this[int index]
        {
            get { return new SPGroup(web.Site.Data.Groups.Where(filter).ElementAt(index), web); }
        }

        public SPGroup GetByID(int id)
        {
            GroupData group = web.Site.Data.Groups.FirstOrDefault(g => g.Id == id);
            if (group == null)
            {
                throw new SPException("Group cannot be found.");
            }

            return new SPGroup(group, web);
        }

        public void Add(string name, SPMember owner, SPUser defaultUser, string description)
        {
            lock (FarmData.Current.SyncRoot)
            {
                if (web.Site.Data.Groups.Any(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new SPException("The specified name is already in use.");
                }

                web.Site.Data.Groups.Add(new GroupData { Id = ++web.Site.Data.LastPrincipalId, Name = name });
            }
        }

        public IEnumerator<SPGroup> GetEnumerator()
        {
            return web.Site.Data.Groups.Where(filter).Select(g => new SPGroup(g, web)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>A user or group that can own a group.</summary>
    public class SPMember
    {
    }

    /// <summary>A user or group that holds permissions.</summary>
    public abstract class SPPrincipal : SPMember
    {
        /// <summary>The principal's id in the site collection (users and groups share the numbers).</summary>
        public abstract int ID { get; }

        public abstract string Name { get; }
    }

    public class SPUserCollection : IEnumerable<SPUser>
    {
        private readonly SPWeb web;
        private readonly Func<List<UserData>> users;

        internal SPUserCollection(SPWeb web, Func<List<UserData>> users)
        {
            this.web = web;
            this.users = users;
        }

        public int Count
        {
            get { return users().Count; }
        }

        public SPUser this[int index]
        {
            get { return new SPUser(users()[index], web); }
        }

        /// <summary>The user with the login name.</summary>
        public SPUser this[string loginName]
        {
            get
            {
                UserData user = users().FirstOrDefault(u => string.Equals(u.LoginName, loginName, StringComparison.OrdinalIgnoreCase));
                if (user == null)
                {
                    throw new SPException("User cannot be found.");
                }

                return new SPUser(user, web);
            }
        }

        public SPUser GetByID(int id)
        {
            UserData user = users().FirstOrDefault(u => u.Id == id);
            if (user == null)
            {
                throw new SPException("User cannot be found.");
            }

            return new SPUser(user, web);
        }

        public IEnumerator<SPUser> GetEnumerator()
        {
            return users().Select(u => new SPUser(u, web)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
