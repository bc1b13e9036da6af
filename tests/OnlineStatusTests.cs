using System;
using System.Collections.Generic;
using System.Linq;
using HarePoint.UserCatalog.OnlineStatus;
using Microsoft.SharePoint;
using SPHost;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// Part 003: the online-status feature and its per-request activity log, through the host's verbs.
    /// </summary>
    public class OnlineStatusTests
    {
        private const string Key = "b2b309a3-294f-476c-b666-181a7b6df632_lastactivity";
        private static readonly string[] Activate = { "stsadm", "-o", "activatefeature", "-name", "HarePoint.UserCatalog.OnlineStatus_Feature1", "-url", "http://localhost/" };
        private static readonly string[] Deactivate = { "stsadm", "-o", "deactivatefeature", "-name", "HarePoint.UserCatalog.OnlineStatus_Feature1", "-url", "http://localhost/" };

        [Fact]
        public void ActivationSetsUpTheActivityLogAndDeactivationRemovesIt()
        {
            Host host = TestHost.Start();

            Assert.Contains("Operation completed successfully.", host.Execute(Activate));
            Assert.Equal(string.Empty, host.Run(ActivityLog));

            Assert.Contains("Operation completed successfully.", host.Execute(Deactivate));
            Assert.Null(host.Run(ActivityLog));
        }

        [Fact]
        public void SignedInUsersRequestsAreRecordedWhileTheFeatureIsActive()
        {
            Host host = TestHost.Start();
            host.Execute("user", "CONTOSO\\alice");
            host.Execute("get", "/default.aspx");
            Assert.Null(host.Run(ActivityLog));

            host.Execute(Activate);
            foreach (string user in new[] { "CONTOSO\\alice", "CONTOSO\\bob" })
            {
                host.Execute("user", user);
                Assert.StartsWith("200 OK", host.Execute("get", "/default.aspx"));
                host.Execute("get", "/default.aspx");
            }

            host.Execute("web", "add", "team", "STS#0", "Team");
            host.Execute("user", "CONTOSO\\carol");
            Assert.StartsWith("200 OK", host.Execute("get", "/team/default.aspx"));

            host.Execute("user");
            host.Execute("get", "/default.aspx");

            List<UserLogItem> log = XmlSerializerutils<List<UserLogItem>>.GetObject(host.Run(ActivityLog));
            Assert.Equal(3, log.Count);
            Assert.All(log, item => Assert.StartsWith("S-1-5-21-", item.UserSID));
            Assert.NotEqual(log[0].UserSID, log[1].UserSID);
            Assert.True(log[0].LastActivity <= log[1].LastActivity);
        }

        [Fact]
        public void FeatureActivationRules()
        {
            Host host = TestHost.Start();
            Assert.Contains("is not activated at this scope", host.Execute(Deactivate));
            Assert.Contains("is not installed in this farm", host.Execute("stsadm", "-o", "activatefeature", "-name", "NoSuchFeature", "-url", "http://localhost/"));
            Assert.Contains("is scoped to Site and cannot be activated at Web scope", host.Run(ActivateOnRootWeb));

            host.Execute(Activate);
            host.Execute("user", "CONTOSO\\alice");
            host.Execute("get", "/default.aspx");
            Assert.Contains("is already activated at this scope", host.Execute(Activate));
            Assert.NotEmpty(host.Run(ActivityLog));

            Assert.Contains("Operation completed successfully.", host.Execute(Activate.Concat(new[] { "-force" }).ToArray()));
            Assert.Equal(string.Empty, host.Run(ActivityLog));
        }

        private static string ActivityLog()
        {
            SPWeb web = new SPSite("http://localhost/").RootWeb;
            return web.Properties.ContainsKey(Key) ? web.Properties[Key] : null;
        }

        private static string ActivateOnRootWeb()
        {
            try
            {
                new SPSite("http://localhost/").RootWeb.Features.Add(new Guid(Globals.FeatureId));
                return null;
            }
            catch (SPException ex)
            {
                return ex.Message;
            }
        }
    }
}
