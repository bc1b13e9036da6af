using System;
using System.Collections.Generic;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// What and where to upload a <see cref="MigrationItem"/> to: the target site, the log, what to do with an
    /// item that already exists; reports progress and messages of the upload.
    /// </summary>
    public class UploadOptions : IDisposable
    {
        private readonly List<string> _detailedMessages = new List<string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="UploadOptions"/> class.
        /// </summary>
        /// <param name="targetSiteContext">The context of the target site; disposed with the options unless
        /// <see cref="IsDisposeClientContext"/> is turned off.</param>
        /// <param name="logFile">The log to write to, or null.</param>
        public UploadOptions(ClientContextEx targetSiteContext, LogFile logFile)
        {
            if (targetSiteContext == null) throw new ArgumentNullException("targetSiteContext");

            TargetSiteContext = targetSiteContext;
            LogFile = logFile;
            Url = targetSiteContext.Url;
            AlreadyExistsAction = MigrationItemAlreadyExists.Cancel;
            IsCloneContextNeeded = true;
            IsDisposeClientContext = true;
        }

        /// <summary>
        /// Occurs when the upload progresses: percent done and, when it changes, the step's text.
        /// </summary>
        public event Action<int, string> UpdateProgress;

        /// <summary>
        /// Gets the context of the target site.
        /// </summary>
        public ClientContextEx TargetSiteContext { get; private set; }

        /// <summary>
        /// Gets the log to write to, or null.
        /// </summary>
        public LogFile LogFile { get; private set; }

        /// <summary>
        /// Gets or sets the URL of the target site.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets what to do when the item already exists on the target site.
        /// </summary>
        public MigrationItemAlreadyExists AlreadyExistsAction { get; set; }

        /// <summary>
        /// Gets or sets whether the item already existed on the target site.
        /// </summary>
        public bool IsItemExisted { get; set; }

        /// <summary>
        /// Gets or sets whether a copy of these options (<see cref="DeepCopy"/>) works on its own clone of the context.
        /// </summary>
        public bool IsCloneContextNeeded { get; set; }

        /// <summary>
        /// Gets or sets whether <see cref="Dispose"/> disposes the context.
        /// </summary>
        public bool IsDisposeClientContext { get; set; }

        /// <summary>
        /// Gets the messages for the user collected during the upload (<see cref="WriteDetailedMessage"/>).
        /// </summary>
        public IEnumerable<string> DetailedMessages
        {
            get { return _detailedMessages; }
        }

        /// <summary>
        /// Reports the progress of the upload.
        /// </summary>
        public void OnUpdateProgress(int percent)
        {
            OnUpdateProgress(percent, null);
        }

        /// <summary>
        /// Reports the progress of the upload and the step's text.
        /// </summary>
        public void OnUpdateProgress(int percent, string message)
        {
            var handler = UpdateProgress;
            if (handler != null)
            {
                handler(percent, message);
            }
        }

        /// <summary>
        /// Writes a message to the log.
        /// </summary>
        public void WriteLog(LogLevel level, string format, params object[] args)
        {
            if (LogFile != null)
            {
                LogFile.Write(level, format, args);
            }
        }

        /// <summary>
        /// Writes a detailed (verbose) message to the log.
        /// </summary>
        public void WriteLogFull(string format, params object[] args)
        {
            WriteLog(LogLevel.Verbose, format, args);
        }

        /// <summary>
        /// Writes an error to the log.
        /// </summary>
        public void WriteLogError(string format, params object[] args)
        {
            WriteLog(LogLevel.Error, format, args);
        }

        /// <summary>
        /// Writes an error to the log and, when <paramref name="toDetailed"/> is set, to the messages for the user.
        /// </summary>
        public void WriteLogError(bool toDetailed, string message)
        {
            WriteLog(LogLevel.Error, message);
            if (toDetailed)
            {
                AddDetailedMessage(message);
            }
        }

        /// <summary>
        /// Adds a message for the user (and writes it to the log).
        /// </summary>
        public void WriteDetailedMessage(string format, params object[] args)
        {
            var message = args == null || args.Length == 0 ? format : string.Format(format, args);
            WriteLog(LogLevel.Info, message);
            AddDetailedMessage(message);
        }

        /// <summary>
        /// Copies these options into <paramref name="other"/>: the log, the URL, the exists action, the progress
        /// handlers, and the context (a clone of it when <see cref="IsCloneContextNeeded"/> is set; the copy then owns it).
        /// </summary>
        public virtual void DeepCopy(UploadOptions other)
        {
            if (other == null) throw new ArgumentNullException("other");

            other.LogFile = LogFile;
            other.Url = Url;
            other.AlreadyExistsAction = AlreadyExistsAction;
            other.UpdateProgress = UpdateProgress;
            other.TargetSiteContext = IsCloneContextNeeded ? TargetSiteContext.Clone() : TargetSiteContext;
            other.IsDisposeClientContext = IsCloneContextNeeded;
            other.IsCloneContextNeeded = IsCloneContextNeeded;
        }

        /// <summary>
        /// Disposes the context of the target site when <see cref="IsDisposeClientContext"/> is set.
        /// </summary>
        public void Dispose()
        {
            if (IsDisposeClientContext && TargetSiteContext != null)
            {
                TargetSiteContext.Dispose();
            }
        }

        private void AddDetailedMessage(string message)
        {
            lock (_detailedMessages)
            {
                _detailedMessages.Add(message);
            }
        }
    }
}
