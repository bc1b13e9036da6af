using System;
using HarePoint.WorkflowManagement.Base;
using HarePoint.WorkflowMigrator.Common;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// Writes log messages to a <see cref="LogFile"/> (nothing when there is none).
    /// </summary>
    public class LogWriter : ILogWrite
    {
        private readonly LogFile _logFile;

        /// <summary>
        /// Initializes a new instance of the <see cref="LogWriter"/> class.
        /// </summary>
        /// <param name="logFile">The log to write to, or null.</param>
        public LogWriter(LogFile logFile)
        {
            _logFile = logFile;
        }

        /// <inheritdoc />
        public void WriteLog(LogLevel logLevel, string format, params object[] args)
        {
            if (_logFile != null)
            {
                _logFile.Write(logLevel, format, args);
            }
        }

        /// <inheritdoc />
        public void WriteLog(LogLevel logLevel, string message)
        {
            if (_logFile != null)
            {
                _logFile.Write(logLevel, message);
            }
        }

        /// <inheritdoc />
        public void WriteLogError(string format, params object[] args)
        {
            WriteLog(LogLevel.Error, format, args);
        }

        /// <inheritdoc />
        public void WriteLogError(string msg)
        {
            WriteLog(LogLevel.Error, msg);
        }

        /// <inheritdoc />
        public void WriteLogFull(string format, params object[] args)
        {
            WriteLog(LogLevel.Verbose, format, args);
        }

        /// <inheritdoc />
        public void WriteLogFull(string msg)
        {
            WriteLog(LogLevel.Verbose, msg);
        }
    }
}
