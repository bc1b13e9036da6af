using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using HarePoint.DevExpressSupport;
using Microsoft.SharePoint.Administration;
using SPHost;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// Part 002: the DevExpress dispatcher module, its web.config modification, the lift job and its stsadm command.
    /// </summary>
    public class DevExpressSupportTests
    {
        private const string DevExpressModule = "<add name=\"ASPxHttpHandlerModule\" type=\"DevExpress.Web.ASPxClasses.ASPxHttpHandlerModule, DevExpress.Web.v12.2, Version=12.2.12.0, Culture=neutral, PublicKeyToken=b88d1754d700e49a\" />";

        [Fact]
        public void StsadmCommandSchedulesTheLiftJobAndReportsErrors()
        {
            Host host = TestHost.Start();

            Assert.Contains("Operation completed successfully", host.Execute("stsadm", "-o", "fixwebconfigmodules"));
            Assert.Equal("HarePointDevExpressFixJob", host.Run(JobNames));

            string again = host.Execute("stsadm", "-o", "fixwebconfigmodules");
            Assert.Contains("named \"HarePointDevExpressFixJob\" already exists", again);
            Assert.Contains("Operation completed with errors", again);
            Assert.DoesNotContain("SPException", again);
            Assert.Contains("Microsoft.SharePoint.SPException: An object of the type", host.Execute("stsadm", "-o", "fixwebconfigmodules", "-debug"));
        }

        [Fact]
        public void DeployAddsTheDispatcherToWebConfigAndRetractRemovesIt()
        {
            Host host = TestHost.Start();

            host.Run(Deploy);
            Assert.Equal(new[] { "ASPxHttpHandlerModule", "HarePointDevexpressFixModule" }, host.Run(Modules));
            Assert.Contains("HarePoint.DevExpressSupport.MLDXModule, HarePoint.DevExpressSupport, Version=1.0.0.0", host.Run(WebConfig));

            host.Run(Retract);
            Assert.Equal(new[] { "ASPxHttpHandlerModule" }, host.Run(Modules));
        }

        [Fact]
        public void TimerMovesTheDispatcherFirstAndDeletesTheJob()
        {
            Host host = TestHost.Start();
            host.Run(Deploy);
            host.Execute("stsadm", "-o", "fixwebconfigmodules");

            Assert.Contains("Ran HarePointDevExpressFixJob", host.Execute("timer"));
            Assert.Equal(new[] { "HarePointDevexpressFixModule", "ASPxHttpHandlerModule" }, host.Run(Modules));
            Assert.Equal(string.Empty, host.Run(JobNames));
            Assert.Equal(string.Empty, host.Execute("timer"));
        }

        [Theory]
        [InlineData("HarePointDevexpressFixModule,A,B", "HarePointDevexpressFixModule,A,B")]
        [InlineData("A,B", "A,B")]
        [InlineData("A,HarePointDevexpressFixModule,B,HarePointDevexpressFixModule", "HarePointDevexpressFixModule,A,HarePointDevexpressFixModule,B")]
        public void TheLiftJobMovesOnlyTheLastLaterDispatcherBeforeTheFirstModule(string before, string after)
        {
            string modules = string.Concat(before.Split(',').Select(name => string.Format("<add name=\"{0}\" type=\"{0}\" />", name)));
            Host host = TestHost.Start(config => config.Replace(DevExpressModule, modules));
            host.Execute("stsadm", "-o", "fixwebconfigmodules");
            host.Execute("timer", "HarePointDevExpressFixJob");

            Assert.Equal(after.Split(','), host.Run(Modules));
        }

        [Fact]
        public void TheDispatcherRunsTheDevExpressModulesHandlers()
        {
            Host host = TestHost.Start();
            host.Run(Deploy);

            string page = host.Execute("get", "/default.aspx");
            Assert.StartsWith("200 OK", page);
            Assert.Contains("X-DevExpress-Module: 12.2.12.0 BeginRequest PreRequestHandlerExecute PostRequestHandlerExecute PreSendRequestHeaders", page);

            Host withoutDevExpress = TestHost.Start(config => config.Replace(DevExpressModule, string.Empty));
            withoutDevExpress.Run(Deploy);
            string plain = withoutDevExpress.Execute("get", "/default.aspx");
            Assert.StartsWith("200 OK", plain);
            Assert.DoesNotContain("X-DevExpress-Module", plain);
            Assert.Contains("<h1>Team Site</h1>", plain);
        }

        private static string JobNames()
        {
            return string.Join(",", SPWebService.ContentService.JobDefinitions.Select(j => j.Name));
        }

        private static bool Deploy()
        {
            SPWebApplication webApplication = SPWebService.ContentService.WebApplications.First();
            MLDevExpressFix.Deploy(webApplication.WebConfigModifications, "WorkflowMonitor");
            webApplication.Update();
            SPWebService.ContentService.ApplyWebConfigModifications();
            MLDevExpressFix.WaitForWebConfigJobToFinish(SPFarm.Local, 120);
            return true;
        }

        private static bool Retract()
        {
            SPWebApplication webApplication = SPWebService.ContentService.WebApplications.First();
            MLDevExpressFix.Retract(webApplication.WebConfigModifications, "WorkflowMonitor");
            webApplication.Update();
            SPWebService.ContentService.ApplyWebConfigModifications();
            return true;
        }

        private static string WebConfig()
        {
            return File.ReadAllText(Path.Combine(HttpRuntime.AppDomainAppPath, "web.config"));
        }

        /// <summary>The modules of web.config but SharePoint's own sign-in module.</summary>
        private static string[] Modules()
        {
            return XElement.Parse(WebConfig()).Element("system.webServer").Element("modules").Elements("add").Select(a => (string)a.Attribute("name")).Where(n => n != "FederatedAuthentication").ToArray();
        }
    }
}
