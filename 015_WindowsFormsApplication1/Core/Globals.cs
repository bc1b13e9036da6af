using System;
using System.IO;

namespace FenmeBex.Installer.Core
{
    /// <summary>
    /// Global paths and helpers of the installers.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// Folder of the installer files.
        /// </summary>
        internal static readonly string InstallerFolder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Per-generation installer assemblies.
        /// </summary>
        public static readonly string FenmeBexInstallerSP2007Path = Path.Combine(InstallerFolder, "FenmeBex.Installer.SP2007.dll");
        public static readonly string FenmeBexInstallerSP2010Path = Path.Combine(InstallerFolder, "FenmeBex.Installer.SP2010.dll");
        public static readonly string FenmeBexInstallerSP2013Path = Path.Combine(InstallerFolder, "FenmeBex.Installer.SP2013.dll");
        public static readonly string FenmeBexInstallerSP2016Path = Path.Combine(InstallerFolder, "FenmeBex.Installer.SP2016.dll");
        public static readonly string FenmeBexInstallerSP2019Path = Path.Combine(InstallerFolder, "FenmeBex.Installer.SP2019.dll");

        /// <summary>
        /// Writes the error into a crash file beside the installer.
        /// </summary>
        /// <param name="appName">Name of the application.</param>
        /// <param name="ex">Error.</param>
        public static void DumpErrorToCrashFile(string appName, Exception ex)
        {
            string file = Path.Combine(InstallerFolder, string.Format("{0}_crash_{1:yyyyMMdd_HHmmss}.log", appName, DateTime.Now));
            File.AppendAllText(file, string.Format("{0:u}{1}{2}{1}", DateTime.Now, Environment.NewLine, ex));
        }
    }
}
