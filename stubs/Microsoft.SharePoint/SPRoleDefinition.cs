// Stand-in for SharePoint's permission levels (role definitions) of a web, kept in the farm's data: a site
// collection's root web starts with SharePoint's own levels, subwebs use their parent's. Not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>The kinds of SharePoint's own permission levels.</summary>
    public enum SPRoleType
    {
        None = 0,
        Guest = 1,
        Reader = 2,
        Contributor = 3,
        WebDesigner = 4,
        Administrator = 5,
        Editor = 6
    }

    /// <summary>A permission level: a named set of permissions.</summary>
    public class SPRoleDefinition
    {
        internal readonly RoleDefinitionData Data;

        /// <summary>A new permission level, to add to a web's RoleDefinitions.</summary>
        public SPRoleDefinition()
        {
            Data = new RoleDefinitionData();
        }

        internal SPRoleDefinition(RoleDefinitionData data)
        {
            Data = data;
        }

        public int Id
        {
            get { return Data.Id; }
        }

        public string Name
        {
            get { return Data.Name; }
            set { Data.Name = value; }
        }

        public string Description
        {
            get { return Data.Description; }
            set { Data.Description = value; }
        }

        public int Order
        {
            get { return Data.Order; }
            set { Data.Order = value; }
        }

        public SPBasePermissions BasePermissions
        {
            get { return Data.BasePermissions; }
            set { Data.BasePermissions = value; }
        }

        public SPRoleType Type
        {
            get { return Data.Type; }
        }

        public bool Hidden
        {
            get { return Data.Hidden; }
        }
    }

    /// <summary>The permission levels of a web: its own, else its parent web's.</summary>
    public class SPRoleDefinitionCollection : IEnumerable<SPRoleDefinition>
    {
        private const SPBasePermissions LimitedAccess = SPBasePermissions.ViewFormPages | SPBasePermissions.Open | SPBasePermissions.BrowseUserInfo
            | SPBasePermissions.UseClientIntegration | SPBasePermissions.UseRemoteAPIs;

        private const SPBasePermissions Read = LimitedAccess | SPBasePermissions.ViewListItems | SPBasePermissions.OpenItems | SPBasePermissions.ViewVersions
            | SPBasePermissions.ViewPages | SPBasePermissions.CreateSSCSite | SPBasePermissions.CreateAlerts;

        private const SPBasePermissions Contribute = Read | SPBasePermissions.AddListItems | SPBasePermissions.EditListItems | SPBasePermissions.DeleteListItems
            | SPBasePermissions.DeleteVersions | SPBasePermissions.ManagePersonalViews | SPBasePermissions.BrowseDirectories
            | SPBasePermissions.AddDelPrivateWebParts | SPBasePermissions.UpdatePersonalWebParts | SPBasePermissions.EditMyUserInfo;

        private const SPBasePermissions Edit = Contribute | SPBasePermissions.ManageLists;

        private const SPBasePermissions Design = Edit | SPBasePermissions.ApproveItems | SPBasePermissions.CancelCheckout | SPBasePermissions.AddAndCustomizePages
            | SPBasePermissions.ApplyThemeAndBorder | SPBasePermissions.ApplyStyleSheets;

        private readonly SPWeb web;

        internal SPRoleDefinitionCollection(SPWeb web)
        {
            this.web = web;
        }

        public int Count
        {
            get { return Definitions.Count; }
        }

        public SPRoleDefinition this[int index]
        {
            get { return new SPRoleDefinition(Definitions[index]); }
        }

        /// <summary>The permission level with the name.</summary>
        public SPRoleDefinition this[string name]
        {
            get { return Find(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public SPRoleDefinition GetById(int id)
        {
            return Find(d => d.Id == id);
        }

        public SPRoleDefinition GetByType(SPRoleType roleType)
        {
            return Find(d => d.Type == roleType);
        }

        /// <summary>Adds a new permission level (it gets the next id of the site collection); the web must have levels of its own.</summary>
        public void Add(SPRoleDefinition role)
        {
            if (role == null)
            {
                throw new ArgumentNullException("role");
            }

            lock (FarmData.Current.SyncRoot)
            {
                if (!web.IsRootWeb && web.Data.RoleDefinitions == null)
                {
                    throw new SPException("You cannot customize permission levels in a web site with inherited permission levels.");
                }

                List<RoleDefinitionData> definitions = Definitions;
                if (definitions.Any(d => string.Equals(d.Name, role.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new SPException(string.Format("The permission level \"{0}\" already exists.", role.Name));
                }

                role.Data.Id = Math.Max(1073741923, web.Site.Data.Webs.Where(w => w.RoleDefinitions != null).SelectMany(w => w.RoleDefinitions).Select(d => d.Id).DefaultIfEmpty(0).Max()) + 1;
                role.Data.Type = SPRoleType.None;
                definitions.Add(role.Data);
            }
        }

        public IEnumerator<SPRoleDefinition> GetEnumerator()
        {
            lock (FarmData.Current.SyncRoot)
            {
                return Definitions.Select(d => new SPRoleDefinition(d)).ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>The levels of the first web up from this one that has its own; the root web's are SharePoint's own at first.</summary>
        private List<RoleDefinitionData> Definitions
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    SPWeb owner = web;
                    while (owner.Data.RoleDefinitions == null && !owner.IsRootWeb)
                    {
                        owner = owner.ParentWeb;
                    }

                    if (owner.Data.RoleDefinitions == null)
                    {
                        owner.Data.RoleDefinitions = new List<RoleDefinitionData>
                        {
                            new RoleDefinitionData { Id = 1073741829, Name = "Full Control", Description = "Has full control.", Order = 1, BasePermissions = SPBasePermissions.FullMask, Type = SPRoleType.Administrator },
                            new RoleDefinitionData { Id = 1073741828, Name = "Design", Description = "Can view, add, update, delete, approve, and customize.", Order = 32, BasePermissions = Design, Type = SPRoleType.WebDesigner },
                            new RoleDefinitionData { Id = 1073741830, Name = "Edit", Description = "Can add, edit and delete lists; can view, add, update and delete list items and documents.", Order = 48, BasePermissions = Edit, Type = SPRoleType.Editor },
                            new RoleDefinitionData { Id = 1073741827, Name = "Contribute", Description = "Can view, add, update, and delete list items and documents.", Order = 64, BasePermissions = Contribute, Type = SPRoleType.Contributor },
                            new RoleDefinitionData { Id = 1073741826, Name = "Read", Description = "Can view pages and list items and download documents.", Order = 128, BasePermissions = Read, Type = SPRoleType.Reader },
                            new RoleDefinitionData { Id = 1073741825, Name = "Limited Access", Description = "Can view specific lists, document libraries, list items, folders, or documents when given permissions.", Order = 160, BasePermissions = LimitedAccess, Type = SPRoleType.Guest, Hidden = true }
                        };
                    }

                    return owner.Data.RoleDefinitions;
                }
            }
        }

        private SPRoleDefinition Find(Func<RoleDefinitionData, bool> match)
        {
            lock (FarmData.Current.SyncRoot)
            {
                RoleDefinitionData definition = Definitions.FirstOrDefault(match);
                if (definition == null)
                {
                    throw new SPException("Permission level cannot be found.");
                }

                return new SPRoleDefinition(definition);
            }
        }
    }

    /// <summary>The permission levels of a role assignment.</summary>
    public class SPRoleDefinitionBindingCollection : IEnumerable<SPRoleDefinition>
    {
        private readonly List<int> ids;
        private readonly Func<int, SPRoleDefinition> find;
        private readonly Dictionary<int, SPRoleDefinition> added = new Dictionary<int, SPRoleDefinition>();

        /// <summary>Bindings kept in the ids (an assignment's, or a new assignment's own list), read through the web's levels.</summary>
        internal SPRoleDefinitionBindingCollection(List<int> ids, Func<int, SPRoleDefinition> find)
        {
            this.ids = ids;
            this.find = find;
        }

        /// <summary>The ids of the bound permission levels.</summary>
        internal List<int> Ids
        {
            get { return ids; }
        }

        public int Count
        {
            get { return this.Count(); }
        }

        public SPRoleDefinition this[int index]
        {
            get { return this.ElementAt(index); }
        }

        public void Add(SPRoleDefinition roleDefinition)
        {
            if (roleDefinition == null)
            {
                throw new ArgumentNullException("roleDefinition");
            }

            lock (FarmData.Current.SyncRoot)
            {
                added[roleDefinition.Id] = roleDefinition;
                if (!ids.Contains(roleDefinition.Id))
                {
                    ids.Add(roleDefinition.Id);
                }
            }
        }

        public bool Contains(SPRoleDefinition roleDefinition)
        {
            return roleDefinition != null && ids.Contains(roleDefinition.Id);
        }

        public IEnumerator<SPRoleDefinition> GetEnumerator()
        {
            lock (FarmData.Current.SyncRoot)
            {
                return ids.Select(Definition).Where(d => d != null).ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        // A bound level: as added, else the web's (null where it was deleted since).
        private SPRoleDefinition Definition(int id)
        {
            SPRoleDefinition definition;
            if (added.TryGetValue(id, out definition))
            {
                return definition;
            }

            try
            {
                return find == null ? null : find(id);
            }
            catch (SPException)
            {
                return null;
            }
        }
    }
}
