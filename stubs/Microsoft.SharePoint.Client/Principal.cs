// Stand-in for SharePoint's client object model (CSOM): users and groups. Not the real product.
using System;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>A user or group, resolved to the server stand-in's SPPrincipal.</summary>
    public class Principal : ClientObject
    {
        internal Principal(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public int Id
        {
            get { return Read<SPPrincipal>().ID; }
        }

        public string Title
        {
            get { return Read<SPPrincipal>().Name; }
        }

        public string LoginName
        {
            get
            {
                SPPrincipal principal = Read<SPPrincipal>();
                var user = principal as SPUser;
                return user != null ? user.LoginName : ((SPGroup)principal).LoginName;
            }
        }

        public PrincipalType PrincipalType
        {
            get { return Read<SPPrincipal>() is SPUser ? PrincipalType.User : PrincipalType.SharePointGroup; }
        }
    }

    /// <summary>A user of the site.</summary>
    public class User : Principal
    {
        internal User(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public string Email
        {
            get { return Read<SPUser>().Email; }
        }

        public bool IsSiteAdmin
        {
            get { return Read<SPUser>().IsSiteAdmin; }
        }
    }

    /// <summary>A SharePoint group of the site.</summary>
    public class Group : Principal
    {
        internal Group(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public UserCollection Users
        {
            get { return GetChild("Users", () => new UserCollection(Context, () => Read<SPGroup>().Users)); }
        }
    }

    /// <summary>The users of a site or group.</summary>
    public class UserCollection : ClientObjectCollection<User>
    {
        internal UserCollection(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public User GetById(int id)
        {
            return new User(Context, () => Server<SPUserCollection>().GetByID(id));
        }

        public User GetByLoginName(string loginName)
        {
            return new User(Context, () => Server<SPUserCollection>()[loginName]);
        }

        protected internal override User CreateItem(object serverItem)
        {
            return new User(Context, () => serverItem);
        }
    }

    /// <summary>The groups of a site.</summary>
    public class GroupCollection : ClientObjectCollection<Group>
    {
        internal GroupCollection(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public Group GetById(int id)
        {
            return new Group(Context, () => Server<SPGroupCollection>().GetByID(id));
        }

        public Group GetByName(string name)
        {
            return new Group(Context, () => Server<SPGroupCollection>()[name]);
        }

        protected internal override Group CreateItem(object serverItem)
        {
            return new Group(Context, () => serverItem);
        }
    }
}
