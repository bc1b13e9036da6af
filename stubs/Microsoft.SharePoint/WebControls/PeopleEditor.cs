// Stand-in for SharePoint's administration controls the parts' pages declare: the people picker (its entity editor
// base and the entities it resolves), the web application selector, the encoded literal and the IE version meta tag.
// Not the real product.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>An entity a picker resolved: a user or a group, its key (login or group name) and its data.</summary>
    public class PickerEntity
    {
        public PickerEntity()
        {
            EntityData = new Hashtable();
        }

        /// <summary>The login of a user, the name of a group.</summary>
        public string Key { get; set; }

        /// <summary>The login of a user, the name of a group.</summary>
        public string Description { get; set; }

        /// <summary>The entity's data: PrincipalType (User, SecurityGroup, DistributionList, SharePointGroup), AccountName, DisplayName, Email, SPUserID, SPGroupID.</summary>
        public Hashtable EntityData { get; set; }
    }

    /// <summary>The base of the pickers: what the user may enter, and the entities entered (the resolved ones).</summary>
    public class EntityEditor : CompositeControl
    {
        public EntityEditor()
        {
            AllowEmpty = true;
            AllowTypeIn = true;
            MultiSelect = true;
            Rows = 1;
        }

        public bool AllowEmpty { get; set; }

        /// <summary>Whether names may be typed; false: the box is read-only.</summary>
        public bool AllowTypeIn { get; set; }

        /// <summary>Whether several entities may be entered; false: the first one is taken.</summary>
        public bool MultiSelect { get; set; }

        public int Rows { get; set; }

        public bool ValidatorEnabled { get; set; }

        /// <summary>The entities entered: a new list each time.</summary>
        public ArrayList Entities
        {
            get { return ResolvedEntities; }
        }

        /// <summary>The resolved entities, PickerEntity objects: a new list each time.</summary>
        public virtual ArrayList ResolvedEntities
        {
            get { return new ArrayList(); }
        }
    }

    /// <summary>
    /// The people picker in its plain (downlevel) form: a text box of names separated by ';'. A name of a user of the web
    /// application's forms membership provider resolves to the user's claims login (i:0#.f|PROVIDER|USER), as does that
    /// claim; Windows logins (DOMAIN\USER; of the directory's domain where the directory has the user, or the group where
    /// the picker takes security groups), other claims, the site's users and groups resolve as they are; other names stay
    /// unresolved.
    /// </summary>
    public class PeopleEditor : EntityEditor
    {
        private TextBox downlevelTextBox;

        public Guid WebApplicationId { get; set; }

        /// <summary>What the picker resolves, comma-separated: User, SecGroup, DL, SPGroup.</summary>
        public string SelectionSet { get; set; }

        /// <summary>The SharePoint group whose members the picker offers.</summary>
        public string SharePointGroup { get; set; }

        /// <summary>
        /// The entities of the accounts entered: a group of the site where the selection set takes SharePoint groups
        /// (SPGroup), else a user, with the site user's name and e-mail where the site knows the login.
        /// </summary>
        public override ArrayList ResolvedEntities
        {
            get
            {
                SPWeb web = SPContext.Current.Web;
                ArrayList entities = new ArrayList();
                foreach (string account in Accounts.Cast<string>())
                {
                    SPGroup group = Takes("SPGroup") ? web.SiteGroups.FirstOrDefault(g => string.Equals(g.Name, account, StringComparison.OrdinalIgnoreCase)) : null;
                    PickerEntity entity = new PickerEntity { Key = account, Description = account };
                    if (group != null)
                    {
                        entity.Key = entity.Description = group.Name;
                        entity.EntityData["PrincipalType"] = "SharePointGroup";
                        entity.EntityData["DisplayName"] = group.Name;
                        entity.EntityData["SPGroupID"] = group.ID.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        SPUser user = web.SiteUsers.FirstOrDefault(u => string.Equals(u.LoginName, account, StringComparison.OrdinalIgnoreCase));
                        entity.EntityData["PrincipalType"] = "User";
                        entity.EntityData["AccountName"] = account;
                        entity.EntityData["DisplayName"] = user == null || string.IsNullOrEmpty(user.Name) ? account : user.Name;
                        if (user != null)
                        {
                            entity.EntityData["Email"] = user.Email;
                            entity.EntityData["SPUserID"] = user.ID.ToString(CultureInfo.InvariantCulture);
                        }
                    }

                    entities.Add(entity);
                }

                return entities;
            }
        }

        /// <summary>
        /// The logins of the resolved entities: users of the forms provider (by name or forms claim), Windows logins (and
        /// claims) of the directory's domain that the directory has (users, and groups where the picker takes SecGroup),
        /// other claims and Windows logins, the site's users and, where the picker takes them, its groups. A name that
        /// resolves to none of these is left out.
        /// </summary>
        public ArrayList Accounts
        {
            get
            {
                EnsureChildControls();
                SPWeb web = SPContext.Current.Web;
                SPFormsAuthenticationProvider forms = SPContext.Current.Site.WebApplication.GetIisSettingsWithFallback(SPUrlZone.Default).FormsClaimsAuthenticationProvider;
                MembershipProvider provider = forms == null ? null : Membership.Providers[forms.MembershipProvider];
                return new ArrayList(downlevelTextBox.Text.Split(';').Select(n => n.Trim()).Where(n => n.Length > 0)
                    .Select(n => provider != null && !n.Contains("|") && provider.GetUser(n, false) != null ? "i:0#.f|" + forms.MembershipProvider.ToLowerInvariant() + "|" + provider.GetUser(n, false).UserName : n)
                    .Where(n => n.StartsWith("i:0#.f|") ? OfProvider(n, forms, provider)
                        : n.Contains("\\") ? OfDirectory(n, Takes("SecGroup"))
                        : n.Contains("|") || web.SiteUsers.Any(u => string.Equals(u.LoginName, n, StringComparison.OrdinalIgnoreCase))
                            || (Takes("SPGroup") && web.SiteGroups.Any(g => string.Equals(g.Name, n, StringComparison.OrdinalIgnoreCase))))
                    .Take(MultiSelect ? int.MaxValue : 1)
                    .ToList());
            }
        }

        /// <summary>Whether a forms claim (i:0#.f|PROVIDER|USER) resolves: one of the web application's provider that has the user.</summary>
        private static bool OfProvider(string claim, SPFormsAuthenticationProvider forms, MembershipProvider provider)
        {
            string[] parts = claim.Split('|');
            return provider != null && parts.Length == 3 && string.Equals(parts[1], forms.MembershipProvider, StringComparison.OrdinalIgnoreCase) && provider.GetUser(parts[2], false) != null;
        }

        /// <summary>Whether a Windows login (or claim) resolves: one of the directory's domain if the directory has the user (or, <paramref name="orGroup"/>, group), any other.</summary>
        private static bool OfDirectory(string login, bool orGroup)
        {
            bool ofDomain;
            return SiteData.DirectoryUser(login, out ofDomain, orGroup) != null || !ofDomain;
        }

        /// <summary>Whether the selection set takes the entities of a kind (User, SecGroup, DL, SPGroup).</summary>
        private bool Takes(string kind)
        {
            return (SelectionSet ?? string.Empty).Split(',').Any(s => string.Equals(s.Trim(), kind, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The resolved entities' logins, separated by commas; setting it shows those entities.</summary>
        public string CommaSeparatedAccounts
        {
            get
            {
                return string.Join(",", Accounts.Cast<string>().ToArray());
            }

            set
            {
                EnsureChildControls();
                downlevelTextBox.Text = string.Join("; ", (value ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        protected override void CreateChildControls()
        {
            downlevelTextBox = new TextBox { ID = "downlevelTextBox", ReadOnly = !AllowTypeIn };
            Controls.Add(downlevelTextBox);
        }
    }

    /// <summary>Central Administration's web application selector: the farm's one web application, selected on each load.</summary>
    public class WebApplicationSelector : WebControl
    {
        public event EventHandler ContextChange;

        public string CurrentId
        {
            get { return SPWebService.ContentService.WebApplications.First().Id.ToString(); }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (ContextChange != null)
            {
                ContextChange(this, EventArgs.Empty);
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write(HttpUtility.HtmlEncode(SPWebService.ContentService.WebApplications.First().DisplayName));
        }
    }

    /// <summary>A literal whose text is HTML-encoded.</summary>
    public class EncodedLiteral : WebControl
    {
        public string Text { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write(HttpUtility.HtmlEncode(Text));
        }
    }

    /// <summary>The X-UA-Compatible meta tag of SharePoint's master pages.</summary>
    public class IEVersionMetaTag : Control
    {
        public string VersionName { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<meta http-equiv=\"X-UA-Compatible\" content=\"{0}\" />", HttpUtility.HtmlAttributeEncode(VersionName ?? "IE=10"));
        }
    }
}
