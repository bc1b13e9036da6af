// Stand-in for SharePoint's web.config modifications and the internal job that writes them into web.config.
// Not the real product.
using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace Microsoft.SharePoint.Administration
{
    [Serializable]
    public class SPWebConfigModification
    {
        public enum SPWebConfigModificationType
        {
            EnsureChildNode,
            EnsureAttribute,
            EnsureSection
        }

        public string Name { get; set; }

        public string Owner { get; set; }

        public string Path { get; set; }

        public uint Sequence { get; set; }

        public SPWebConfigModificationType Type { get; set; }

        public string Value { get; set; }

        internal SPWebConfigModification Copy()
        {
            return (SPWebConfigModification)MemberwiseClone();
        }

        public override bool Equals(object obj)
        {
            SPWebConfigModification other = obj as SPWebConfigModification;
            return other != null && other.Name == Name && other.Owner == Owner && other.Path == Path && other.Sequence == Sequence && other.Type == Type && other.Value == Value;
        }

        public override int GetHashCode()
        {
            return (Path + "/" + Name).GetHashCode();
        }
    }

    public enum SPUrlZone
    {
        Default = 0,
        Intranet = 1,
        Internet = 2,
        Custom = 3,
        Extranet = 4
    }

    /// <summary>The IIS web site of a zone: the host's web root, with claims authentication and, where its web.config
    /// has a membership provider, forms sign-in through that provider.</summary>
    public class SPIisSettings
    {
        internal SPIisSettings(DirectoryInfo path)
        {
            Path = path;
        }

        public DirectoryInfo Path { get; private set; }

        public bool UseClaimsAuthentication
        {
            get { return true; }
        }

        public bool UseFormsClaimsAuthenticationProvider
        {
            get { return FormsClaimsAuthenticationProvider != null; }
        }

        public SPFormsAuthenticationProvider FormsClaimsAuthenticationProvider
        {
            get
            {
                System.Web.Configuration.MembershipSection membership = System.Web.Configuration.WebConfigurationManager.GetWebApplicationSection("system.web/membership") as System.Web.Configuration.MembershipSection;
                System.Web.Configuration.RoleManagerSection roles = System.Web.Configuration.WebConfigurationManager.GetWebApplicationSection("system.web/roleManager") as System.Web.Configuration.RoleManagerSection;
                return membership == null || membership.Providers.Count == 0 ? null : new SPFormsAuthenticationProvider(membership.DefaultProvider, roles != null && roles.Enabled ? roles.DefaultProvider : null);
            }
        }

        /// <summary>The zone's custom sign-in page: none set, so SharePoint's /_forms/default.aspx.</summary>
        public Uri ClaimsAuthenticationRedirectionUrl
        {
            get { return null; }
        }
    }

    public class SPFormsAuthenticationProvider
    {
        internal SPFormsAuthenticationProvider(string membershipProvider, string roleProvider)
        {
            MembershipProvider = membershipProvider;
            RoleProvider = roleProvider;
        }

        public string MembershipProvider { get; private set; }

        public string RoleProvider { get; private set; }

        /// <summary>The provider's sign-in page: SharePoint's default.</summary>
        public string AuthenticationRedirectionUrl
        {
            get { return null; }
        }
    }

    public class SPAlternateUrl
    {
        internal SPAlternateUrl(Uri uri, SPUrlZone zone)
        {
            Uri = uri;
            UrlZone = zone;
        }

        public Uri Uri { get; private set; }

        public SPUrlZone UrlZone { get; private set; }

        /// <summary>The URL of the current request.</summary>
        public static Uri ContextUri
        {
            get { return System.Web.HttpContext.Current == null ? null : System.Web.HttpContext.Current.Request.Url; }
        }
    }

    /// <summary>The web application's application pool: it runs as the host's process account.</summary>
    public class SPApplicationPool
    {
        internal SPApplicationPool()
        {
        }

        public SPManagedAccount ManagedAccount
        {
            get { return new SPManagedAccount(); }
        }
    }

    public class SPManagedAccount
    {
        internal SPManagedAccount()
        {
        }

        public string Username
        {
            get { return Environment.UserDomainName + "\\" + Environment.UserName; }
        }
    }

    /// <summary>
    /// SharePoint's web.config job: removes the nodes of the modifications it applied before, then adds the child
    /// nodes of the current ones (the web application's and the content service's, for every web application), in their sequence.
    /// </summary>
    internal class SPWebConfigJobDefinition : SPJobDefinition
    {
        private readonly SPWebApplication webApplication;

        public SPWebConfigJobDefinition(SPWebApplication webApplication)
        {
            this.webApplication = webApplication;
        }

        public override void Execute(Guid targetInstanceId)
        {
            lock (FarmData.Current.SyncRoot)
            {
                WebApplicationData data = webApplication.Data;
                foreach (SPIisSettings settings in webApplication.IisSettings.Values)
                {
                    string path = System.IO.Path.Combine(settings.Path.FullName, "web.config");
                    XmlDocument document = new XmlDocument { PreserveWhitespace = true };
                    document.Load(path);
                    foreach (SPWebConfigModification modification in data.AppliedWebConfigModifications)
                    {
                        XmlNode node = document.SelectSingleNode(modification.Path + "/" + modification.Name);
                        if (node != null)
                        {
                            node.ParentNode.RemoveChild(node);
                        }
                    }

                    foreach (SPWebConfigModification modification in data.WebConfigModifications.Concat(FarmData.Current.ContentServiceWebConfigModifications).OrderBy(m => m.Sequence))
                    {
                        XmlNode parent = document.SelectSingleNode(modification.Path);
                        if (parent != null && parent.SelectSingleNode(modification.Name) == null)
                        {
                            XmlDocumentFragment fragment = document.CreateDocumentFragment();
                            fragment.InnerXml = modification.Value;
                            parent.AppendChild(fragment);
                        }
                    }

                    document.Save(path);
                }

                data.AppliedWebConfigModifications = data.WebConfigModifications.Concat(FarmData.Current.ContentServiceWebConfigModifications).Select(m => m.Copy()).ToList();
            }
        }
    }
}
