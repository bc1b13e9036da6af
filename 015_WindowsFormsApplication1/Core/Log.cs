using System;
using System.IO;

namespace FenmeBex.Installer.Core
{
    /// <summary>
    /// Installation log (installation.log beside the installer, or the log a program names).
    /// </summary>
    public static class Log
    {
        private static readonly object SyncRoot = new object();
        private static StreamWriter writer;

        /// <summary>
        /// Opens the log file of that name beside the program.
        /// </summary>
        public static void Initialize(string fileName = "installation.log")
        {
            lock (SyncRoot)
            {
                if (writer == null)
                {
                    writer = new StreamWriter(Path.Combine(Globals.InstallerFolder, fileName), true) { AutoFlush = true };
                }
            }
        }

        /// <summary>
        /// Writes a record; the format is used as it is when no arguments are given.
        /// </summary>
        public static void Write(LogLevel level, string format, params object[] args)
        {
            string message = args.Length == 0 ? format : string.Format(format, args);
            WriteLine(level == LogLevel.Separator ? message : string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}", DateTime.Now, level, message));
        }

        /// <summary>
        /// Writes an empty line.
        /// </summary>
        public static void WriteEmptyLine()
        {
            WriteLine(string.Empty);
        }

        /// <summary>
        /// Writes the message and the exception.
        /// </summary>
        public static void WriteException(string message, Exception ex)
        {
            WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss} [Error] {1}{2}{3}", DateTime.Now, message, Environment.NewLine, ex));
        }

        /// <summary>
        /// Closes the log file.
        /// </summary>
        public static void Shutdown()
        {
            lock (SyncRoot)
            {
                if (writer != null)
                {
                    writer.Dispose();
                    writer = null;
                }
            }
        }

        /// <summary>
        /// Gets information on the system the installer runs on.
        /// </summary>
        public static string GetSystemInfo()
        {
            return string.Format(
                "OS: {0}; 64-bit OS: {1}; CLR: {2}; Machine: {3}; User: {4}\\{5}",
                Environment.OSVersion,
                Environment.Is64BitOperatingSystem,
                Environment.Version,
                Environment.MachineName,
                Environment.UserDomainName,
                Environment.UserName);
        }

        private static void WriteLine(string line)
        {
            lock (SyncRoot)
            {
                if (writer != null)
                {
                    writer.WriteLine(line);
                }
            }
        }
    }
}
