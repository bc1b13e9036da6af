using System.Linq;
using HarePoint.SelfService.PropertyValueTypes;
using Microsoft.SharePoint;
using SPHost;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// Part 010: Active Directory Self Service's site feature and its lists' receivers, through the host, against the
    /// directory that stubs/ad/start runs.
    /// </summary>
    public class SelfServiceTests
    {
        private const string Feature = "HarePoint.SelfService_SelfService";
        private const string TabForm = "/Lists/HarePointActiveDirectorySelfServiceTabList/NewForm.aspx";
        private const string Lookup = "ctl00$PlaceHolderMain$Fields$HarePointActiveDirectorySelfServiceLookupProperties$";
        private const string Settings = "/_layouts/HarePointSelfService/SettingsPage.aspx";
        private const string Main = "ctl00$PlaceHolderMain$";

        [Fact]
        public void TheSiteFeatureCreatesTheListsWithTheirReceiversAndTheLogJobAndCanRemoveThem()
        {
            Host host = Activated();

            Assert.Equal("Available Property:0:0,Log:0:3,Property:29:5,Tab:4:5", host.Run(Lists));
            Assert.Equal("General=First name; Initials; Last name; Display name; Description; Office; Telephone; E-mail; Web page; Photo", host.Run(Tabs).Split('|')[0]);
            Assert.Equal("HarePoint Active Directory Self Service Log Service", host.Run(LogJob));

            host.Execute("property", "set", "harepoint_installer_removedata_HSS", "remove");
            host.Execute("stsadm", "-o", "deactivatefeature", "-name", Feature, "-url", "http://localhost/");
            Assert.Equal("Available Property:0:0", host.Run(Lists));
        }

        [Fact]
        public void ANewTabKeepsItsPropertiesAsTextTheListsKeepTheirColumnsAndTheFormShowsAPropertyOnTwoTabs()
        {
            string part;
            Host host = Form(out part);

            string form = host.Execute("get", TabForm);
            Assert.Contains(">Mobile<", form);
            host.Execute("post", TabForm, Lookup + "available=" + host.Run(MobileId), Lookup + "add=Add");
            host.Execute("post", TabForm, "ctl00$PlaceHolderMain$Fields$Title$Text=Phones", "ctl00$PlaceHolderMain$Save=Save");

            Assert.EndsWith("|Phones=Mobile", host.Run(Tabs));
            Assert.Contains("cannot be added, changed or deleted", host.Run(AddAColumn));

            // Mobile, with its other values, is on a default tab and on Phones.
            host.Execute("user", "CONTOSO\\carol");
            Assert.StartsWith("200", host.Execute("get", "/default.aspx"));
        }

        [Fact]
        public void TheSettingsPageRefusesWrongCredentialsAndAMistypedKeyAndSavesTheRest()
        {
            Host host = Administered();

            Assert.Contains("Invalid username or password.", host.Execute("post", Settings, Main + "txtAdminName=CONTOSO\\Administrator", Main + "txtAdminPassword=Wrong-Pass1", Main + "cmdSave=Save"));
            Assert.DoesNotContain("Administrator", host.Run(SavedSettings));
            host.Execute("post", Settings, Main + "txtAdminName=CONTOSO\\Administrator", Main + "txtAdminPassword=Contoso-Admin1", Main + "cmdSave=Save");

            host.Execute("get", Settings);
            Assert.Contains("The list of available properties has been updated.", host.Execute("post", Settings, Main + "cmdUpdateAvailablePropertyList=Update"));
            Assert.Contains("employeeID", host.Run(AvailableProperties));
            host.Execute("post", Settings, Main + "cmdShowHideIcon=Activate");
            Assert.True(host.Run(MenuItemActive));

            host.Execute("get", Settings);
            string page = host.Execute("post", Settings, Main + "Filter=radioIncludeFilter", Main + "usersEditor$downlevelTextBox=CONTOSO\\alice; CONTOSO\\bob", Main + "adminsEditor$downlevelTextBox=CONTOSO\\admin", Main + "txtLogEntryMaxCount=500", Main + "LogSummary=radioLogSummaryWeekly", Main + "txtLogSummaryMail=admin@contoso.local", Main + "txtLicenseKeys=HSS-1234-ABCD", Main + "cmdSave=Save");
            Assert.Contains("HSS-1234-ABCD key is invalid and was not accepted.", page);
            string saved = host.Run(SavedSettings);
            Assert.Contains("CONTOSO\\Administrator", saved);
            Assert.Contains("<SendLogSummary>Weekly</SendLogSummary>", saved);
            Assert.Contains("<LogEntryMaxCount>500</LogEntryMaxCount>", saved);
        }

        [Fact]
        public void ThePropertyEditorAddsATextAndAChoicePropertyAndEditsOne()
        {
            Host host = Administered();
            host.Execute("post", Settings, Main + "txtAdminName=CONTOSO\\Administrator", Main + "txtAdminPassword=Contoso-Admin1", Main + "cmdSave=Save");
            host.Execute("get", Settings);
            host.Execute("post", Settings, Main + "cmdUpdateAvailablePropertyList=Update");
            string editor = "/_layouts/HarePointSelfService/PropertyEditor.aspx?Mode=New&List=" + host.Run(PropertyListId);

            Assert.Contains("employeeID", host.Execute("get", editor));
            host.Execute("post", editor, Main + "txtDisplayName=Employee ID", Main + "listStorage=ActiveDirectory", Main + "hiddenSelectedProperty=employeeID(Text)", Main + "listEditorType=Text", Main + "chkRequired=on", Main + "txtRegex=^[0-9]+$", Main + "txtRegexErrorMessage=Digits only", Main + "txtNumberOfRows=1", Main + "cmdSave=Save");
            host.Execute("get", editor);
            host.Execute("post", editor, Main + "txtDisplayName=Employee type", Main + "listStorage=ActiveDirectory", Main + "hiddenSelectedProperty=employeeType(Text)", Main + "listEditorType=Choice", Main + "txtPredefinedValues=Full-time;Part-time", Main + "cmdSave=Save");
            Assert.DoesNotContain("employeeID(", host.Execute("get", editor));

            string edit = editor.Replace("Mode=New", "Mode=Edit") + "&ID=" + host.Run(EmployeeTypeId);
            host.Execute("get", edit);
            host.Execute("post", edit, Main + "txtPredefinedValues=Full-time;Part-time;Intern", Main + "cmdSave=Save");
            Assert.Equal("Employee ID|employeeID|Text|True|^[0-9]+$;Employee type|employeeType|Choice|False|Full-time;Part-time;Intern", host.Run(AddedProperties));
        }

        [Fact]
        public void AUserChangesHerDirectoryValuesOnTheFormAndTheLogKeepsTheChanges()
        {
            string part;
            Host host = Form(out part);
            try
            {
                host.Execute("user", "CONTOSO\\carol");
                string page = host.Execute("get", "/default.aspx");
                Assert.Contains("30 days left.", page);
                Assert.Contains("value=\"Carol\"", page);
                Assert.Contains("return attributesAreValid();", page);

                string tabs = "ctl00$PlaceHolderMain$" + part + "$ctl00$tabsControl0$";
                page = host.Execute("post", "/default.aspx", tabs + "tab0editor_ActiveDirectory_telephoneNumber_child=555-0199", tabs + "tab0editorOther_ActiveDirectory_telephoneNumber$newValue=555-0111",
                    tabs + "tab0editor_ActiveDirectory_physicalDeliveryOfficeName_child=Room 12", "ctl00$PlaceHolderMain$" + part + "$ctl00$cmdSave=Save");
                Assert.Contains("The changes have been saved.", page);
                Assert.Equal("555-0199|555-0111|Room 12", host.Run(CarolInDirectory));
                Assert.Equal("Office:Room 12,Other Telephone:555-0111,Telephone:555-0199", host.Run(LoggedChanges));

                // Remove with no other value chosen removes none.
                host.Execute("post", "/default.aspx", tabs + "tab0editorOther_ActiveDirectory_telephoneNumber$remove=Remove");
                host.Execute("post", "/default.aspx", "ctl00$PlaceHolderMain$" + part + "$ctl00$cmdSave=Save");
                Assert.Equal("555-0199|555-0111|Room 12", host.Run(CarolInDirectory));

                // A date set through the host's item form stays a date.
                host.Execute("item", "update", "HarePoint Active Directory Self Service Log List", "1", "Created=2026-12-01 10:00:00");
                Assert.Equal("2026-12-01 10:00", host.Run(FirstLogCreated));
            }
            finally
            {
                host.Run(RestoreCarol);
            }
        }

        [Fact]
        public void AnAdministratorChangesAnotherUsersChoiceAndDateAndTheRequiredChoiceIsValidated()
        {
            string part;
            Host host = Form(out part);
            try
            {
                host.Execute("get", Settings);
                host.Execute("post", Settings, Main + "adminsEditor$downlevelTextBox=CONTOSO\\admin", Main + "cmdSave=Save");
                host.Execute("post", Settings, Main + "cmdUpdateAvailablePropertyList=Update");
                string editor = "/_layouts/HarePointSelfService/PropertyEditor.aspx?Mode=New&List=" + host.Run(PropertyListId);
                host.Execute("get", editor);
                host.Execute("post", editor, Main + "txtDisplayName=Employee type", Main + "listStorage=ActiveDirectory", Main + "hiddenSelectedProperty=employeeType(Text)", Main + "listEditorType=Choice", Main + "chkRequired=on", Main + "txtPredefinedValues=Full-time;Part-time", Main + "cmdSave=Save");
                host.Execute("get", editor);
                host.Execute("post", editor, Main + "txtDisplayName=Expires", Main + "listStorage=ActiveDirectory", Main + "hiddenSelectedProperty=msTSExpireDate(DateTime)", Main + "listEditorType=DateTime", Main + "cmdSave=Save");
                host.Execute("get", editor);
                host.Execute("post", editor, Main + "txtDisplayName=Employee number", Main + "listStorage=ActiveDirectory", Main + "hiddenSelectedProperty=employeeNumber(Text)", Main + "listEditorType=Number", Main + "cmdSave=Save");
                host.Execute("get", TabForm);
                host.Execute("post", TabForm, Lookup + "available=" + host.Run(EmployeeTypeId), Lookup + "add=Add");
                host.Execute("post", TabForm, Lookup + "available=" + host.Run(ExpiresId), Lookup + "add=Add");
                host.Execute("post", TabForm, Lookup + "available=" + host.Run(() => Root().Lists["HarePoint Active Directory Self Service Property List"].Items.Cast<SPListItem>().Single(i => (string)i["Title"] == "Employee number").ID), Lookup + "add=Add");
                host.Execute("post", TabForm, "ctl00$PlaceHolderMain$Fields$Title$Text=Employment", "ctl00$PlaceHolderMain$Save=Save");

                string form = "ctl00$PlaceHolderMain$" + part + "$ctl00$";
                host.Execute("get", "/default.aspx");
                string page = host.Execute("post", "/default.aspx", form + "changeUserPicker$downlevelTextBox=CONTOSO\\carol", form + "cmdChangeUser=Change user");
                Assert.Contains("value=\"Carol\"", page);
                Assert.DoesNotContain("<option value=\"\">", page.Substring(page.IndexOf("employeeType$list")));

                string tabs = form + "tabsControl1$";
                page = host.Execute("post", "/default.aspx", tabs + "tab4editor_ActiveDirectory_employeeType$list=Part-time", tabs + "tab4editor_ActiveDirectory_msTSExpireDate=2027-01-15", form + "cmdSave=Save");
                Assert.Contains("The changes have been saved.", page);
                Assert.Equal("Part-time|20270115000000.0Z", host.Run(CarolsEmployment));
                Assert.Equal("Employee type:Part-time", host.Run(LoggedChanges).Split(',').First());
            }
            finally
            {
                host.Run(RestoreCarol);
            }
        }

        [Fact]
        public void ThePhotoDialogStoresACompressedPhotoInTheDirectoryAndDeletesIt()
        {
            string part;
            Host host = Form(out part);
            string picture = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "selfservice-photo.png");
            using (var bitmap = new System.Drawing.Bitmap(400, 300))
            {
                using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                {
                    graphics.Clear(System.Drawing.Color.SteelBlue);
                    graphics.FillEllipse(System.Drawing.Brushes.Orange, 100, 50, 200, 200);
                }

                bitmap.Save(picture, System.Drawing.Imaging.ImageFormat.Png);
            }

            const string Dialog = "/_layouts/HarePointSelfService/ChangePhoto.aspx?login=CONTOSO%5Ccarol";
            host.Execute("group", "add", "Members");
            host.Execute("group", "adduser", "Members", "CONTOSO\\carol");
            host.Execute("user", "CONTOSO\\carol");
            host.Execute("get", Dialog);
            Assert.Contains("Uploaded: 400x300", host.Execute("post", Dialog, Main + "fileUpload=@" + picture, Main + "txtMaxWidth=64", Main + "cmdUpload=Upload"));
            Assert.Contains("closePopup('OK')", host.Execute("post", Dialog, Main + "cmdOK=OK"));
            Assert.Equal("JPEG 64x48", host.Run(CarolsPhoto));

            host.Execute("get", Dialog);
            host.Execute("post", Dialog, Main + "cmdDelete1=Delete");
            host.Execute("post", Dialog, Main + "cmdOK=OK");
            Assert.Equal("none", host.Run(CarolsPhoto));
        }

        [Fact]
        public void ThePersonalActionsMenuShowsTheItemWhileItsFeatureIsActiveAndItOpensTheFormPage()
        {
            Host host = Administered();
            host.Execute("post", Settings, Main + "txtAdminName=CONTOSO\\Administrator", Main + "txtAdminPassword=Contoso-Admin1", Main + "txtPageTitle=Your directory entry", Main + "cmdSave=Save");
            Assert.DoesNotContain("My Active Directory profile", host.Execute("get", "/default.aspx"));

            host.Execute("stsadm", "-o", "activatefeature", "-name", "HarePoint.SelfService_MenuIcon", "-url", "http://localhost/");
            string page = host.Execute("get", "/default.aspx");
            Assert.Contains("My Active Directory profile", page);
            Assert.Contains("/_layouts/HarePointSelfService/ChangeProperties.aspx", page);

            host.Execute("user", "CONTOSO\\carol");
            page = host.Execute("get", "/_layouts/HarePointSelfService/ChangeProperties.aspx");
            Assert.Contains("Your directory entry", page);
            Assert.Contains("value=\"Carol\"", page);
        }

        [Fact]
        public void TheUserFiltersMatchAccountsSiteGroupsAndDirectoryGroups()
        {
            Host host = Activated();
            host.Execute("group", "add", "Members");
            host.Execute("group", "adduser", "Members", "CONTOSO\\carol");

            Assert.Equal("alice:110,bob:100,carol:011", host.Run(Filtered));
        }

        [Fact]
        public void TheSettingsPageKeepsADirectoryGroupInTheUserFilterWhoseMembersGetTheirForm()
        {
            string part;
            Host host = Form(out part);
            host.Execute("get", Settings);
            host.Execute("post", Settings, Main + "Filter=radioIncludeFilter", Main + "usersEditor$downlevelTextBox=CONTOSO\\Support; CONTOSO\\nobody", Main + "cmdSave=Save");
            Assert.Contains("<Account>CONTOSO\\Support</Account>", host.Run(SavedSettings));
            Assert.DoesNotContain("nobody", host.Run(SavedSettings));

            host.Execute("user", "CONTOSO\\alice");
            Assert.Contains("value=\"Alice\"", host.Execute("get", "/default.aspx"));
            host.Execute("user", "CONTOSO\\carol");
            Assert.DoesNotContain("value=\"Carol\"", host.Execute("get", "/default.aspx"));
        }

        [Fact]
        public void ARequiredTelephonesEditorRefusesAnEmptyValueAndTextItsRegexDoesNotMatch()
        {
            Assert.Null(Invalid("555-0199"));
            Assert.NotNull(Invalid(string.Empty));
            Assert.Equal("Digits only", Invalid("call me"));
        }

        [Fact]
        public void TheValueTypesCastTextAndCompareAsTheFormsDiffingNeeds()
        {
            Assert.True(new TextPropertyValue("1").DoCastToBooleanPropertyValue().Value);
            Assert.Null(new TextPropertyValue("maybe").DoCastToBooleanPropertyValue());
            Assert.Equal(new System.DateTime(2027, 1, 15), new TextPropertyValue("2027-01-15").DoCastToDateTimePropertyValue().DateTime);
            Assert.Null(new TextPropertyValue("soon").DoCastToDateTimePropertyValue());
            Assert.NotNull(new TextPropertyValue("CONTOSO\\carol").DoCastToDNPropertyValue());
            Assert.Null(new TextPropertyValue("carol").DoCastToDNPropertyValue());

            Assert.True(new TextPropertyValue(string.Empty).Equals(null));
            Assert.False(new TextPropertyValue("Room 12").Equals(new TextPropertyValue("room 12")));
            Assert.True(new DateTimePropertyValue(new System.DateTime(2027, 1, 15)).Equals(new TextPropertyValue("2027-01-15")));
            Assert.False(new DateTimePropertyValue(new System.DateTime(2027, 1, 15)).Equals(new TextPropertyValue("soon")));
        }

        [Fact]
        public void TheLogJobTrimsTheLogAndMailsTheWeeklySummariesDue()
        {
            Host host = Activated();
            host.Run(LogThreeChanges);

            Assert.Contains("Ran HarePoint Active Directory Self Service Log Service", host.Execute("timer", "HarePoint Active Directory Self Service Log Service"));
            Assert.Equal("Mobile,Office", host.Run(LoggedNames));
            string[] mails = System.IO.Directory.GetFiles(host.Run(MailFolder), "*.eml").Select(System.IO.File.ReadAllText).Where(m => m.Contains("summary of changes")).ToArray();
            Assert.Equal(2, mails.Length);
            Assert.Single(mails, m => m.Contains("Office") && m.Contains("Room 12"));
            Assert.Single(mails, m => m.Contains("No changes were made."));
            Assert.DoesNotContain(mails, m => m.Contains("555-0177"));
        }

        /// <summary>The activated farm with the directory's administrator saved and the form's web part on the home page.</summary>
        private static Host Form(out string part)
        {
            Host host = Administered();
            host.Execute("post", Settings, Main + "txtAdminName=CONTOSO\\Administrator", Main + "txtAdminPassword=Contoso-Admin1", Main + "cmdSave=Save");
            part = System.Text.RegularExpressions.Regex.Match(host.Execute("webpart", "add", "default.aspx", "HarePoint.SelfService.HarePointSelfServiceWebPart, HarePoint.SelfService"), "web part (\\S+) added").Groups[1].Value;
            return host;
        }

        private static System.DirectoryServices.DirectoryEntry Carol()
        {
            return new System.DirectoryServices.DirectoryEntry("LDAP://contoso.local/CN=Carol Brown,CN=Users,DC=contoso,DC=local", "CONTOSO\\Administrator", "Contoso-Admin1");
        }

        private static string CarolInDirectory()
        {
            using (var carol = Carol())
            {
                return string.Join("|", carol.Properties["telephoneNumber"].Value, carol.Properties["otherTelephone"].Value, carol.Properties["physicalDeliveryOfficeName"].Value);
            }
        }

        /// <summary>For alice, bob and carol: whether the Support group's filter, the filter leaving out bob and the Members site group's filter let them in.</summary>
        private static string Filtered()
        {
            SPWeb web = Root();
            var credentials = new HarePoint.SelfService.Credentials("CONTOSO\\Administrator", "Contoso-Admin1");
            var filters = new[]
            {
                new HarePoint.SelfService.UserFilter { Accounts = { "CONTOSO\\Support" } },
                new HarePoint.SelfService.UserFilter { Accounts = { "CONTOSO\\bob" }, FilterType = HarePoint.SelfService.UserFilterType.Exclude },
                new HarePoint.SelfService.UserFilter { Accounts = { "Members" } },
            };
            return string.Join(",", new[] { "alice", "bob", "carol" }.Select(name =>
            {
                SPUser user = web.EnsureUser("CONTOSO\\" + name);
                using (var adUser = new HarePoint.SelfService.User(user.LoginName, user.Sid, credentials))
                {
                    return name + ":" + string.Concat(filters.Select(f => f.Filter(user, adUser) ? "1" : "0"));
                }
            }));
        }

        /// <summary>The error message of the first validator that refuses the text, of an editor made as a required telephone's (TextProperty.CreateEditor), if any.</summary>
        private static string Invalid(string text)
        {
            var page = new System.Web.UI.Page();
            var editor = new HarePoint.Web.UI.ValidatedEditor<System.Web.UI.WebControls.TextBox>(new HarePoint.Web.UI.RequiredValidation(), new HarePoint.Web.UI.RegexValidation("^[0-9\\(\\)\\+ \\-]*$", "Digits only")) { ID = "editor" };
            page.Controls.Add(editor);
            editor.Editor.Text = text;
            System.Web.UI.WebControls.BaseValidator[] validators = editor.Controls.OfType<System.Web.UI.WebControls.BaseValidator>().ToArray();
            foreach (var validator in validators)
            {
                validator.Validate();
            }

            return validators.Where(v => !v.IsValid).Select(v => v.ErrorMessage).FirstOrDefault();
        }

        private static string CarolsEmployment()
        {
            using (var carol = Carol())
            {
                return carol.Properties["employeeType"].Value + "|" + carol.Properties["msTSExpireDate"].Value;
            }
        }

        private static string RestoreCarol()
        {
            using (var carol = Carol())
            {
                foreach (string attribute in new[] { "telephoneNumber", "otherTelephone", "physicalDeliveryOfficeName", "employeeType", "msTSExpireDate" })
                {
                    if (carol.Properties.Contains(attribute))
                    {
                        carol.Properties[attribute].Value = null;
                    }
                }

                carol.CommitChanges();
            }

            return null;
        }

        /// <summary>Carol's thumbnailPhoto as the directory holds it, read with a search (binary values as Mono gives them are text, so only the picture's size is compared, through the SharePoint copy).</summary>
        private static string CarolsPhoto()
        {
            SPListItem carol = Root().SiteUserInfoList.Items.Cast<SPListItem>().Single(i => ((string)i["Name"] ?? string.Empty).EndsWith("carol"));
            string url = (string)carol["Picture"];
            if (string.IsNullOrEmpty(url))
            {
                return "none";
            }

            using (var image = System.Drawing.Image.FromStream(new System.IO.MemoryStream(Root().GetFile(url.Split(',')[0].Trim()).OpenBinary())))
            {
                return string.Format("{0} {1}x{2}", image.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Jpeg) ? "JPEG" : "other", image.Width, image.Height);
            }
        }

        /// <summary>
        /// Three changes logged: three weeks before this week, last week and now (at most two entries kept); a weekly
        /// summary to one receiver, last sent two weeks before this week.
        /// </summary>
        private static string LogThreeChanges()
        {
            SPWeb web = Root();
            HarePoint.SelfService.AppSettings settings = HarePoint.SelfService.AppSettings.Restore(web.Url);
            settings.SendLogSummary = HarePoint.SelfService.SendLogSummaryPeriod.Weekly;
            settings.LogSummaryReceivers = new System.Collections.Generic.List<string> { "admin@contoso.local" };
            settings.LogEntryMaxCount = 2;
            System.DateTime monday = System.DateTime.Today.AddDays(-(((int)System.DateTime.Today.DayOfWeek + 6) % 7));
            settings.LastLogSummarySend = monday.AddDays(-14);
            settings.Update(web.Site);
            SPUser carol = web.EnsureUser("CONTOSO\\carol");
            var created = new System.Collections.Generic.Queue<System.DateTime>(new[] { monday.AddDays(-20), monday.AddDays(-3), System.DateTime.Now });
            foreach (string[] change in new[] { new[] { "Telephone", "telephoneNumber", "555-0199" }, new[] { "Office", "physicalDeliveryOfficeName", "Room 12" }, new[] { "Mobile", "mobile", "555-0177" } })
            {
                HarePoint.SelfService.AppLog.Write(new HarePoint.SelfService.ChangeCollection(web.Url, carol, carol, new[] { new HarePoint.SelfService.Change(change[0], HarePoint.SelfService.PropertyStorages.StorageType.ActiveDirectory, change[1], string.Empty, change[2]) }));
                SPListItem entry = web.Lists["HarePoint Active Directory Self Service Log List"].Items.Cast<SPListItem>().Last();
                entry["Created"] = created.Dequeue();
                entry.Update();
            }

            return null;
        }

        private static string LoggedNames()
        {
            return string.Join(",", Root().Lists["HarePoint Active Directory Self Service Log List"].Items.Cast<SPListItem>().Select(i => (string)i["DisplayName"]).OrderBy(n => n));
        }

        private static string MailFolder()
        {
            return System.IO.Path.Combine(System.Web.HttpRuntime.AppDomainAppPath, "mail");
        }

        private static string FirstLogCreated()
        {
            return ((System.DateTime)Root().Lists["HarePoint Active Directory Self Service Log List"].GetItemById(1)["Created"]).ToString("yyyy-MM-dd HH:mm");
        }

        private static string LoggedChanges()
        {
            return string.Join(",", Root().Lists["HarePoint Active Directory Self Service Log List"].Items.Cast<SPListItem>().Select(i => i["DisplayName"] + ":" + i["ValueAfter"]).OrderBy(c => c));
        }

        private static Host Activated()
        {
            Host host = TestHost.Start();
            host.Execute("user", "CONTOSO\\admin");
            Assert.Contains("Operation completed successfully.", host.Execute("stsadm", "-o", "activatefeature", "-name", Feature, "-url", "http://localhost/"));
            return host;
        }

        /// <summary>The activated farm, its solution deployed, with CONTOSO\\admin the site collection's administrator on the settings page.</summary>
        private static Host Administered()
        {
            Host host = TestHost.Start();
            host.Execute("stsadm", "-o", "siteowner", "-url", "http://localhost/", "-ownerlogin", "CONTOSO\\admin");
            host.Execute("user", "CONTOSO\\admin");
            host.Execute("stsadm", "-o", "addsolution", "-filename", "HarePoint.SelfService.wsp");
            host.Execute("stsadm", "-o", "deploysolution", "-name", "HarePoint.SelfService.wsp");
            host.Execute("stsadm", "-o", "activatefeature", "-name", Feature, "-url", "http://localhost/");
            host.Execute("get", Settings);
            return host;
        }

        private static string SavedSettings()
        {
            return Root().Properties["harepoint_selfservice_settings"] ?? string.Empty;
        }

        private static string AvailableProperties()
        {
            return string.Join(",", Root().Lists["HarePoint Active Directory Self Service Available Property List"].Items.Cast<SPListItem>().Select(i => i["Title"]));
        }

        private static bool MenuItemActive()
        {
            return new SPSite("http://localhost/").Features[new System.Guid("8d44b62a-a7de-4eef-8591-e6ef5e560ad0")] != null;
        }

        private static string PropertyListId()
        {
            return Root().Lists["HarePoint Active Directory Self Service Property List"].ID.ToString("B");
        }

        private static string EmployeeTypeId()
        {
            return Root().Lists["HarePoint Active Directory Self Service Property List"].Items.Cast<SPListItem>().Single(i => (string)i["Title"] == "Employee type").ID.ToString();
        }

        private static string ExpiresId()
        {
            return Root().Lists["HarePoint Active Directory Self Service Property List"].Items.Cast<SPListItem>().Single(i => (string)i["Title"] == "Expires").ID.ToString();
        }

        private static string AddedProperties()
        {
            return string.Join(";", Root().Lists["HarePoint Active Directory Self Service Property List"].Items.Cast<SPListItem>().Where(i => ((string)i["Title"]).StartsWith("Employee"))
                .Select(i => string.Join("|", i["Title"], i["ADPropertyName"], i["EditorType"], i["Required"], i["EditorType"].ToString() == "Choice" ? i["PredefinedValues"] : i["Regex"])));
        }

        private static SPWeb Root()
        {
            return new SPSite("http://localhost/").RootWeb;
        }

        private static string Lists()
        {
            const string Prefix = "HarePoint Active Directory Self Service ";
            return string.Join(",", Root().Lists.Cast<SPList>().Where(l => l.Title.StartsWith(Prefix)).OrderBy(l => l.Title)
                .Select(l => string.Format("{0}:{1}:{2}", l.Title.Substring(Prefix.Length, l.Title.Length - Prefix.Length - " List".Length), l.Items.Count, l.EventReceivers.Count)));
        }

        private static string Tabs()
        {
            return string.Join("|", Root().Lists["HarePoint Active Directory Self Service Tab List"].Items.Cast<SPListItem>().Select(i => i["Title"] + "=" + i["TextProperties"]));
        }

        private static string LogJob()
        {
            return new SPSite("http://localhost/").WebApplication.JobDefinitions.Select(j => j.Name).SingleOrDefault(n => n.Contains("Self Service"));
        }

        private static string MobileId()
        {
            return Root().Lists["HarePoint Active Directory Self Service Property List"].Items.Cast<SPListItem>().Single(i => (string)i["Title"] == "Mobile").ID.ToString();
        }

        private static string AddAColumn()
        {
            try
            {
                Root().Lists["HarePoint Active Directory Self Service Tab List"].Fields.Add("Extra", SPFieldType.Text, false);
                return "added";
            }
            catch (SPException e)
            {
                return e.Message;
            }
        }
    }
}
