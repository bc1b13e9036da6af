using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using SPHost;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>The host's program (stubs/sphost) as its users run it: its end, and host processes beside one another on one web root.</summary>
    public class HostTests
    {
        [Fact]
        public void TheProgramEndsItsWebApplicationAndExitsCleanlyEveryTime()
        {
            Host host = TestHost.Start();
            host.Execute("stsadm", "-o", "installfeature", "-name", "HarePointKnowledgeBase_WebInstaller", "-force");
            host.Execute("stsadm", "-o", "activatefeature", "-name", "HarePointKnowledgeBase_WebInstaller", "-url", "http://localhost/");

            // Twenty runs, four at a time, each a page request on a farm with the Knowledge Base's view-counting module.
            for (int round = 0; round < 5; round++)
            {
                Process[] runs = Enumerable.Range(0, 4).Select(i => Sphost("get /default.aspx")).ToArray();
                AssertAnswered(runs);
            }
        }

        [Fact]
        public void AServingHostGoesOnCompilingPagesAfterAnotherHostProcessRanOnItsWebRootAndHostsStartedTogetherAfterItsStopAnswer()
        {
            TestHost.Start();
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using (Process server = Sphost("serve " + port))
            using (WebClient browser = new WebClient())
            {
                server.StandardOutput.ReadLine();
                browser.DownloadString("http://127.0.0.1:" + port + "/default.aspx");

                // An administrator's run beside the serving host, then a page the server has not compiled yet (MFA's sign-in page).
                using (Process run = Sphost("get /default.aspx"))
                {
                    run.StandardOutput.ReadToEnd();
                    run.WaitForExit();
                }

                string page;
                try
                {
                    page = browser.DownloadString("http://127.0.0.1:" + port + "/_layouts/15/JALTEREN/Default.aspx");
                }
                finally
                {
                    server.Kill();
                }

                Assert.Contains("<form", page);
                server.WaitForExit();
            }

            // The stopped server left its folders; hosts starting together each delete them or find them gone.
            AssertAnswered(Enumerable.Range(0, 4).Select(i => Sphost("get /default.aspx")).ToArray());
        }

        /// <summary>Waits for each run of the host's program: it must exit 0 with its page and nothing on stderr.</summary>
        private static void AssertAnswered(Process[] runs)
        {
            foreach (Process run in runs)
            {
                using (run)
                {
                    System.Threading.Tasks.Task<string> output = run.StandardOutput.ReadToEndAsync();
                    System.Threading.Tasks.Task<string> errors = run.StandardError.ReadToEndAsync();
                    bool ended = run.WaitForExit(60000);
                    if (!ended)
                    {
                        run.Kill();
                    }

                    Assert.True(ended);
                    Assert.Equal(0, run.ExitCode);
                    Assert.StartsWith("200 OK", output.Result);
                    Assert.EndsWith("</html>", output.Result.TrimEnd());
                    Assert.Equal(string.Empty, errors.Result);
                }
            }
        }

        /// <summary>Starts the host's program on the test's web root.</summary>
        private static Process Sphost(string arguments)
        {
            return Process.Start(new ProcessStartInfo("mono", "sphost.exe " + arguments) { WorkingDirectory = Path.GetDirectoryName(Environment.GetEnvironmentVariable("SHAREPOINT_FARM_FILE")), UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        }
    }
}
