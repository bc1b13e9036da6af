/*
 * Backs a SharePoint settings page for the user catalog. Page_Load restores the stored Settings on
 * every request, and on first display only it fills the theme, color, search, grouping, source and
 * license controls from them. On postback, ValidateCredentials and
 * WebAppLocalValidator_ServerValidate act as server validators, and ValidateCredentials reports
 * failure through a flag that cmdSave_Click checks. cmdSave_Click copies the controls back into
 * the shared settings field, resolves AD containers and tests the LDAP filter under the app pool
 * identity, applies license key changes and saves. The messageShown field carries SaveLicenseKeys'
 * result back to cmdSave_Click. A client callback registered in Page_Load returns the HTML that
 * GetPreview builds from the posted color and theme choices.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using System.Xml.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WebControls;

using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Drawing;
using System.Globalization;
using HarePoint.Licensing;


namespace HarePoint.UserCatalog.Layouts.HarepointUserCatalog
{
    public partial class SettingsPage : LayoutsPageBase, System.Web.UI.ICallbackEventHandler
    {
        /// <summary>
        /// Restored fresh from storage in every Page_Load, so handlers later in the same request
        /// read and change this instance; it is persisted only when cmdSave_Click calls
        /// SaveSettings.
        /// </summary>
        Settings settings;
        /// <summary>
        /// Set by ValidateCredentials when the admin login check fails; cmdSave_Click returns at
        /// once when it is true, so nothing is saved in that request.
        /// </summary>
        bool validationFailed = false;
        /// <summary>
        /// Set by SaveLicenseKeys when any license change message was produced, telling
        /// cmdSave_Click to refresh the license labels after saving.
        /// </summary>
        bool messageShown = false;

        /// <summary>
        /// Validates the optional admin account: an empty login is accepted, otherwise a UserAdmin
        /// built from either the stored or the typed credentials must both reach Active Directory
        /// and authenticate.
        /// </summary>
        protected void ValidateCredentials(object sender, ServerValidateEventArgs args)
        {
            CustomValidator sourceValidator = sender as CustomValidator;

            // No admin name means no separate account is configured, so there is nothing to check.
            if (String.IsNullOrEmpty(txtAdminName.Text))
            {
                args.IsValid = true;
                return;
            }

            UserAdmin userAdmin = null;
            // Page_Load writes this literal into the password box when credentials are already
            // stored, so a match means the password was not retyped and the stored login and
            // password are tested instead.
            if (txtAdminPassword.Text == "AC0B0D26")
            {
                userAdmin = new UserAdmin(settings.AdminCredentials.Login, settings.AdminCredentials.Password);
                Credentials cr = new Credentials(settings.AdminCredentials.Login, settings.AdminCredentials.Password);
            }
            else
            {
                userAdmin = new UserAdmin(txtAdminName.Text, txtAdminPassword.Text);
                Credentials cr = new Credentials(txtAdminName.Text, txtAdminPassword.Text);
            }

            // Either check failing rejects the input, and the message goes onto the validator that
            // raised the event.
            if (!userAdmin.HasAccessToActiveDirectory() || !userAdmin.IsAuthenticated())
            {
                sourceValidator.Text = "Invalid username or password.";
                // Read by cmdSave_Click, which would otherwise still persist the rejected
                // credentials.
                validationFailed = true;
                args.IsValid = false;
                return;
            }
            args.IsValid = true;

        }

        /// <summary>
        /// Runs on first display, on postbacks and on client callbacks; settings is restored each
        /// time, but controls are filled from it only when not a postback, so posted values are
        /// kept.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            ClientScriptManager cm = Page.ClientScript;
            // Builds the client script call that posts "arg" back to this page and hands the
            // server reply to a client function named ReceiveServerData; that reply is
            // GetCallbackResult's preview HTML.
            string cbReference = cm.GetCallbackEventReference(this, "arg", "ReceiveServerData", "");
            // Wraps the call in a CallServer(arg, context) JavaScript function that page script
            // can invoke.
            string callbackFunction = "function CallServer(arg, context) {" + cbReference + "; }";
            cm.RegisterClientScriptBlock(this.GetType(), "CallServer", callbackFunction, true);

            settings = new Settings();
            settings.RestoreSettings();


            if (!IsPostBack)
            {
                SPSite site = SPContext.Current.Site;
                SPWeb web = site.RootWeb;

                // The theme applied to the root web, if any, is opened so that it can be
                // preselected below.
                string themeUrl = ThmxTheme.GetThemeUrlForWeb(web);
                ThmxTheme sptheme = null;

                if (!String.IsNullOrEmpty(themeUrl))
                {
                    sptheme = ThmxTheme.Open(site, themeUrl);
                }


                ReadOnlyCollection<ThmxTheme> themes = ThmxTheme.GetManagedThemes(site);

                string lightColor;
                string greyColor;

                // The empty value marks "no catalog theme"; GetPreview skips theme colors when
                // this item is selected.
                ListItem li = new ListItem("Default", "");
                li.Selected = true;
                li.Attributes.Add("groupcolor", "");
                li.Attributes.Add("rowcolor", "");
                drdTheme.Items.Add(li);
                foreach (ThmxTheme theme in themes)
                {
                    
                    // Reset for each theme because SetColor only fills strings that are still
                    // empty.
                    lightColor = "";
                    greyColor = "";

                    SetColor(ref greyColor, ref lightColor, theme);

                    // The value is the theme URL, which GetPreview later opens and cmdSave_Click
                    // stores as settings.Theme; the groupcolor and rowcolor attributes carry the
                    // colors SetColor derived from the theme.
                    li = new ListItem(theme.Name, theme.ServerRelativeUrl);
                    li.Attributes.Add("groupcolor", greyColor);
                    li.Attributes.Add("rowcolor", lightColor);

                    drdTheme.Items.Add(li);
                }

                // Selection order: Default first, then the root web's applied theme matched by
                // name, and finally a theme saved in settings matched by URL, which wins when
                // present.
                if (sptheme != null)
                {
                    li = drdTheme.Items.FindByText(sptheme.Name);
                    if (li != null)
                    {
                        drdTheme.ClearSelection();
                        li.Selected = true;
                    }
                }

                if (!String.IsNullOrEmpty(settings.Theme))
                {
                    // The selection is cleared before the lookup, so a saved URL that matches no
                    // option leaves no item selected.
                    drdTheme.ClearSelection();
                    li = drdTheme.Items.FindByValue(settings.Theme);
                    if (li != null)
                    {
                        li.Selected = true;
                    }
                }


                // Each list button is wired to open that list's default view, and a missing list
                // disables its button; all three failures write the same label, so only the last
                // missing list's message remains.
                SPList lstLayout = web.Lists.TryGetList("UserCatalog User Properties Layout");
                if (lstLayout == null)
                {
                    cmdEditLayoutList.Enabled = false;
                    lblPropError.Text = "Property layout list does not exist, please reinstall HarePoint User Catalog.";
                }
                else
                {
                    cmdEditLayoutList.OnClientClick = String.Format("return viewLayoutList('{0}')", lstLayout.DefaultViewUrl);
                }

                SPList lst = web.Lists.TryGetList("Harepoint User Catalog Property List");
                if (lst == null)
                {
                    cmdEditProperties.Enabled = false;
                    lblPropError.Text = "Property list does not exist, please reinstall HarePoint User Catalog.";
                }
                else
                {

                    cmdEditProperties.OnClientClick = String.Format("return viewPropertyList('{0}')", lst.DefaultViewUrl);
                }

                SPList lst2 = web.Lists.TryGetList("Harepoint User Catalog Search Property List");
                if (lst2 == null)
                {
                    btnSearchProperties.Enabled = false;
                    lblPropError.Text = "Property list does not exist, please reinstall HarePoint User Catalog.";
                }
                else
                {

                    btnSearchProperties.OnClientClick = String.Format("return viewSearchPropertyList('{0}')", lst2.DefaultViewUrl);
                }

                // Any value other than Include shows the exclude option.
                if (settings.UserFilterType == UserFilterType.Include)
                {
                    radioIncludeFilter.Checked = true;
                }
                else
                {
                    radioExcludeFilter.Checked = true;
                }
                
                usersEditor.CommaSeparatedAccounts = settings.UserFilter;


                DisplayLicenseInfo();

                txtLDAPFilter.Text = settings.LDAPFilter;
                // Enum values not named here leave all three search radios unchecked.
                switch (settings.UserCatalogSearchType)
                {
                    case SearchType.DispayNameStartWithValue:
                        {
                            rdbBeginning.Checked = true;
                        } break;

                    case SearchType.DispayNameEndWithValue:
                        {
                            rdbEnd.Checked = true;
                        } break;

                    case SearchType.DisplayNameContainsValue:
                        {
                            rdbContains.Checked = true;
                        } break;
                }



                // Dropdown positions 0, 1 and 2 map to Site, OrganizationUnit and Alphabetical;
                // SaveGrouping uses the same mapping in reverse, so reordering the dropdown items
                // breaks both.
                switch (settings.GroupingSettings.DefaultGroup)
                {
                    case UserCatalogViewType.Site:
                        {
                            drpDefaultGrouping.SelectedIndex = 0;
                        } break;

                    case UserCatalogViewType.OrganizationUnit:
                        {
                            drpDefaultGrouping.SelectedIndex = 1;
                        } break;

                    case UserCatalogViewType.Alphabetical:
                        {
                            drpDefaultGrouping.SelectedIndex = 2;
                        } break;
                }

                chkGroupingChange.Checked = settings.GroupingSettings.AllowChangeGrouping;

                
                switch (settings.UserListSourceType)
                {
                    case UserListSource.Site: { radioInclideSite.Checked = true; } break;
                    case UserListSource.Containers: { radioIcludeContainers.Checked = true; } break;
                    case UserListSource.Both: { radioInclideBoth.Checked = true; } break;
                }

                // Stored containers are shown joined by "; ", which the split in cmdSave_Click
                // accepts back.
                txtContainers.Text = string.Join("; ", settings.UserListADContainers.ToArray());

                // Runs the local app pool check now, so the container and organization unit
                // options are already disabled on first display and not only after a postback.
                WebAppLocalValidator.Validate();

                if (Settings.IsOnlineStatusFeatureActivate())
                {
                    btnActivateFeature.Text = "Deactivate";
                }
                else
                {
                    btnActivateFeature.Text = "Activate";
                }

                txtMaxPhotoHeight.Text = settings.PhotoHeight.ToString();

                if (!(Credentials.IsNullOrEmpty(settings.AdminCredentials)))
                {
                    txtAdminName.Text = settings.AdminCredentials.Login;
                    // Only the value attribute is set, so the password box renders the marker
                    // literal without revealing the stored password; ValidateCredentials and
                    // cmdSave_Click recognise it on postback.
                    txtAdminPassword.Attributes.Add("value", "AC0B0D26");
                }

                // One "Default" item with value "0" is added to all three color lists; GetPreview
                // treats "0" as no explicit color.
                ListItem temp = new ListItem("Default", "0");
                temp.Attributes.Add("rgb", "");
                temp.Selected = true;
                
                lstBackgroundColor.Items.Add(temp);
                lstGRBackgroundColor.Items.Add(temp);
                lstTitleBackgroundColor.Items.Add(temp);

                ListItem li2 = null;

                // Each integer from 28 up to 167 is cast to KnownColor and used as the option
                // value, so the posted value is the enum's number, which Enum.Parse in
                // cmdSave_Click and GetPreview turns back into the color; the rgb attribute holds
                // its hex form.
                for (int i = 28; i < 168; i++)
                {
                    KnownColor knownColor = (KnownColor)i;
                    // SeparateWords turns the enum name into display text, and the invariant
                    // culture keeps the value digits parseable.
                    li2 = new ListItem(knownColor.ToString().SeparateWords(), i.ToString(CultureInfo.InvariantCulture));

                    // Matching the stored color moves the selection off the Default item.
                    if (settings.RowBackGround == knownColor)
                    {
                        lstBackgroundColor.ClearSelection();
                        li2.Selected = true;
                    }

                    li2.Attributes.Add("rgb", knownColor.ToHexRgbString());

                    lstBackgroundColor.Items.Add(li2);
                }

                for (int i = 28; i < 168; i++)
                {
                    KnownColor knownColor = (KnownColor)i;
                    li2 = new ListItem(knownColor.ToString().SeparateWords(), i.ToString(CultureInfo.InvariantCulture));
                    if (settings.GroupRowBackGround == knownColor)
                    {
                        lstGRBackgroundColor.ClearSelection();
                        li2.Selected = true;
                    }

                    li2.Attributes.Add("rgb", knownColor.ToHexRgbString());

                    lstGRBackgroundColor.Items.Add(li2);
                }

                for (int i = 28; i < 168; i++)
                {
                    KnownColor knownColor = (KnownColor)i;
                    li2 = new ListItem(knownColor.ToString().SeparateWords(), i.ToString(CultureInfo.InvariantCulture));
                    if (settings.TitleRowBackGround == knownColor)
                    {
                        lstTitleBackgroundColor.ClearSelection();
                        li2.Selected = true;
                    }

                    li2.Attributes.Add("rgb", knownColor.ToHexRgbString());

                    lstTitleBackgroundColor.Items.Add(li2);
                }

                chkDispalyUPStub.Checked = settings.ShowUPStub;
                chkDebugMode.Checked = settings.DebugMode;

                cmdSave.Focus();
            }
        }

        /// <summary>
        /// Copies the posted controls into settings, resolves AD containers, checks the LDAP
        /// filter, applies license key changes and saves; it does nothing when ValidateCredentials
        /// failed in this request.
        /// </summary>
        protected void cmdSave_Click(object sender, EventArgs args)
        {
            if (validationFailed) return;

            // Any password other than the marker literal is taken as newly typed and stored with
            // the name, and the box is reset to show the marker again.
            if (txtAdminPassword.Text != "AC0B0D26")
            {
                settings.AdminCredentials = new Credentials(txtAdminName.Text, txtAdminPassword.Text);
                txtAdminPassword.Attributes.Remove("value");
                txtAdminPassword.Attributes.Add("value", "AC0B0D26");
            }

            // Without stored credentials no marker should remain in the box.
            if (Credentials.IsNullOrEmpty(settings.AdminCredentials))
            {
                txtAdminPassword.Attributes.Remove("value");
            }

            // The three checks are independent; if none is checked, the previously restored search
            // type is kept.
            if (rdbBeginning.Checked)
            {
                settings.UserCatalogSearchType = SearchType.DispayNameStartWithValue;
            }

            if (rdbEnd.Checked)
            {
                settings.UserCatalogSearchType = SearchType.DispayNameEndWithValue;
            }

            if (rdbContains.Checked)
            {
                settings.UserCatalogSearchType = SearchType.DisplayNameContainsValue;
            }

            if (radioExcludeFilter.Checked)
            {
                settings.UserFilterType = UserFilterType.Exclude;
            }
            else
            {
                settings.UserFilterType = UserFilterType.Include;
            }

            settings.UserFilter = usersEditor.CommaSeparatedAccounts;

            // Same pattern: with none checked, the restored source type stays unchanged.
            if (radioInclideSite.Checked) { settings.UserListSourceType = UserListSource.Site; }
            if (radioIcludeContainers.Checked) { settings.UserListSourceType = UserListSource.Containers; }
            if (radioInclideBoth.Checked) { settings.UserListSourceType = UserListSource.Both; }

            // Convert.ToInt32 throws on empty or non-numeric text and on values outside the Int32
            // range, and nothing here catches it.
            settings.PhotoHeight = Convert.ToInt32(txtMaxPhotoHeight.Text);
            settings.ShowUPStub = chkDispalyUPStub.Checked;
            settings.DebugMode = chkDebugMode.Checked;

            settings.Theme = drdTheme.SelectedItem.Value;

            settings.LDAPFilter = txtLDAPFilter.Text;

            // Option values are numeric strings, so Enum.Parse reads them as numbers; "0" from the
            // Default item gives KnownColor value 0.
            settings.GroupRowBackGround = (KnownColor)Enum.Parse(typeof(KnownColor), lstGRBackgroundColor.SelectedItem.Value);
            settings.RowBackGround = (KnownColor)Enum.Parse(typeof(KnownColor), lstBackgroundColor.SelectedItem.Value);
            settings.TitleRowBackGround = (KnownColor)Enum.Parse(typeof(KnownColor), lstTitleBackgroundColor.SelectedItem.Value);

            settings.EnableForce();

            // Containers may be separated by newlines, tabs, semicolons or commas, and empty
            // pieces are dropped; both resolved lists are then rebuilt from scratch, so removed
            // entries disappear from settings.
            List<String> containerCollection = new List<String>(txtContainers.Text.Split(new char[] { '\n', '\t', '\r', ';', ',' }, StringSplitOptions.RemoveEmptyEntries));
            
            List<String> inValidCN = new List<String>();

            settings.UserListADContainers = new List<string>();
            settings.UserListADDNContainers = new List<string>();

            // The directory lookups run as the application pool identity rather than the signed-in
            // user, and the LDAP filter test below shares this scope.
            using (System.IDisposable impersonationContext = HostingEnvironment.Impersonate())
            {
                for (int i = 0; i < containerCollection.Count; i++)
                {
                    // Entries already accepted are skipped, so a repeated container is stored
                    // once; the check uses the entry before it is trimmed.
                    if (!settings.UserListADContainers.Contains(containerCollection[i]))
                    {
                        containerCollection[i] = containerCollection[i].Trim();
                        IntPtr hDS = IntPtr.Zero;
                        string domain = "";

                        // A slash after the first character marks a canonical name such as
                        // "example.com/Users"; the text before the first slash, "example.com", is
                        // the domain to bind to.
                        int x = containerCollection[i].IndexOf('/');
                        domain = "";

                        if (x > 0)
                        {
                            domain = containerCollection[i].Substring(0, x);
                            Wrappers.DsBind(domain, domain, out hDS);

                            // Asks the directory to translate the canonical name into the FQDN
                            // 1779 distinguished name format, with trust referral allowed; only
                            // the first result item is read because one name is passed.
                            Wrappers.DS_NAME_RESULT_ITEM[] result = Wrappers.HandleDsCrackNames(hDS, Wrappers.DS_NAME_FLAGS.DS_NAME_FLAG_TRUST_REFERRAL, Wrappers.DS_NAME_FORMAT.DS_CANONICAL_NAME, Wrappers.DS_NAME_FORMAT.DS_FQDN_1779_NAME, new string[] { containerCollection[i] });
                            string DN = "";

                            if (result[0].status == Wrappers.DS_NAME_ERROR.DS_NAME_NO_ERROR)
                            {
                                DN = result[0].pName;
                                settings.UserListADContainers.Add(containerCollection[i]);
                                // The display form and the lowercased DN are added together, which
                                // keeps the two lists index-aligned.
                                settings.UserListADDNContainers.Add(DN.ToLowerInvariant());
                            }
                            else
                            {
                                inValidCN.Add(containerCollection[i]);
                            }

                            // The handle from DsBind is released whether the name resolved or not.
                            Wrappers.DsUnBind(ref hDS);
                        }
                        else
                        {
                            // Without a slash, the entry must be a DNS host name naming a whole
                            // domain, and its DN is built from its labels.
                            domain = containerCollection[i];
                            if (Uri.CheckHostName(domain) == UriHostNameType.Dns)
                            {
                                string[] words = domain.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                                settings.UserListADContainers.Add(domain);

                                // Example: "corp.example.com" splits into three labels, joins as
                                // "corp,DC=example,DC=com", gets "DC=" in front and is stored as
                                // "dc=corp,dc=example,dc=com".
                                string temp = string.Join(",DC=", words);
                                temp = "DC=" + temp;
                                settings.UserListADDNContainers.Add(temp.ToLowerInvariant());
                            }
                            else
                            {
                                inValidCN.Add(domain);
                            }
                        }
                    }
                }

                // Tests the LDAP filter by running one search against a global catalog of the
                // current forest; any exception, whether from a malformed filter or from locating
                // the catalog, clears the saved filter and shows an error.
                try
                {
                    Forest currentForest = Forest.GetCurrentForest();
                    GlobalCatalog gc = currentForest.FindGlobalCatalog();

                    DirectorySearcher ds = gc.GetDirectorySearcher();
                    ds.CacheResults = true;
                    // The typed filter is appended inside an AND with the person criteria, and the
                    // userAccountControl bitwise match on 2 excludes disabled accounts; the typed
                    // text must be one or more complete parenthesised terms for the whole filter
                    // to parse.
                    ds.Filter = String.Format("(&(objectClass=user)(objectCategory=person)(!(userAccountControl:1.2.840.113556.1.4.803:=2)){0})", txtLDAPFilter.Text);

                    ds.PropertiesToLoad.Add("distinguishedName");

                    // Only success matters here; the result itself is not used.
                    SearchResult entry = ds.FindOne();

                    lblLDAPFilterError.Text = "";
                }
                catch (Exception)
                {
                    settings.LDAPFilter = "";
                    // The filter text is HTML-encoded because the label renders it as markup.
                    lblLDAPFilterError.Text = string.Format("Filter {0} is incorrect.", SPHttpUtility.HtmlEncode(txtLDAPFilter.Text));
                } 
            }

            // Invalid entries are reported in one label with singular or plural wording; they were
            // left out of settings, while valid ones are still saved.
            if (inValidCN.Count > 0)
            {
                if (inValidCN.Count == 1)
                {
                    lblCNError.Text = "Canonical name " + SPHttpUtility.HtmlEncode(inValidCN[0]) + " is invalid.";
                }
                else
                {
                    lblCNError.Text = "Canonical name " + SPHttpUtility.HtmlEncode(String.Join(", ", inValidCN.ToArray())) + " are invalid.";
                }
            }
            else
            {
                lblCNError.Text = "";
            }

            // License keys and grouping are applied to settings before the single SaveSettings
            // call persists everything.
            SaveLicenseKeys();
            SaveGrouping();

            settings.SaveSettings();


            // Refreshes the license labels when SaveLicenseKeys reported changes, since Page_Load
            // fills them only on first display.
            if (messageShown)
            {
                DisplayLicenseInfo();
            }
        }

        /// <summary>
        /// Maps dropdown positions back to grouping types in the same order Page_Load uses; any
        /// other index keeps the previous default.
        /// </summary>
        private void SaveGrouping()
        {
            if (drpDefaultGrouping.SelectedIndex == 0)
            {
                settings.GroupingSettings.DefaultGroup = UserCatalogViewType.Site;
            }

            if (drpDefaultGrouping.SelectedIndex == 1)
            {
                settings.GroupingSettings.DefaultGroup = UserCatalogViewType.OrganizationUnit;
            }

            if (drpDefaultGrouping.SelectedIndex == 2)
            {
                settings.GroupingSettings.DefaultGroup = UserCatalogViewType.Alphabetical;
            }

            settings.GroupingSettings.AllowChangeGrouping = chkGroupingChange.Checked;
        }

        /// <summary>
        /// Fills the license labels from the license state; states not listed here leave them
        /// unchanged.
        /// </summary>
        private void DisplayLicenseInfo()
        {
            switch (settings.LicenseInfo.State)
            {
                case State.Trial:
                    {
                        // Example: 1 day left reads "1 day left", and 5 reads "5 days left".
                        lblTrial.Text = string.Format("Trial mode: {0} day{1} left.", settings.LicenseInfo.TrialDaysLeft, settings.LicenseInfo.TrialDaysLeft == 1 ? "" : "s");
                    } break;
                case State.Expired:
                    {
                        lblTrial.Text = "Trial mode has expired.";
                    } break;
                case State.Licensed:
                    {
                        // Example: a count of 1 gives "1 server was found", and 3 gives "3 servers
                        // were found".
                        lblLicenseStatus.Text = string.Format("{0} server{1} found where the product is installed.", 
                            settings.LicenseInfo.DeployedServersCount, (settings.LicenseInfo.DeployedServersCount > 1) ? "s were" : " was"
                            );
                        this.txtLicenseKeys.Text = string.Join("; ", settings.LicenseInfo.Keys);
                        lblTrial.Text = "";
                    } break;
            }
        }

        /// <summary>
        /// Parses the typed keys and compares them with the stored ones; the new LicenseInfo keeps
        /// the stored installation time and replaces the stored info only when keys were added or
        /// removed.
        /// </summary>
        private void SaveLicenseKeys()
        {
            // Spaces, periods and the usual list separators all split keys, so a key cannot
            // contain any of these characters.
            string[] keysArray = txtLicenseKeys.Text.Split(new char[] { ' ', '\n', '\t', '\r', ';', ',', '.' }, StringSplitOptions.RemoveEmptyEntries);
            LicenseInfo tempLicenseInfo = new LicenseInfo(keysArray, SPContext.Current.Site.Url, settings.LicenseInfo.InstallationTime);
            
            if (tempLicenseInfo.Type == LicenseType.Multiple)
            {
                this.lblLicenseStatus.Text = "You cannot mix keys of different type.";
            }

            List<string> old;
            List<string> added;
            List<string> removed;

            // This comparison against the stored keys yields the added and removed keys reported
            // below.
            LicenseUtils.CompareSets<string>(tempLicenseInfo.Keys, settings.LicenseInfo.Keys, out old, out added, out removed);

            List<string> old2;
            List<string> added2;
            List<string> invalid2;

            // This second comparison, of the keys LicenseInfo kept against the typed pieces,
            // yields a third list that is reported as invalid keys.
            LicenseUtils.CompareSets<string>(tempLicenseInfo.Keys, keysArray, out old2, out added2, out invalid2);

            List<string> messages = new List<string>();

            foreach (string k in added)
            {
                messages.Add(string.Format("{0} key was added", SPHttpUtility.HtmlEncode(k)));

                // While the license is still in trial, each added key resets the installation time
                // to now.
                if (tempLicenseInfo.State == State.Trial)
                {
                    tempLicenseInfo.InstallationTime = DateTime.Now;
                }
            }

            foreach (string k in removed)
            {
                messages.Add(string.Format("{0} key was removed", SPHttpUtility.HtmlEncode(k)));
            }

            foreach (string k in invalid2)
            {
                messages.Add(string.Format("{0} key is invalid and was not accepted", SPHttpUtility.HtmlEncode(k)));
            }

            // Messages are joined with commas and end with a period only when there is at least
            // one.
            lblChangesOfLicense.Text = string.Join(", ", messages.ToArray()) + ((messages.Count != 0) ? "." : "");

            if (messages.Count != 0)
            {
                messageShown = true;
            }
            
            if (added.Count + removed.Count != 0)
            {
                // Replacing the info also sets its LastCheck to DateTime.MinValue before
                // SaveSettings persists it.
                settings.LicenseInfo = tempLicenseInfo;
                settings.LicenseInfo.LastCheck = DateTime.MinValue;
            }
        }

        /// <summary>
        /// When Helpers.IsAppPoolUserLocal reports true for the stored admin credentials, the
        /// container source options, the container box and the OrganizationUnit grouping item
        /// (index 1, as in SaveGrouping) are disabled and validation fails; otherwise they are
        /// re-enabled.
        /// </summary>
        protected void WebAppLocalValidator_ServerValidate(object source, ServerValidateEventArgs args)
        {
            if (Helpers.IsAppPoolUserLocal(settings.AdminCredentials))
            {
                radioIcludeContainers.Enabled = false;
                radioInclideBoth.Enabled = false;
                drpDefaultGrouping.Items[1].Enabled = false;

                args.IsValid = false;
                txtContainers.Enabled = false;
                return;
            }
            else
            {
                radioIcludeContainers.Enabled = true;
                radioInclideBoth.Enabled = true;
                drpDefaultGrouping.Items[1].Enabled = true;

                args.IsValid = true;
                txtContainers.Enabled = true;
            }
            args.IsValid = true;
        }

        /// <summary>
        /// Toggles a site-collection feature by its fixed id and flips the button label to match;
        /// AllowUnsafeUpdates is raised for the change and set back to its earlier value
        /// afterwards.
        /// </summary>
        protected void ActivateFeature(object sender, EventArgs e)
        {
            SPSite site = SPContext.Current.Site;
            bool flag = site.AllowUnsafeUpdates;
            site.AllowUnsafeUpdates = true;
            Guid onlineStatusFeatureId = new Guid("b2b309a3-294f-476c-b666-181a7b6df632");

            if (Settings.IsOnlineStatusFeatureActivate())
            {
                // Exceptions from removing or adding the feature are swallowed, so the button
                // label changes even when the feature state did not.
                try
                {
                    site.Features.Remove(onlineStatusFeatureId);
                }
                catch
                {
                }

                btnActivateFeature.Text = "Activate";
            }
            else
            {
                try
                {
                    site.Features.Add(onlineStatusFeatureId, true);
                }
                catch
                {
                }

                btnActivateFeature.Text = "Deactivate";
            }
            site.AllowUnsafeUpdates = flag;
            
        }

        /// <summary>
        /// Builds preview HTML from demo user data; colors come first from the chosen color lists,
        /// and any left at Default are filled from the chosen theme by SetColor, while the title
        /// color comes only from its list.
        /// </summary>
        public string GetPreview()
        {            
            List<usercatalogDS.UserDetailsInnerDataTable> sampleData = new List<usercatalogDS.UserDetailsInnerDataTable>();
            List<string> propertiesList = null;
            Dictionary<string, string> DisplayProperties = new Dictionary<string, string>();
            sampleData = Helpers.GetUserDetailsDemo(out propertiesList);
            KnownColor color3;
            KnownColor color2;
            KnownColor color;

            string groupRowBackGroundColor = "";
            string rowbackGroundColor = "";
            string titleColor = "";

            // "0" is the Default item, which leaves the string empty so that SetColor may fill it.
            if (lstGRBackgroundColor.SelectedValue != "0")
            {
                color = (KnownColor)Enum.Parse(typeof(KnownColor), lstGRBackgroundColor.SelectedValue);
                groupRowBackGroundColor = color.ToHexRgbString();
            }

            if (lstBackgroundColor.SelectedValue != "0")
            {
                color2 = (KnownColor)Enum.Parse(typeof(KnownColor), lstBackgroundColor.SelectedValue);
                rowbackGroundColor = color2.ToHexRgbString();
            }

            if (lstTitleBackgroundColor.SelectedValue != "0")
            {
                color3 = (KnownColor)Enum.Parse(typeof(KnownColor), lstTitleBackgroundColor.SelectedValue);
                titleColor = color3.ToHexRgbString();
            }
             

            // An empty theme value is the Default item, in which case only list colors are used
            // and empty strings can reach RenderProperties.
            if (!string.IsNullOrEmpty(drdTheme.SelectedValue))
            {

                ThmxTheme currentTheme = ThmxTheme.Open(SPContext.Current.Site, drdTheme.SelectedValue);
                string webUrl = ThmxTheme.GetThemeUrlForWeb(SPContext.Current.Web);

                ThmxTheme webTheme = null;

                if (!string.IsNullOrEmpty(webUrl))
                {
                    webTheme = ThmxTheme.Open(SPContext.Current.Site, webUrl);
                }

                if (currentTheme != null)
                {
                    if (webTheme == null)
                    {
                        SetColor(ref groupRowBackGroundColor, ref rowbackGroundColor, currentTheme);
                    }
                    else
                    {
                        SetColor(ref groupRowBackGroundColor, ref rowbackGroundColor, currentTheme);
                    }                        
                }
            }

            // DisplayProperties is passed empty.
            string r = Helpers.RenderProperties(sampleData, propertiesList, DisplayProperties, groupRowBackGroundColor, rowbackGroundColor, titleColor).ToString();
                        
            HtmlGenericControl root = (HtmlGenericControl)(object)FindControlRecursive(this.Page, "previewDiv");
            return r;
        }

        /// <summary>
        /// Fills each color only if it is still empty: rows get the theme's LightColor2 default
        /// color, and group rows get entry 1 of AccentColor6's shades, so in GetPreview an explicit
        /// list choice wins over the theme.
        /// </summary>
        private static void SetColor(ref string grouprowcolor, ref string rowcolor, ThmxTheme theme)
        {
            Color color = theme.LightColor2.DefaultColor;
            if (string.IsNullOrEmpty(rowcolor))
            {
                rowcolor = color.ToHexRgbString();
            }

            Color color3 = theme.AccentColor6.Shades[1];
            if (string.IsNullOrEmpty(grouprowcolor))
            {
                grouprowcolor = color3.ToHexRgbString();
            }
        }

        /// <summary>
        /// Depth-first search that starts at root itself and returns the first control with the
        /// given id, or null when none matches.
        /// </summary>
        private Control FindControlRecursive(Control root, string id)
        {
            if (root.ID == id)
            {
                return root;
            }

            foreach (Control control in root.Controls)
            {
                Control foundControl = FindControlRecursive(control, id);
                if (foundControl != null)
                {
                    return foundControl;
                }
            }

            return null;
        }

        /// <summary>
        /// The callback argument is ignored; the response depends only on the posted control state.
        /// </summary>
        public void RaiseCallbackEvent(string eventArgument)
        {
        }

        /// <summary>
        /// Returns the preview HTML to the client function ReceiveServerData registered in
        /// Page_Load.
        /// </summary>
        public string GetCallbackResult()
        {
            return GetPreview();
        }
    }
}
