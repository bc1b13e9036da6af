using System;
using System.Globalization;
using System.IO;

namespace HarePoint.WorkflowMigrator.Common
{
    /// <summary>
    /// A text log of a migration run: each message is appended to the file as one line with its time and level.
    /// </summary>
    public class LogFile
    {
        private readonly object _syncRoot = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="LogFile"/> class.
        /// </summary>
        /// <param name="fileName">The path of the file to append the messages to.</param>
        public LogFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) throw new ArgumentNullException("fileName");
            FileName = fileName;
        }

        /// <summary>
        /// Gets the path of the log file.
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// Writes a formatted message.
        /// </summary>
        public void Write(LogLevel level, string format, params object[] args)
        {
            Write(level, args == null || args.Length == 0 ? format : string.Format(format, args));
        }

        /// <summary>
        /// Writes a message.
        /// </summary>
        public void Write(LogLevel level, string message)
        {
            var line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}",
                DateTime.Now, level, message, Environment.NewLine);
            lock (_syncRoot)
            {
                File.AppendAllText(FileName, line);
            }
        }
    }
}
