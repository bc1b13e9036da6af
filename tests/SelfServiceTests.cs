using System.Linq;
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
        public void ANewTabKeepsItsPropertiesAsTextAndTheListsKeepTheirColumns()
        {
            Host host = Activated();

            string form = host.Execute("get", TabForm);
            Assert.Contains(">Mobile<", form);
            host.Execute("post", TabForm, Lookup + "available=" + host.Run(MobileId), Lookup + "add=Add");
            host.Execute("post", TabForm, "ctl00$PlaceHolderMain$Fields$Title$Text=Phones", "ctl00$PlaceHolderMain$Save=Save");

            Assert.EndsWith("|Phones=Mobile", host.Run(Tabs));
            Assert.Contains("cannot be added, changed or deleted", host.Run(AddAColumn));
        }

        private static Host Activated()
        {
            Host host = TestHost.Start();
            host.Execute("user", "CONTOSO\\admin");
            Assert.Contains("Operation completed successfully.", host.Execute("stsadm", "-o", "activatefeature", "-name", Feature, "-url", "http://localhost/"));
            return host;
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
