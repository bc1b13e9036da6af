using System;
using System.IO;
using System.Linq;
using FenmeBex.Installer.Core;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// Part 015: the installer launcher, started as a user starts it (its Main) on a copy of its folder.
    /// </summary>
    public class InstallerLauncherTests
    {
        [Fact]
        public void StartShowsTheSP2013InstallerAndLogsTheSession()
        {
            string log;
            string[] windows = RunLauncher(dir => { }, out log);

            Assert.Equal(new[] { "HarePoint Installer for SharePoint 2013" }, windows);
            Assert.Contains("Session Started", log);
            Assert.Contains("Core assembly: FenmeBex.Installer.Core", log);
            Assert.Contains("Generation: SP2013. Edition: Foundation.", log);
            Assert.Contains("creator type FenmeBex.Installer.SP2013.MainFormCreator", log);
            Assert.Contains("Preparation Completed.", log);
            Assert.EndsWith("Session Ended ================" + Environment.NewLine + Environment.NewLine, log);
        }

        [Fact]
        public void WithoutSharePointItReportsTheErrorAndExits()
        {
            string log;
            string[] windows = RunLauncher(dir => File.Delete(Path.Combine(dir, "Microsoft.SharePoint.dll")), out log);

            Assert.Equal(new[] { Resources.StrError + ": " + string.Format(Resources.StrErrorUnhandledException, "installation.log", Environment.NewLine, "The Microsoft SharePoint is not found on the computer where installation has been started or the version of SharePoint is not supported.") }, windows);
            Assert.Contains("[Error] Unable to start application.", log);
            Assert.DoesNotContain("Loading assembly", log);
        }

        [Fact]
        public void APluginThatDoesNotLoadIsReportedTheSameWay()
        {
            string log;
            string[] windows = RunLauncher(dir => File.WriteAllText(Path.Combine(dir, "FenmeBex.Installer.SP2013.dll"), "not an assembly"), out log);

            Assert.StartsWith(Resources.StrError + ": The installer cannot start. See installation.log for details.", Assert.Single(windows));
            Assert.Contains("Loading assembly", log);
            Assert.Contains("[Error] Unable to start application." + Environment.NewLine + "System.BadImageFormatException", log);
        }

        /// <summary>
        /// Runs the launcher's Main in an app domain of its own, on a copy of its files changed by <paramref name="prepare"/>;
        /// each window it shows is closed, and its title (and a message box's text) returned.
        /// </summary>
        private static string[] RunLauncher(Action<string> prepare, out string log)
        {
            string here = AppDomain.CurrentDomain.BaseDirectory;
            string dir = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string file in Directory.GetFiles(here, "FenmeBex.Installer.*").Concat(new[] { Path.Combine(here, "Microsoft.SharePoint.dll"), Path.Combine(here, "Enterprise.Tests.dll") }))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }

            prepare(dir);

            AppDomain domain = AppDomain.CreateDomain("launcher", null, new AppDomainSetup { ApplicationBase = dir });
            try
            {
                domain.DoCallBack(WindowCloser.CloseAll);
                domain.ExecuteAssembly(Path.Combine(dir, "FenmeBex.Installer.Executor.exe"));
                log = File.ReadAllText(Path.Combine(dir, "installation.log"));
                return WindowCloser.Seen(domain);
            }
            finally
            {
                AppDomain.Unload(domain);
                Directory.Delete(dir, true);
            }
        }
    }
}
