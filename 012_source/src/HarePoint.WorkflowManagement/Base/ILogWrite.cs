using HarePoint.WorkflowMigrator.Common;

namespace HarePoint.WorkflowManagement.Base
{
    /// <summary>
    /// Something that writes log messages.
    /// </summary>
    public interface ILogWrite
    {
        /// <summary>Writes a formatted message.</summary>
        void WriteLog(LogLevel logLevel, string format, params object[] args);

        /// <summary>Writes a message.</summary>
        void WriteLog(LogLevel logLevel, string message);

        /// <summary>Writes a formatted error.</summary>
        void WriteLogError(string format, params object[] args);

        /// <summary>Writes an error.</summary>
        void WriteLogError(string msg);

        /// <summary>Writes a formatted detailed (verbose) message.</summary>
        void WriteLogFull(string format, params object[] args);

        /// <summary>Writes a detailed (verbose) message.</summary>
        void WriteLogFull(string msg);
    }
}
