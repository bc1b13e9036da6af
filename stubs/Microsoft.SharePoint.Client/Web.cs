// Stand-in for SharePoint's client object model (CSOM): a web. Not the real product.
using System;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>A web, resolved to the server stand-in's SPWeb.</summary>
    public class Web : SecurableObject
    {
        internal Web(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public Guid Id
        {
            get { return Read<SPWeb>().ID; }
        }

        public string Title
        {
            get { return GetValue("Title", () => Read<SPWeb>().Title); }
            set { SetValue("Title", value, v => { }); }
        }

        public string Description
        {
            get { return GetLocal("Description", string.Empty); }
            set { SetLocal("Description", value); }
        }

        public string Url
        {
            get { return Read<SPWeb>().Url; }
        }

        public string ServerRelativeUrl
        {
            get { return Read<SPWeb>().ServerRelativeUrl; }
        }

        public int Language
        {
            get { return (int)Read<SPWeb>().Language; }
        }

        public DateTime LastItemModifiedDate
        {
            get
            {
                SPWeb web = Read<SPWeb>();
                return web.Lists.Select(l => l.LastItemModifiedDate).DefaultIfEmpty(DateTime.MinValue).Max();
            }
        }

        /// <summary>The app instance of an app web; Guid.Empty for a web that is no app web.</summary>
        public Guid AppInstanceId
        {
            get { return Guid.Empty; }
        }

        public ListCollection Lists
        {
            get { return GetChild("Lists", () => new ListCollection(Context, () => Read<SPWeb>().Lists)); }
        }

        public WebCollection Webs
        {
            get { return GetChild("Webs", () => new WebCollection(Context, () => Read<SPWeb>().Webs)); }
        }

        /// <summary>The parent web (null for a site's root web).</summary>
        public WebInformation ParentWeb
        {
            get { return GetChild("ParentWeb", () => new WebInformation(Context, () => { SPWeb web = Read<SPWeb>(); return web.IsRootWeb ? null : web.Site.AllWebs.Cast<SPWeb>().Where(w => web.ServerRelativeUrl.StartsWith(w.ServerRelativeUrl.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)).OrderByDescending(w => w.ServerRelativeUrl.Length).FirstOrDefault(); })); }
        }

        /// <summary>The web's site columns (its own, then its content types' fields); a field added goes to the web's own.</summary>
        public FieldCollection Fields
        {
            get { return GetChild("Fields", () => new FieldCollection(Context, () => Read<SPWeb>().Fields.Concat(Read<SPWeb>().AvailableContentTypes.Cast<SPContentType>().SelectMany(c => c.Fields.Cast<SPField>())).GroupBy(f => f.Id).Select(g => g.First()).ToList()) { AddTo = () => Read<SPWeb>().Fields }); }
        }

        /// <summary>The site columns of the web and of its site's root web, then its content types' fields.</summary>
        public FieldCollection AvailableFields
        {
            get { return GetChild("AvailableFields", () => new FieldCollection(Context, () => Read<SPWeb>().Fields.Concat(Read<SPWeb>().Site.RootWeb.Fields).Concat(Read<SPWeb>().AvailableContentTypes.Cast<SPContentType>().SelectMany(c => c.Fields.Cast<SPField>())).GroupBy(f => f.Id).Select(g => g.First()).ToList())); }
        }

        public ContentTypeCollection ContentTypes
        {
            get { return GetChild("ContentTypes", () => new ContentTypeCollection(Context, () => Read<SPWeb>().ContentTypes)); }
        }

        public ContentTypeCollection AvailableContentTypes
        {
            get { return GetChild("AvailableContentTypes", () => new ContentTypeCollection(Context, () => Read<SPWeb>().AvailableContentTypes)); }
        }

        public Folder RootFolder
        {
            get { return GetChild("RootFolder", () => new Folder(Context, () => Read<SPWeb>().RootFolder)); }
        }

        public FolderCollection Folders
        {
            get { return GetChild("Folders", () => new FolderCollection(Context, () => Read<SPWeb>().Folders)); }
        }

        public GroupCollection SiteGroups
        {
            get { return GetChild("SiteGroups", () => new GroupCollection(Context, () => Read<SPWeb>().SiteGroups)); }
        }

        public UserCollection SiteUsers
        {
            get { return GetChild("SiteUsers", () => new UserCollection(Context, () => Read<SPWeb>().SiteUsers)); }
        }

        /// <summary>The user of the context.</summary>
        public User CurrentUser
        {
            get { return GetChild("CurrentUser", () => new User(Context, () => Read<SPWeb>().CurrentUser)); }
        }

        public RoleDefinitionCollection RoleDefinitions
        {
            get { return GetChild("RoleDefinitions", () => new RoleDefinitionCollection(Context, () => Read<SPWeb>().RoleDefinitions)); }
        }

        public FeatureCollection Features
        {
            get { return GetChild("Features", () => new FeatureCollection(Context, () => Read<SPWeb>().Features)); }
        }

        public Workflow.WorkflowTemplateCollection WorkflowTemplates
        {
            get { return GetChild("WorkflowTemplates", () => Workflow.WorkflowTemplateCollection.Of(this)); }
        }

        public Workflow.WorkflowAssociationCollection WorkflowAssociations
        {
            get { return GetChild("WorkflowAssociations", () => Workflow.WorkflowAssociationCollection.Of(this)); }
        }

        /// <summary>Whether the current user has the permissions on the web (set by ExecuteQuery).</summary>
        public ClientResult<bool> DoesUserHavePermissions(BasePermissions permissionMask)
        {
            var result = new ClientResult<bool>();
            AddAction(() => result.Value = Server<SPWeb>().DoesUserHavePermissions(permissionMask.ToServer()));
            return result;
        }

        /// <summary>The file at the server-relative URL; a missing file is an error when loaded.</summary>
        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            return new File(Context, () => File.Find(Server<SPWeb>(), serverRelativeUrl));
        }

        /// <summary>The folder at the server-relative URL; a missing folder is an error when loaded.</summary>
        public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl)
        {
            return new Folder(Context, () => Folder.Find(Server<SPWeb>(), serverRelativeUrl));
        }

        /// <summary>
        /// The site's user of the name, as SharePoint's people picker resolves it: the site user whose login it is (with
        /// or without a claims prefix), else the one user whose account (login without domain), name or e-mail it is,
        /// else a Windows account (DOMAIN\name), added to the site's users. Anything else is an error when the query
        /// runs: no directory stands behind the server stand-in.
        /// </summary>
        public User EnsureUser(string logonName)
        {
            var user = new User(Context, null);
            AddAction(() => user.SetServerObject(ResolveUser(Server<SPWeb>(), logonName)));
            return user;
        }

        private static SPUser ResolveUser(SPWeb web, string logonName)
        {
            Func<string, string> plain = login => login.Substring(login.LastIndexOf('|') + 1).Trim();
            string name = plain(logonName ?? string.Empty);
            SPUser[] users = web.SiteUsers.ToArray();
            SPUser[] found = users.Where(u => string.Equals(plain(u.LoginName), name, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (found.Length == 0)
            {
                found = users.Where(u => string.Equals(plain(u.LoginName).Substring(plain(u.LoginName).IndexOf('\\') + 1), name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(u.Email, name, StringComparison.OrdinalIgnoreCase)).ToArray();
            }

            if (found.Length == 1)
            {
                return found[0];
            }

            if (found.Length == 0 && name.IndexOf('\\') > 0 && name.IndexOf('\\') < name.Length - 1)
            {
                return web.EnsureUser(name);
            }

            throw new ServerException("The user does not exist or is not unique.", -2146232832, "Microsoft.SharePoint.SPException");
        }

        /// <summary>Writes the properties set on the web.</summary>
        public void Update()
        {
            Action apply = TakePendingValues();
            AddAction(() =>
            {
                apply();
                Server<SPWeb>().Update();
            });
        }

    }

    /// <summary>The id, title and URL of a web (a web's ParentWeb).</summary>
    public class WebInformation : ClientObject
    {
        internal WebInformation(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public Guid Id
        {
            get { return Read<SPWeb>().ID; }
        }

        public string Title
        {
            get { return Read<SPWeb>().Title; }
        }

        public string ServerRelativeUrl
        {
            get { return Read<SPWeb>().ServerRelativeUrl; }
        }
    }

    /// <summary>The subwebs of a web.</summary>
    public class WebCollection : ClientObjectCollection<Web>
    {
        internal WebCollection(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        protected internal override Web CreateItem(object serverItem)
        {
            var web = (SPWeb)serverItem;
            return new Web(Context, () => web.Site.OpenWeb(web.ID));
        }
    }
}
