// Stand-in for SharePoint's administration controls the parts' pages declare: the people picker, the web
// application selector, the encoded literal and the IE version meta tag. Not the real product.
using System;
using System.Collections;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>
    /// The people picker in its plain (downlevel) form: a text box of names separated by ';'. A name of a user of the web
    /// application's forms membership provider resolves to the user's claims login (i:0#.f|PROVIDER|USER); other names
    /// are taken as they are (Windows logins).
    /// </summary>
    public class PeopleEditor : CompositeControl
    {
        private TextBox downlevelTextBox;

        public Guid WebApplicationId { get; set; }

        /// <summary>The logins of the resolved entities.</summary>
        public ArrayList Accounts
        {
            get
            {
                EnsureChildControls();
                SPFormsAuthenticationProvider forms = SPContext.Current.Site.WebApplication.GetIisSettingsWithFallback(SPUrlZone.Default).FormsClaimsAuthenticationProvider;
                MembershipProvider provider = forms == null ? null : Membership.Providers[forms.MembershipProvider];
                return new ArrayList(downlevelTextBox.Text.Split(';').Select(n => n.Trim()).Where(n => n.Length > 0)
                    .Select(n => provider != null && !n.Contains("|") && provider.GetUser(n, false) != null ? "i:0#.f|" + forms.MembershipProvider.ToLowerInvariant() + "|" + provider.GetUser(n, false).UserName : n)
                    .ToList());
            }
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
            downlevelTextBox = new TextBox { ID = "downlevelTextBox" };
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
